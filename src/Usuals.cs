/*
 * Small shared types: a two-way sort direction and an empty event-argument class.
 */
using System;

namespace Usuals
{
  public enum SortDirection
  {
    Ascending,
    Descending
  }
}

namespace Usuals.EventTools
{
  public class AddedEventArgs<T> : EventArgs
  {
  }
}
