/*
 * xUnit tests that build a fresh SQLite file per test from rtmedes_db.sql and a few rows. They
 * then check the adapter's queries, its patient search and sort, the disposal of queries it has
 * handed out, and PatientsChanged across connection changes. Each database sits in its own
 * temporary directory, so no two tests share a file.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BLCommon;
using Usuals;
using Usuals.EventTools;
using Xunit;

namespace DataModelAbstraction.Tests
{
  public class AdapterTests
  {
    #region Queries

    [Fact]
    public void QueryProperties_ReturnTheRowOfEachTable()
    {
      // Table names come from the schema text in file order, which must match the order of the
      // queries listed below for the final comparison to pass.
      var tables = Regex.Matches(Schema, @"CREATE TABLE (\w+)").Select(match => match.Groups[1].Value).ToList();
      // Every table but DbPlan gets a row holding only an ID; DbPlan gets a full three-value row
      // instead.
      var adapter = NewAdapter(string.Concat(tables.Where(table => table != "DbPlan")
                                                   .Select(table => $"INSERT INTO {table} (ID) VALUES (1);")) +
                               "INSERT INTO DbPlan VALUES (1, 1, '2020-01-01');");
      IQueryable[] queries = { adapter.Patients, adapter.Plans, adapter.StructureSets, adapter.Objects,
                               adapter.DosePlans, adapter.Doses, adapter.Beams, adapter.DoseBeams,
                               adapter.PlanStrSets, adapter.PlanStubStrSets, adapter.Images, adapter.Series,
                               adapter.StrSetRefImages, adapter.StrSetRefStubImages, adapter.StubPlans,
                               adapter.StubImages, adapter.RTImages, adapter.RTImageBeams, adapter.RTImagePlans,
                               adapter.RTImageStubPlans, adapter.DoseStubPlans, adapter.ApplicationSetups,
                               adapter.Files, adapter.Folders };

      // Each query must yield exactly one row, and that row's type name must equal its table's
      // name, which checks the mapping set by set.
      Assert.Equal(tables, queries.Select(query => Assert.Single(query).GetType().Name));
    }

    [Fact]
    public void PatientsRange_SkipsAndTakesByID()
    {
      var adapter = NewAdapter(Rows);

      // Sorted by key, skipping 1 and taking 2 of IDs 1 to 5 leaves 2 and 3.
      Assert.Equal(new long[] { 2, 3 }, adapter.PatientsRange(1, 2).ToList().Select(patient => patient.ID));
    }

    [Fact]
    public void GetPatientObjects_ReturnsOnlyThatPatientsObjects()
    {
      var adapter = NewAdapter(Rows);

      // Objects 2 and 5 carry PatientID 3, while object 3 has a NULL PatientID and must stay out.
      // The results are ordered here because the query promises no order.
      Assert.Equal(new long[] { 2, 5 }, adapter.GetPatientObjects(3).ToList().Select(obj => obj.ID).OrderBy(id => id));
    }

    [Fact]
    public void GetPatients_MatchesEveryWordAndSorts()
    {
      var adapter = NewAdapter(Rows);

      // 'smith' matches patients 1, 2 and 3 by name regardless of case, and '12' matches PersonIDs
      // A12, B12 and C12; only 1 and 3 match both words.
      Assert.Equal(new long[] { 1, 3 }, Find(adapter, PatientSortProperty.Name, SortDirection.Ascending, "smith", "12"));
      // The two Anna Smith rows tie and come out 1 before 2, so ties fall back to ascending key
      // whichever the direction.
      Assert.Equal(new long[] { 5, 4, 3, 1, 2 }, Find(adapter, PatientSortProperty.Name, SortDirection.Descending));
      Assert.Equal(new long[] { 1, 2, 3, 4, 5 }, Find(adapter, PatientSortProperty.ID, SortDirection.Ascending));
      // ID sorts by PersonID: C12, C12, B12, A34, A12.
      Assert.Equal(new long[] { 4, 5, 3, 2, 1 }, Find(adapter, PatientSortProperty.ID, SortDirection.Descending));
      // Latest plan dates: patient 2 in 2022, 3 in 2021, 1 in 2020. Patients without a plan come
      // last when descending and first when ascending.
      Assert.Equal(new long[] { 2, 3, 1, 4, 5 }, Find(adapter, PatientSortProperty.Newest, SortDirection.Descending));
      Assert.Equal(new long[] { 4, 5, 1, 3, 2 }, Find(adapter, PatientSortProperty.Newest, SortDirection.Ascending));
    }

    [Fact]
    public void Dispose_EndsTheQueriesHandedOut()
    {
      var adapter = NewAdapter(Rows);
      var patients = adapter.Patients;

      adapter.Dispose();

      // Entity Framework throws InvalidOperationException once the context behind a query is
      // disposed.
      Assert.Throws<InvalidOperationException>(() => patients.ToList());
    }
    #endregion Queries

    #region PatientsChanged

    [Fact]
    public void PatientsChanged_IsRaisedOnceUntilTheLastHandlerIsRemoved()
    {
      var database = new DatabaseBL();
      string connection_string = NewDatabase(Rows);
      database.InitializeDbConnection(connection_string);
      var adapter = new DataModelAbstraction_DB_Adapter(database);
      var raised = new SemaphoreSlim(0);
      object sender = null;
      AddedEventArgs<IPatientDMA> args = null;
      // Records what the handler saw and signals the test, which waits with a time limit rather
      // than assuming the event is raised synchronously.
      EventHandler<AddedEventArgs<IPatientDMA>> handler = (_sender, _args) => { sender = _sender; args = _args; raised.Release(); };
      EventHandler<AddedEventArgs<IPatientDMA>> other_handler = (_sender, _args) => { };
      adapter.PatientsChanged += handler;
      adapter.PatientsChanged += other_handler;

      Execute(connection_string, "INSERT INTO DbPatient VALUES (6, 'Eva Berg', 'E12');");
      Assert.True(raised.Wait(EventBound));
      Assert.Same(adapter, sender);
      Assert.Null(args);
      // With two handlers attached, the event still fires only once per insert.
      Assert.False(raised.Wait(QuietBound));

      adapter.PatientsChanged -= other_handler;
      Execute(connection_string, "INSERT INTO DbPatient VALUES (7, 'Finn Berg', 'F12');");
      Assert.True(raised.Wait(EventBound));

      adapter.PatientsChanged -= handler;
      Execute(connection_string, "INSERT INTO DbPatient VALUES (8, 'Gus Berg', 'G12');");
      Assert.False(raised.Wait(QuietBound));
    }

    [Fact]
    public void PatientsChanged_WaitsForTheConnectionEachTime()
    {
      var database = new DatabaseBL();
      string connection_string = NewDatabase(Rows);
      // The handler is attached before any connection exists, so the adapter must start watching
      // only once the connection comes up.
      var adapter = new DataModelAbstraction_DB_Adapter(database);
      var raised = new SemaphoreSlim(0);
      adapter.PatientsChanged += (_sender, _args) => raised.Release();

      database.InitializeDbConnection(connection_string);
      Execute(connection_string, "INSERT INTO DbPatient VALUES (6, 'Eva Berg', 'E12');");
      Assert.True(raised.Wait(EventBound));

      // Failing and then succeeding flips the flag twice; the adapter must pick up the renewed
      // connection and keep notifying.
      database.InitializeDbConnection(MissingFile);
      database.InitializeDbConnection(connection_string);
      Execute(connection_string, "INSERT INTO DbPatient VALUES (7, 'Finn Berg', 'F12');");
      Assert.True(raised.Wait(EventBound));
    }

    [Fact]
    public void InitializeDbConnection_FailsWhenTheFileCantOpen()
    {
      var database = new DatabaseBL();

      database.InitializeDbConnection(MissingFile);

      Assert.False(database.DbConnectionInitialized);
      Assert.Null(database.GetNewReaderDataContext());
    }
    #endregion PatientsChanged

    #region Helpers

    // Patients 4 and 5 have no plan; object 3 has no patient, so its late plan counts for none.
    private const string Rows =
      "INSERT INTO DbPatient VALUES (1, 'Anna Smith', 'A12'), (2, 'Anna Smith', 'A34'), (3, 'Bob Smithers', 'B12'), " +
      "(4, 'Carl Jones', 'C12'), (5, 'Dora Jones', 'C12');" +
      "INSERT INTO DbObject VALUES (1, 1), (2, 3), (3, NULL), (4, 2), (5, 3);" +
      "INSERT INTO DbPlan VALUES (1, 1, '2020-01-01'), (2, 2, '2021-01-01'), (3, 2, '2019-01-01'), " +
      "(4, 3, '2030-01-01'), (5, 4, '2022-01-01');";

    /// <summary>
    /// Read from the build output directory, so the schema file must be copied there.
    /// </summary>
    private static readonly string Schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "rtmedes_db.sql"));
    /// <summary>
    /// The GUID-named directory is never created, so SQLite cannot create x.db there and opening
    /// fails.
    /// </summary>
    private static readonly string MissingFile = "Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "x.db");
    /// <summary>
    /// A generous limit for an expected event; QuietBound is how long to wait before concluding
    /// that no event came.
    /// </summary>
    private static readonly TimeSpan EventBound = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan QuietBound = TimeSpan.FromSeconds(5);

    private static long[] Find(DataModelAbstraction_DB_Adapter _adapter, PatientSortProperty _property,
                               SortDirection _direction, params string[] _words)
    {
      var sort_rule = new PatientSortRule { PatientSortProperty = _property, SortDirection = _direction };
      return _adapter.GetPatients(sort_rule, _words.AsQueryable()).ToList().Select(patient => patient.ID).ToArray();
    }

    private static DataModelAbstraction_DB_Adapter NewAdapter(string _rows)
    {
      var database = new DatabaseBL();
      database.InitializeDbConnection(NewDatabase(_rows));
      return new DataModelAbstraction_DB_Adapter(database);
    }

    private static string NewDatabase(string _rows)
    {
      // No FailIfMissing here, so opening creates the file in a new temporary directory.
      string connection_string = "Data Source=" + Path.Combine(Directory.CreateTempSubdirectory().FullName, "rtmedes.db");
      Execute(connection_string, Schema + _rows);
      return connection_string;
    }

    private static void Execute(string _connection_string, string _sql)
    {
      using (var connection = new SQLiteConnection(_connection_string))
      {
        connection.Open();
        // One command runs every statement in the script, and the connection then closes,
        // releasing the file for the code under test.
        new SQLiteCommand(_sql, connection).ExecuteNonQuery();
      }
    }
    #endregion Helpers
  }
}
