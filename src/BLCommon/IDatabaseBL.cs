/*
 * Contract for the data layer: a connection state that raises change notifications, a factory for
 * reader contexts, and one query per entity set, each bound to a context the caller supplies.
 */
using System.ComponentModel;
using System.Linq;
using DataModelAbstraction;

namespace BLCommon
{
  /// <summary>
  /// Inherits INotifyPropertyChanged so a consumer can attach before any connection exists and act
  /// once DbConnectionInitialized turns true, as the adapter tests require.
  /// </summary>
  public interface IDatabaseBL : INotifyPropertyChanged
  {
    bool DbConnectionInitialized { get; }

    /// <summary>
    /// Returns null while DbConnectionInitialized is false, so callers check one or the other
    /// first.
    /// </summary>
    rtmedes_dbEntities GetNewReaderDataContext();

    /// <summary>
    /// The returned queries are deferred and tied to the passed context; they are usable only until
    /// that context is disposed.
    /// </summary>
    IQueryable<IPatientDMA> GetPatients(rtmedes_dbEntities _context);
    IQueryable<IPlanDMA> GetPlans(rtmedes_dbEntities _context);
    IQueryable<IStructureSetDMA> GetStructureSets(rtmedes_dbEntities _context);
    IQueryable<IObjectDMA> GetObjects(rtmedes_dbEntities _context);
    IQueryable<IDosePlanDMA> GetDosePlans(rtmedes_dbEntities _context);
    IQueryable<IDoseDMA> GetDoses(rtmedes_dbEntities _context);
    IQueryable<IBeamDMA> GetBeams(rtmedes_dbEntities _context);
    IQueryable<IDoseBeamDMA> GetDoseBeams(rtmedes_dbEntities _context);
    IQueryable<IPlanStrSetDMA> GetPlanStrSets(rtmedes_dbEntities _context);
    IQueryable<IPlanStubStrSetDMA> GetPlanStubStrSets(rtmedes_dbEntities _context);
    IQueryable<IImageDMA> GetImages(rtmedes_dbEntities _context);
    IQueryable<ISeriesDMA> GetSeries(rtmedes_dbEntities _context);
    IQueryable<IStrSetRefImageDMA> GetStrSetRefImages(rtmedes_dbEntities _context);
    IQueryable<IStrSetRefStubImageDMA> GetStrSetRefStubImages(rtmedes_dbEntities _context);
    IQueryable<IStubPlanDMA> GetStubPlans(rtmedes_dbEntities _context);
    IQueryable<IStubImageDMA> GetStubImages(rtmedes_dbEntities _context);
    IQueryable<IRTImageDMA> GetRTImages(rtmedes_dbEntities _context);
    IQueryable<IRTImageBeamDMA> GetRTImageBeams(rtmedes_dbEntities _context);
    IQueryable<IRTImagePlanDMA> GetRTImagePlans(rtmedes_dbEntities _context);
    IQueryable<IRTImageStubPlanDMA> GetRTImageStubPlans(rtmedes_dbEntities _context);
    IQueryable<IDoseStubPlan_DMA> GetDoseStubPlans(rtmedes_dbEntities _context);
    IQueryable<IApplicationSetupDMA> GetApplicationSetups(rtmedes_dbEntities _context);
    IQueryable<IFileDMA> GetFiles(rtmedes_dbEntities _context);
    IQueryable<IFolderDMA> GetFolders(rtmedes_dbEntities _context);
  }
}
