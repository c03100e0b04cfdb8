// Prints the patients that GetPatients finds in a SQLite file made from rtmedes_db.sql.
// Usage: example FILE Newest|Name|ID Ascending|Descending [WORD...]
using System;
using System.Linq;
using BLCommon;
using DataModelAbstraction;
using Usuals;

var database = new DatabaseBL();
database.InitializeDbConnection("Data Source=" + args[0] + ";FailIfMissing=True");
if (database.DbConnectionInitialized == false)
{
  Console.Error.WriteLine("Can't open " + args[0]);
  return 1;
}
using (var adapter = new DataModelAbstraction_DB_Adapter(database))
{
  var sort_rule = new PatientSortRule
  {
    PatientSortProperty = Enum.Parse<PatientSortProperty>(args[1]),
    SortDirection = Enum.Parse<SortDirection>(args[2])
  };
  foreach (IPatientDMA patient in adapter.GetPatients(sort_rule, args.Skip(3).AsQueryable()))
    Console.WriteLine(patient.PersonID + "  " + patient.PatientFullName);
}
return 0;
