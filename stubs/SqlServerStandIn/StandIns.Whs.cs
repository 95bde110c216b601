// Stand-ins for the host database's warehouse-limit functions that the JalleDex Web API calls (WhsController.GetWhs):
// plain C# on the stand-in's role tables, the same rule D9App's D9PhoneSystemClass.GetUserLimit reads: an operator's
// role is its lowest RoleID in SS_Oper_Role; the role limits warehouses unless its WhsLimitTag is 2.
namespace SqlServerStandIn;

static partial class StandIns
{
    static void RegisterWhs()
    {
        // dbo.UF_BD_IsAllKtypeLimit(operatorID): 1 when the operator's warehouses are limited, else 0.
        Scalar("UF_BD_IsAllKtypeLimit", (e, a) =>
        {
            var rs = e.Query("SELECT r.WhsLimitTag FROM SS_Role r WHERE r.RoleID = (SELECT MIN(RoleID) FROM SS_Oper_Role WHERE OperID = @o)",
                out _, new() { ["@o"] = a[0] });
            return rs.Rows.Count > 0 && Values.ToLong(rs.Rows[0][0]) != 2 ? 1L : 0L;
        });

        // dbo.UF_BD_KtypeLimit(operatorID): the warehouses (WhsID int) the operator's role may use.
        Table("UF_BD_KtypeLimit", (e, a) =>
        {
            var result = new ResultSet("WhsID int");
            var rs = e.Query("SELECT j.WhsID FROM SS_Whs_Jur j WHERE j.Flag = 0 AND j.RoleID = (SELECT MIN(RoleID) FROM SS_Oper_Role WHERE OperID = @o) ORDER BY j.WhsID",
                out _, new() { ["@o"] = a[0] });
            foreach (var row in rs.Rows) result.Add(Values.ToLong(row[0]));
            return result;
        });
    }
}
