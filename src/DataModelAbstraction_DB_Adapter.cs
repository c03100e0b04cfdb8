/*
 * Adapts an IDatabaseBL to IDataModelAbstraction by exposing each entity set as a query built on a
 * single reader context, and turns database change notifications on patients into a
 * PatientsChanged event. The reader context is created on first access through ReaderDataContext
 * and cached, so every query property and the monitor share it until Dispose. Subscribing to
 * PatientsChanged either starts the monitor at once or waits for mDatabaseBL to raise
 * DbConnectionInitialized; removing the last handler or calling Dispose stops it. GetPatients
 * first filters patients by search words and then orders them by newest plan time, name or person
 * ID.
 */
using System;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using Usuals;
using Usuals.EventTools;
using CSEFAutoUpdate;


using BLCommon;

namespace DataModelAbstraction
{
  /// <summary>
  /// Every query property passes the same cached reader context to mDatabaseBL, so all returned
  /// queries share that context's lifetime, which ends in Dispose.
  /// </summary>
  public class DataModelAbstraction_DB_Adapter : IDataModelAbstraction, IDisposable
  {
    #region PublicMembers

    /// <summary>
    /// Custom accessors tie the monitor's lifetime to the presence of subscribers; handlers are
    /// invoked with null event arguments.
    /// </summary>
    public event EventHandler<AddedEventArgs<IPatientDMA>> PatientsChanged
    {
      add
      { 
        // If no reader context exists yet, monitoring waits for the database to report
        // DbConnectionInitialized. Otherwise it starts on the current context, unless running.
        if (ReaderDataContext == null)
        {
          // Reading ReaderDataContext in the condition already tries to create the context, so
          // this branch runs only when mDatabaseBL is null-free but returns no context; removing
          // before adding keeps the handler attached at most once across repeated subscriptions.
          mDatabaseBL.PropertyChanged -= DatabaseBL_PropertyChanged;
          mDatabaseBL.PropertyChanged += DatabaseBL_PropertyChanged;
        }
        else if (mMonitorIsRunning == false)
          StartMonitor(ReaderDataContext);
      
        // The handler is stored even when monitoring could not start, so it fires once a later
        // DbConnectionInitialized notification starts the monitor.
        mPatientsChanged += value;
      }
      remove 
      {
        mPatientsChanged -= value; 
        // Removing the last handler stops the monitor.
        if (mPatientsChanged == null)
          StopMonitor();
      }
    }

    /// <summary>
    /// Each query property builds on ReaderDataContext, so the first property read creates the
    /// shared context.
    /// </summary>
    public IQueryable<IPatientDMA> Patients
    { get  
      { 
        return mDatabaseBL.GetPatients(ReaderDataContext); 
      }
    }

    public IQueryable<IPlanDMA> Plans
    { get 
      { 
        return mDatabaseBL.GetPlans(ReaderDataContext); 
      }
    }

    public IQueryable<IStructureSetDMA> StructureSets
    { get  
      { 
        return mDatabaseBL.GetStructureSets(ReaderDataContext); 
      }
    }

    public IQueryable<IObjectDMA> Objects
    {
      get 
      { 
        return mDatabaseBL.GetObjects(ReaderDataContext); 
      }
    }

    public IQueryable<IDosePlanDMA> DosePlans
    {
      get
      {
        return mDatabaseBL.GetDosePlans(ReaderDataContext);
      }
    }

    public IQueryable<IDoseDMA> Doses
    {
      get
      {
        return mDatabaseBL.GetDoses(ReaderDataContext);
      }
    }

    public IQueryable<IBeamDMA> Beams
    {
      get
      {
        return mDatabaseBL.GetBeams(ReaderDataContext);
      }
    }

    public IQueryable<IDoseBeamDMA> DoseBeams
    {
      get
      {
        return mDatabaseBL.GetDoseBeams(ReaderDataContext);
      }
    }

    public IQueryable<IPlanStrSetDMA> PlanStrSets
    {
      get 
      { 
        return mDatabaseBL.GetPlanStrSets(ReaderDataContext); 
      }
    }

    public IQueryable<IPlanStubStrSetDMA> PlanStubStrSets
    {
      get 
      { 
        return mDatabaseBL.GetPlanStubStrSets(ReaderDataContext); 
      }
    }

    public IQueryable<IImageDMA> Images
    {
      get
      {
        return mDatabaseBL.GetImages(ReaderDataContext);
      }
    }

