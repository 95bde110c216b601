using Microsoft.Data.Sqlite;
var c = new SqliteConnection("Data Source=:memory:"); c.Open();
var cmd = c.CreateCommand(); cmd.CommandText = "create table t(a DECIMAL REAL(18,2), b nvarchar(10) collate nocase); insert into t values(5,'x'); select a, b, a/2, sqlite_version(), count(*) from t";
using var r = cmd.ExecuteReader(); r.Read();
for (int i=0;i<r.FieldCount;i++) Console.WriteLine(r.GetName(i)+" "+r.GetDataTypeName(i)+" "+r.GetValue(i)+" "+r.GetFieldType(i));
