// Stand-in for CSEFAutoUpdate.ImmediateNotificationRegister, outside code built on SQL Server
// query notifications, which can't be had here: it polls the query on its own connection instead.
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace CSEFAutoUpdate
{
  // Raises OnChanged each time the query's result differs from the last, while its context's
  // monitor is started.
  public class ImmediateNotificationRegister<TEntity>
  {
    #region PublicMembers

    public event EventHandler OnChanged;

    public static void StartMonitor(DbContext _context)
    {
      StartedContexts.Set[_context] = true;
    }

    public static void StopMonitor(DbContext _context)
    {
      StartedContexts.Set.TryRemove(_context, out _);
    }
    #endregion PublicMembers

    #region Construction

    public ImmediateNotificationRegister(DbContext _context, IQueryable _query)
    {
      DbConnection context_connection = _context.Database.Connection;
      DbConnection connection = DbProviderFactories.GetFactory(context_connection).CreateConnection();
      connection.ConnectionString = context_connection.ConnectionString;
      connection.Open();
      DbCommand command = connection.CreateCommand();
      // The query has no parameters: its text is all the command needs.
      command.CommandText = _query.ToString();
      string result = Read(command);
      Task.Run(() => Poll(_context, command, result));
    }
    #endregion Construction

    #region Privates

    private async Task Poll(DbContext _context, DbCommand _command, string _last_result)
    {
      using (_command.Connection)
      {
        while (StartedContexts.Set.ContainsKey(_context))
        {
          await Task.Delay(PollInterval);
          string result = Read(_command);
          if (result != _last_result && StartedContexts.Set.ContainsKey(_context))
            OnChanged?.Invoke(this, EventArgs.Empty);
          _last_result = result;
        }
      }
    }

    private static string Read(DbCommand _command)
    {
      var result = new StringBuilder();
      using (DbDataReader reader = _command.ExecuteReader())
      {
        while (reader.Read())
          for (int i = 0; i < reader.FieldCount; i++)
            result.Append(reader.GetValue(i)).Append('|');
      }
      return result.ToString();
    }

    private const int PollInterval = 200;
    #endregion Privates
  }

  // The contexts whose monitor is started, shared by every type argument of the register.
  internal static class StartedContexts
  {
    internal static readonly ConcurrentDictionary<DbContext, bool> Set = new ConcurrentDictionary<DbContext, bool>();
  }
}