    public IQueryable<ISeriesDMA> Series
    {
      get
      {
        return mDatabaseBL.GetSeries(ReaderDataContext);
      }
    }

    public IQueryable<IStrSetRefImageDMA> StrSetRefImages
    { 
      get 
      { 
        return mDatabaseBL.GetStrSetRefImages(ReaderDataContext);
      }
    }

    public IQueryable<IStrSetRefStubImageDMA> StrSetRefStubImages
    {
      get
      {
        return mDatabaseBL.GetStrSetRefStubImages(ReaderDataContext);
      }
    }

    public IQueryable<IStubPlanDMA> StubPlans
    {
      get 
      { 
        return mDatabaseBL.GetStubPlans(ReaderDataContext); 
      }
    }

    public IQueryable<IStubImageDMA> StubImages
    {
      get 
      { 
        return mDatabaseBL.GetStubImages(ReaderDataContext); 
      }
    }

    public IQueryable<IRTImageDMA> RTImages
    {
      get
      {
        return mDatabaseBL.GetRTImages(ReaderDataContext); 
      }
    }

    public IQueryable<IRTImageBeamDMA> RTImageBeams
    {
      get
      {
        return mDatabaseBL.GetRTImageBeams(ReaderDataContext); 
      }
    }

    public IQueryable<IRTImagePlanDMA> RTImagePlans
    {
      get
      {
        return mDatabaseBL.GetRTImagePlans(ReaderDataContext);
      }
    }

    public IQueryable<IRTImageStubPlanDMA> RTImageStubPlans
    {
      get
      {
        return mDatabaseBL.GetRTImageStubPlans(ReaderDataContext);
      }
    }

    public IQueryable<IDoseStubPlan_DMA> DoseStubPlans
    {
      get
      {
        return mDatabaseBL.GetDoseStubPlans(ReaderDataContext);
      }
    }

    public IQueryable<IApplicationSetupDMA> ApplicationSetups
    {
      get
      {
        return mDatabaseBL.GetApplicationSetups(ReaderDataContext);
      }
    }

    public IQueryable<IFileDMA> Files
    {
      get
      {
        return mDatabaseBL.GetFiles(ReaderDataContext);
      }
    }

    public IQueryable<IFolderDMA> Folders
    {
      get
      {
        return mDatabaseBL.GetFolders(ReaderDataContext);
      }
    }

    /// <summary>
    /// The monitor is stopped before the context is disposed, because StopMonitor still uses
    /// mMonitoredDataContext; reading ReaderDataContext here creates a context if none existed,
    /// which is then disposed straight away.
    /// </summary>
    public void Dispose()
    {
      StopMonitor();
      if (mDatabaseBL != null)
        mDatabaseBL.PropertyChanged -= DatabaseBL_PropertyChanged;
      if (ReaderDataContext != null)
        ReaderDataContext.Dispose();
    }

    /// <summary>
    /// Skip then Take selects a window, e.g. _start 20 and _count 10 yields the 21st to 30th
    /// patients in the order the underlying query produces.
    /// </summary>
    public IQueryable<IPatientDMA> PatientsRange(int _start, int _count)
    {
      return mDatabaseBL.GetPatients(ReaderDataContext).Skip(_start).Take(_count);
    }
    #endregion

    #region Construction

    public DataModelAbstraction_DB_Adapter(IDatabaseBL _databaseBL)
    {
      mDatabaseBL = _databaseBL;
    }
    #endregion Construction

    #region INonPersistentMethods

    /// <summary>
    /// Objects with no PatientID are excluded by the HasValue test before the ID comparison.
    /// </summary>
    public IQueryable<IObjectDMA> GetPatientObjects(long _patientID)
    {
      return Objects.Where(obj => obj.PatientID.HasValue == true && 
                                  obj.PatientID.Value == _patientID);
    }

    /// <summary>
    /// Returns null when filtering yields null or when the sort property is none of Newest, Name or
    /// ID, since result is never assigned then.
    /// </summary>
    public IQueryable<IPatientDMA> GetPatients(PatientSortRule _sort_rule, 
                                               IQueryable<string> _filtered_words)
    {
      var filtered_patients = GetFilteredPatients(_filtered_words);
      if (filtered_patients == null)
        return null;

      IQueryable<IPatientDMA> result = null;
      switch (_sort_rule.PatientSortProperty)
      {
        case PatientSortProperty.Newest:
          {
            result = GetNewestDateTimeSorted(filtered_patients, _sort_rule.SortDirection);
            break;
          }
        case PatientSortProperty.Name:
          {
            result = GetNameSorted(filtered_patients, _sort_rule.SortDirection);
            break;
          }
        case PatientSortProperty.ID:
          {
            result = GetIDSorted(filtered_patients, _sort_rule.SortDirection);
            break;
          }
      }

      return result;
    }


