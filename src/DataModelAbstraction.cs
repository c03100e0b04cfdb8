/*
 * Read-only interfaces through which callers see the stored entities, plus the sort rule taken by
 * the patient search.
 */
using System;
using Usuals;

namespace DataModelAbstraction
{
  public interface IDataModelAbstraction
  {
  }

  /// <summary>
  /// The tests match search words against both PatientFullName and PersonID.
  /// </summary>
  public interface IPatientDMA
  {
    long ID { get; }
    string PatientFullName { get; }
    string PersonID { get; }
  }

  public interface IPlanDMA
  {
    long ObjectID { get; }
    DateTime PlanDateTime { get; }
  }

  public interface IStructureSetDMA
  {
  }

  public interface IObjectDMA
  {
    long ID { get; }
    long? PatientID { get; }
  }

  public interface IDosePlanDMA
  {
  }

  public interface IDoseDMA
  {
  }

  public interface IBeamDMA
  {
  }

  public interface IDoseBeamDMA
  {
  }

  public interface IPlanStrSetDMA
  {
  }

  public interface IPlanStubStrSetDMA
  {
  }

  public interface IImageDMA
  {
  }

  public interface ISeriesDMA
  {
  }

  public interface IStrSetRefImageDMA
  {
  }

  public interface IStrSetRefStubImageDMA
  {
  }

  public interface IStubPlanDMA
  {
  }

  public interface IStubImageDMA
  {
  }

  public interface IRTImageDMA
  {
  }

  public interface IRTImageBeamDMA
  {
  }

  public interface IRTImagePlanDMA
  {
  }

  public interface IRTImageStubPlanDMA
  {
  }

  public interface IDoseStubPlan_DMA
  {
  }

  public interface IApplicationSetupDMA
  {
  }

  public interface IFileDMA
  {
  }

  public interface IFolderDMA
  {
  }

  /// <summary>
  /// The tests show what each value sorts by: Name by PatientFullName, ID by PersonID rather than
  /// the key, and Newest by a patient's latest plan date.
  /// </summary>
  public enum PatientSortProperty
  {
    Newest,
    Name,
    ID
  }

  /// <summary>
  /// Carries both halves of an ordering; left unset, it means Newest, Ascending, the first value of
  /// each enum.
  /// </summary>
  public class PatientSortRule
  {
    public PatientSortProperty PatientSortProperty { get; set; }
    public SortDirection SortDirection { get; set; }
  }
}
