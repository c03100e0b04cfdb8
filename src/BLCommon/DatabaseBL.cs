/*
 * Checks that a SQLite connection string opens, remembers it, and hands out fresh Entity Framework
 * contexts built from it, along with one query per entity set. InitializeDbConnection must succeed
 * before GetNewReaderDataContext returns anything but null. Each query method reads from whatever
 * context the caller passes, so its results can be enumerated only while that context lives.
 * Listeners learn of a change in connection state through PropertyChanged.
 */
using System.ComponentModel;
using System.Data.SQLite;
using System.Linq;
using DataModelAbstraction;

namespace BLCommon
{
  // Opens the stored data and hands out reader contexts and their queries.
  public class DatabaseBL : IDatabaseBL
  {
    #region PublicMembers

    /// <summary>
    /// Raised only from InitializeDbConnection, and only when DbConnectionInitialized flips.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    public bool DbConnectionInitialized { get; private set; }

    /// <summary>
    /// Opens and at once closes a throwaway connection as a probe; contexts made later open their
    /// own. Only SQLiteException counts as failure: any other exception escapes before the string
    /// is stored, leaving the old state in place.
    /// </summary>
    public void InitializeDbConnection(string _connection_string)
    {
      // The connection counts as initialized when it opens.
      bool initialized = true;
      try
      {
        using (var connection = new SQLiteConnection(_connection_string))
          connection.Open();
      }
      catch (SQLiteException)
      {
        initialized = false;
      }
      // Stored even when the probe failed, but GetNewReaderDataContext uses it only while the flag
      // is true.
      mConnectionString = _connection_string;
      // A second call with the same outcome raises nothing, even with a different string, so
      // moving from one good file to another is silent.
      if (initialized != DbConnectionInitialized)
      {
        DbConnectionInitialized = initialized;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DbConnectionInitialized)));
      }
    }

    public rtmedes_dbEntities GetNewReaderDataContext()
    {
      // Each call builds a new context that this class does not keep, so disposing it is up to the
      // caller.
      return DbConnectionInitialized ? new rtmedes_dbEntities(mConnectionString) : null;
    }
    #endregion PublicMembers

    #region Queries

    /// <summary>
    /// The result is still a query: nothing runs until it is enumerated, and Entity Framework
    /// throws if the context has been disposed by then.
    /// </summary>
    public IQueryable<IPatientDMA> GetPatients(rtmedes_dbEntities _context)
    {
      // Sorted, since Entity Framework refuses Skip on unsorted input.
      return _context.DbPatients.OrderBy(patient => patient.ID);
    }

    /// <summary>
    /// Like the rest below, returns the whole set unsorted, deferred until enumerated.
    /// </summary>
    public IQueryable<IPlanDMA> GetPlans(rtmedes_dbEntities _context)
    {
      return _context.DbPlans;
    }

    public IQueryable<IStructureSetDMA> GetStructureSets(rtmedes_dbEntities _context)
    {
      return _context.DbStructureSets;
    }

    public IQueryable<IObjectDMA> GetObjects(rtmedes_dbEntities _context)
    {
      return _context.DbObjects;
    }

    public IQueryable<IDosePlanDMA> GetDosePlans(rtmedes_dbEntities _context)
    {
      return _context.DbDosePlans;
    }

    public IQueryable<IDoseDMA> GetDoses(rtmedes_dbEntities _context)
    {
      return _context.DbDoses;
    }

    public IQueryable<IBeamDMA> GetBeams(rtmedes_dbEntities _context)
    {
      return _context.DbBeams;
    }

    public IQueryable<IDoseBeamDMA> GetDoseBeams(rtmedes_dbEntities _context)
    {
      return _context.DbDoseBeams;
    }

    public IQueryable<IPlanStrSetDMA> GetPlanStrSets(rtmedes_dbEntities _context)
    {
      return _context.DbPlanStrSets;
    }

    public IQueryable<IPlanStubStrSetDMA> GetPlanStubStrSets(rtmedes_dbEntities _context)
    {
      return _context.DbPlanStubStrSets;
    }

    public IQueryable<IImageDMA> GetImages(rtmedes_dbEntities _context)
    {
      return _context.DbImages;
    }

    public IQueryable<ISeriesDMA> GetSeries(rtmedes_dbEntities _context)
    {
      return _context.DbSeries;
    }

    public IQueryable<IStrSetRefImageDMA> GetStrSetRefImages(rtmedes_dbEntities _context)
    {
      return _context.DbStrSetRefImages;
    }

    public IQueryable<IStrSetRefStubImageDMA> GetStrSetRefStubImages(rtmedes_dbEntities _context)
    {
      return _context.DbStrSetRefStubImages;
    }

    public IQueryable<IStubPlanDMA> GetStubPlans(rtmedes_dbEntities _context)
    {
      return _context.DbStubPlans;
    }

    public IQueryable<IStubImageDMA> GetStubImages(rtmedes_dbEntities _context)
    {
      return _context.DbStubImages;
    }

    public IQueryable<IRTImageDMA> GetRTImages(rtmedes_dbEntities _context)
    {
      return _context.DbRTImages;
    }

    public IQueryable<IRTImageBeamDMA> GetRTImageBeams(rtmedes_dbEntities _context)
    {
      return _context.DbRTImageBeams;
    }

    public IQueryable<IRTImagePlanDMA> GetRTImagePlans(rtmedes_dbEntities _context)
    {
      return _context.DbRTImagePlans;
    }

    public IQueryable<IRTImageStubPlanDMA> GetRTImageStubPlans(rtmedes_dbEntities _context)
    {
      return _context.DbRTImageStubPlans;
    }

    public IQueryable<IDoseStubPlan_DMA> GetDoseStubPlans(rtmedes_dbEntities _context)
    {
      return _context.DbDoseStubPlans;
    }

    public IQueryable<IApplicationSetupDMA> GetApplicationSetups(rtmedes_dbEntities _context)
    {
      return _context.DbApplicationSetups;
    }

    public IQueryable<IFileDMA> GetFiles(rtmedes_dbEntities _context)
    {
      return _context.DbFiles;
    }

    public IQueryable<IFolderDMA> GetFolders(rtmedes_dbEntities _context)
    {
      return _context.DbFolders;
    }
    #endregion Queries

    private string mConnectionString;
  }
}