    #endregion




    #region Privates

    /// <summary>
    /// Orders patients by the latest PlanDateTime among plans whose ObjectID matches an object
    /// owned by that patient, then by full name and PersonID ascending. For example, patient A with
    /// plans at times 5 and 9 and patient B with one plan at time 7 come out as A, B when
    /// descending and B, A when ascending. An unlisted direction returns null.
    /// </summary>
    private IQueryable<IPatientDMA> GetNewestDateTimeSorted(IQueryable<IPatientDMA> _patients,
                                                            SortDirection _sort_direction)
    {
      IQueryable<IPatientDMA> result  = null;
      switch (_sort_direction)
      {
        case SortDirection.Descending:
          {
            result = _patients.Select(patient => new
                                                 {
                                                   patient,
                                                   newest = Plans.Join(Objects.Where(obj =>
                                                                        obj.PatientID.HasValue == true &&
                                                                        obj.PatientID.Value == patient.ID),
                                                                       plan => plan.ObjectID, plan_obj => plan_obj.ID, (plan, plan_obj) => plan)
                                                                 .Max(p =>p.PlanDateTime)
                                                 })
                              .OrderByDescending(h => h.newest)
                              .ThenBy(h => h.patient.PatientFullName)
                              .ThenBy(h => h.patient.PersonID)
                              .Select(h => h.patient);

            break;
          }
        case SortDirection.Ascending:
          {
            result = _patients.Select(patient => new
                                           {
                                             patient,
                                             newest = Plans.Join(Objects.Where(obj =>
                                                                  obj.PatientID.HasValue == true &&
                                                                  obj.PatientID.Value == patient.ID),
                                                                 plan => plan.ObjectID, plan_obj => plan_obj.ID, (plan, plan_obj) => plan)
                                                           .Max(p => p.PlanDateTime)
                                           })
                              .OrderBy(h => h.newest)
                              .ThenBy(h => h.patient.PatientFullName)
                              .ThenBy(h => h.patient.PersonID)
                              .Select(h => h.patient);

            break;
          }
      }
     
      return result;
    }

    /// <summary>
    /// A patient is kept only when every word occurs in its full name or its PersonID. With words
    /// "smi" and "07", a patient named "Smith" with ID "1207" scores 2 of 2 and is kept, while
    /// "Smith" with ID "1300" scores 1 and is dropped. A word found in both fields still counts
    /// once, because the count is over words, not over fields. An empty word list returns all
    /// patients unfiltered.
    /// </summary>
    private IQueryable<IPatientDMA> GetFilteredPatients(IQueryable<string> _filtered_words)
    {
      IQueryable<IPatientDMA> result = null;
      if (_filtered_words.Any() == true)
      {
        // The word count is computed once, so the per-patient predicate compares against a fixed
        // number; duplicate words raise both sides equally.
        int n_words = _filtered_words.Count();
        result = Patients.Where(patient => _filtered_words.Count(item => patient.PatientFullName.Contains(item) == true ||
                                                                         patient.PersonID.Contains(item) == true) == n_words );
      }
      else
        result = Patients;

      return result;
    }

    /// <summary>
    /// The PersonID tie-breaker stays ascending in both directions, so only the name order flips;
    /// an unlisted direction returns null.
    /// </summary>
    private IQueryable<IPatientDMA> GetNameSorted(IQueryable<IPatientDMA> _patients,
                                                  SortDirection _sort_direction)
    { 
      IQueryable <IPatientDMA> result = null;
      switch (_sort_direction)
      {
        case SortDirection.Ascending:
          {
            result = _patients.OrderBy(p => p.PatientFullName)
                              .ThenBy(p => p.PersonID);
            break;
          }
        case SortDirection.Descending:
          {
            result = _patients.OrderByDescending(p => p.PatientFullName)
                              .ThenBy( p => p.PersonID);
            break;
          }
      }
      return result;
    }

