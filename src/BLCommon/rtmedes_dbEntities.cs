/*
 * Entity Framework 6 context over a SQLite file, with the SQLite provider registered in code and a
 * case-insensitive CHARINDEX installed for string matching. Every context opens its own connection
 * from the given string and owns it.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace BLCommon
{
  // The stored data, in a SQLite file made from rtmedes_db.sql.
  public class rtmedes_dbEntities : DbContext
  {
    #region Construction

    static rtmedes_dbEntities()
    {
      // The schema file makes the tables, and words match without regard to case.
      Database.SetInitializer<rtmedes_dbEntities>(null);
      // Registration is process-wide and runs once, before the first context of this type is
      // created.
      SQLiteFunction.RegisterFunction(typeof(CaseInsensitiveCharIndex));
    }

    /// <summary>
    /// The true argument hands the connection to the context, so disposing the context also
    /// disposes the connection.
    /// </summary>
    public rtmedes_dbEntities(string _connection_string)
      : base(new SQLiteConnection(_connection_string), true)
    {
    }
    #endregion Construction

    #region Sets

    /// <summary>
    /// Entity Framework fills these set properties when the context is constructed; each maps to
    /// the table named after its entity type.
    /// </summary>
    public DbSet<DbPatient> DbPatients { get; set; }
    public DbSet<DbPlan> DbPlans { get; set; }
    public DbSet<DbStructureSet> DbStructureSets { get; set; }
    public DbSet<DbObject> DbObjects { get; set; }
    public DbSet<DbDosePlan> DbDosePlans { get; set; }
    public DbSet<DbDose> DbDoses { get; set; }
    public DbSet<DbBeam> DbBeams { get; set; }
    public DbSet<DbDoseBeam> DbDoseBeams { get; set; }
    public DbSet<DbPlanStrSet> DbPlanStrSets { get; set; }
    public DbSet<DbPlanStubStrSet> DbPlanStubStrSets { get; set; }
    public DbSet<DbImage> DbImages { get; set; }
    public DbSet<DbSeries> DbSeries { get; set; }
    public DbSet<DbStrSetRefImage> DbStrSetRefImages { get; set; }
    public DbSet<DbStrSetRefStubImage> DbStrSetRefStubImages { get; set; }
    public DbSet<DbStubPlan> DbStubPlans { get; set; }
    public DbSet<DbStubImage> DbStubImages { get; set; }
    public DbSet<DbRTImage> DbRTImages { get; set; }
    public DbSet<DbRTImageBeam> DbRTImageBeams { get; set; }
    public DbSet<DbRTImagePlan> DbRTImagePlans { get; set; }
    public DbSet<DbRTImageStubPlan> DbRTImageStubPlans { get; set; }
    public DbSet<DbDoseStubPlan> DbDoseStubPlans { get; set; }
    public DbSet<DbApplicationSetup> DbApplicationSetups { get; set; }
    public DbSet<DbFile> DbFiles { get; set; }
    public DbSet<DbFolder> DbFolders { get; set; }
    #endregion Sets

    protected override void OnModelCreating(DbModelBuilder _model_builder)
    {
      // Without this, DbPatient would be looked up as table DbPatients; the tests require table
      // and type names to match exactly.
      _model_builder.Conventions.Remove<PluralizingTableNameConvention>();
    }
  }

  // Registers SQLite with Entity Framework, which has no app.config here.
  public class SQLiteDbConfiguration : DbConfiguration
  {
    /// <summary>
    /// Entity Framework finds this subclass by itself, since it sits in the same assembly as the
    /// context.
    /// </summary>
    public SQLiteDbConfiguration()
    {
      SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
      SetProviderServices("System.Data.SQLite",
                          (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
    }
  }

  // CHARINDEX(word, text), into which the provider turns string.Contains, without regard to case.
  [SQLiteFunction(Name = "CHARINDEX", Arguments = 2, FuncType = FunctionType.Scalar)]
  public class CaseInsensitiveCharIndex : SQLiteFunction
  {
    /// <summary>
    /// Returns the 1-based position of the first argument within the second, or 0 when it is
    /// absent, because IndexOf gives -1. Example: CHARINDEX('smith', 'Anna Smith') finds index 5
    /// and returns 6.
    /// </summary>
    public override object Invoke(object[] _args)
    {
      // A NULL on either side yields NULL, so a row whose column is NULL does not match.
      if (_args[0] is DBNull || _args[1] is DBNull)
        return DBNull.Value;
      return _args[1].ToString().IndexOf(_args[0].ToString(), StringComparison.OrdinalIgnoreCase) + 1;
    }
  }
}
