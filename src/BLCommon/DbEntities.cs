/*
 * Entity types that Entity Framework maps onto the SQLite tables, one class per table of the same
 * name, each seen by callers only through its read-only interface.
 */
using System;
using DataModelAbstraction;

namespace BLCommon
{
  /// <summary>
  /// Properties named ID become keys by Entity Framework's naming convention, here and in every
  /// class below.
  /// </summary>
  public class DbPatient : IPatientDMA
  {
    public long ID { get; set; }
    public string PatientFullName { get; set; }
    public string PersonID { get; set; }
  }

  /// <summary>
  /// ObjectID links a plan to a DbObject, and through that object's PatientID to a patient.
  /// </summary>
  public class DbPlan : IPlanDMA
  {
    public long ID { get; set; }
    public long ObjectID { get; set; }
    public DateTime PlanDateTime { get; set; }
  }

  /// <summary>
  /// This and the remaining classes map only a key, so loading a row reads nothing but its ID
  /// column.
  /// </summary>
  public class DbStructureSet : IStructureSetDMA
  {
    public long ID { get; set; }
  }

  /// <summary>
  /// PatientID is nullable, so an object may belong to no patient, as one of the test rows does.
  /// </summary>
  public class DbObject : IObjectDMA
  {
    public long ID { get; set; }
    public long? PatientID { get; set; }
  }

  public class DbDosePlan : IDosePlanDMA
  {
    public long ID { get; set; }
  }

  public class DbDose : IDoseDMA
  {
    public long ID { get; set; }
  }

  public class DbBeam : IBeamDMA
  {
    public long ID { get; set; }
  }

  public class DbDoseBeam : IDoseBeamDMA
  {
    public long ID { get; set; }
  }

  public class DbPlanStrSet : IPlanStrSetDMA
  {
    public long ID { get; set; }
  }

  public class DbPlanStubStrSet : IPlanStubStrSetDMA
  {
    public long ID { get; set; }
  }

  public class DbImage : IImageDMA
  {
    public long ID { get; set; }
  }

  public class DbSeries : ISeriesDMA
  {
    public long ID { get; set; }
  }

  public class DbStrSetRefImage : IStrSetRefImageDMA
  {
    public long ID { get; set; }
  }

  public class DbStrSetRefStubImage : IStrSetRefStubImageDMA
  {
    public long ID { get; set; }
  }

  public class DbStubPlan : IStubPlanDMA
  {
    public long ID { get; set; }
  }

  public class DbStubImage : IStubImageDMA
  {
    public long ID { get; set; }
  }

  public class DbRTImage : IRTImageDMA
  {
    public long ID { get; set; }
  }

  public class DbRTImageBeam : IRTImageBeamDMA
  {
    public long ID { get; set; }
  }

  public class DbRTImagePlan : IRTImagePlanDMA
  {
    public long ID { get; set; }
  }

  public class DbRTImageStubPlan : IRTImageStubPlanDMA
  {
    public long ID { get; set; }
  }

  public class DbDoseStubPlan : IDoseStubPlan_DMA
  {
    public long ID { get; set; }
  }

  public class DbApplicationSetup : IApplicationSetupDMA
  {
    public long ID { get; set; }
  }

  public class DbFile : IFileDMA
  {
    public long ID { get; set; }
  }

  public class DbFolder : IFolderDMA
  {
    public long ID { get; set; }
  }
}