    /// <summary>
    /// The full-name tie-breaker stays ascending even when IDs are sorted descending; an unlisted
    /// direction returns null.
    /// </summary>
    private IQueryable<IPatientDMA> GetIDSorted(IQueryable<IPatientDMA> _patients,
                                                SortDirection _sort_direction)
    {
      IQueryable<IPatientDMA> result = null;
      switch (_sort_direction)
      {
        case SortDirection.Ascending:
          {
            result = _patients.OrderBy(p => p.PersonID)
                              .ThenBy(p => p.PatientFullName);
            break;
          }
        case SortDirection.Descending:
          {
            result = _patients.OrderByDescending(p => p.PersonID)
                              .ThenBy(p => p.PatientFullName);
            break;
          }
      }
      return result;
    }
    #endregion

    #region Data
    #region MonitorData
    /// <summary>
    /// Created lazily and cached in mReaderDataContext; when mDatabaseBL is null or returns null,
    /// the field stays null and the next access tries again.
    /// </summary>
    private BLCommon.rtmedes_dbEntities ReaderDataContext
    {
      get
      {
        if (mReaderDataContext == null)
          mReaderDataContext = mDatabaseBL?.GetNewReaderDataContext();
        return mReaderDataContext;
      }
    }

    /// <summary>
    /// A null context leaves all monitor state unchanged and returns false. Otherwise it registers
    /// the context with the static monitor, records it in mMonitoredDataContext for the comparison
    /// in DatabaseBL_PropertyChanged, and watches the set of patient IDs for changes.
    /// </summary>
    bool StartMonitor(BLCommon.rtmedes_dbEntities _data_context)
    {
      if (_data_context != null)
      {
        ImmediateNotificationRegister<IPatientDMA>.StartMonitor(_data_context);
        mMonitorIsRunning = true;
        mMonitoredDataContext = _data_context;
        // The monitored ID set is built from ReaderDataContext, which is the same object as
        // _data_context for both callers in this class.
        IQueryable<long> monitoredSet = ReaderDataContext.DbPatients.Select(p => p.ID);
        mNotification = new ImmediateNotificationRegister<BLCommon.DbPatient>(_data_context, monitoredSet);
        mNotification.OnChanged += Notification_PatientsChanged;
        return true;
      }
      return false;
    }

    /// <summary>
    /// When the monitor is not running this does nothing, so both the event remover and Dispose can
    /// call it without checking first.
    /// </summary>
    void StopMonitor()
    {
      if (mMonitorIsRunning == true)
      {
        mNotification.OnChanged -= Notification_PatientsChanged;
        ImmediateNotificationRegister<IPatientDMA>.StopMonitor(mMonitoredDataContext);
        mMonitorIsRunning = false;
        mMonitoredDataContext = null;
      }
    }

    /// <summary>
    /// Forwards every change notification with this adapter as sender and null event arguments.
    /// </summary>
    void Notification_PatientsChanged(object sender, EventArgs e)
    {
      mPatientsChanged?.Invoke(this, null);
    }

    /// <summary>
    /// Reacts only to DbConnectionInitialized raised by the adapter's own mDatabaseBL. While the
    /// connection is initialized, the monitor is restarted only when the monitored context differs
    /// from the cached reader context; after the first start the two are the same object, so
    /// repeated notifications do nothing. A false value stops monitoring.
    /// </summary>
    void DatabaseBL_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
    {
      if (_sender == mDatabaseBL)
      {
        switch (_e.PropertyName)
        {
          case "DbConnectionInitialized":
            {
              if (mDatabaseBL.DbConnectionInitialized == true)
              {
                if(mMonitoredDataContext != ReaderDataContext)
                {
                  StopMonitor();
                  StartMonitor(ReaderDataContext);
                }
              }
              else
                StopMonitor();
              
              break;
            }
        }
      }
    }

    private IDatabaseBL mDatabaseBL;
    /// <summary>
    /// Holds the lazily created reader context used by every query.
    /// </summary>
    private rtmedes_dbEntities mReaderDataContext;
    private event EventHandler<AddedEventArgs<IPatientDMA>> mPatientsChanged;
    /// <summary>
    /// Guards StopMonitor so it unsubscribes and stops only after a successful StartMonitor.
    /// </summary>
    private bool mMonitorIsRunning;
    private ImmediateNotificationRegister<BLCommon.DbPatient> mNotification;
    /// <summary>
    /// Holds the context passed to the last StartMonitor, or null after StopMonitor; it is compared
    /// with ReaderDataContext to decide whether to restart.
    /// </summary>
    private rtmedes_dbEntities mMonitoredDataContext;
    #endregion MonitorData
    #endregion Data
  }
}
