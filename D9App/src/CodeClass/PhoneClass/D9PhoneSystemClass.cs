using System.Data;
using D9App.DBManager;

namespace D9App.CodeClass.PhoneClass
{
    /// <summary>
    /// 手机端公共功能：用户数据权限条件、内存分页
    /// </summary>
    public class D9PhoneSystemClass
    {
        /// <summary>
        /// 按用户所属角色的授权（SS_Role 的 Whs/Btype/FinanceLimitTag，2 为全部授权）生成 SQL 条件
        /// " AND 字段 IN (授权的编号)"；无角色或全部授权时返回空串。
        /// limitType：K 仓库，B 往来单位，A/Fin 科目；classTag 为 "1" 时按类别（仓库类别、往来单位类别）限制。
        /// </summary>
        public static string GetUserLimit(string loginID, string limitType, string classTag, string fieldName, string dbName, string parID = "")
        {
            // The user's role is the lowest RoleID among the roles linked to the operator in
            // SS_Oper_Role, so a user with several roles is limited by that one role only.
            DataTable role = SQLDBManger.getDbDapperHelper(dbName).QueryToDataTable(
                @"SELECT r.RoleID,r.WhsLimitTag,r.BtypeLimitTag,r.FinanceLimitTag FROM MdD9_User u
                  JOIN (SELECT OperID,MIN(RoleID) RoleID FROM SS_Oper_Role GROUP BY OperID) o ON o.OperID=u.TypeID_
                  JOIN SS_Role r ON r.RoleID=o.RoleID WHERE u.LoginID=@LoginID", new { LoginID = loginID });
            if (role.Rows.Count == 0)
            {
                return "";
            }
            string tagColumn, rightSql;
            // The role id goes into the rights subquery through string.Format as a number,
            // replacing {0}.
            int roleID = System.Convert.ToInt32(role.Rows[0]["RoleID"]);
            switch (limitType)
            {
                case "K":
                    tagColumn = "WhsLimitTag";
                    rightSql = classTag == "1" ? "SELECT WhsTypeID FROM SS_WhsType_Jur WHERE RoleID={0}" : "SELECT WhsID FROM SS_Whs_Jur WHERE RoleID={0} AND Flag=0";
                    break;
                case "B":
                    tagColumn = "BtypeLimitTag";
                    rightSql = classTag == "1" ? "SELECT BtypeTypeID FROM SS_BtypeType_Jur WHERE RoleID={0}" : "SELECT BtypeID FROM SS_Btype_Jur WHERE RoleID={0} AND Flag=0";
                    break;
                default:
                    tagColumn = "FinanceLimitTag";
                    rightSql = "SELECT FinanceID FROM SS_Finance_Jur WHERE RoleID={0} AND Flag=0";
                    break;
            }
            // A tag of "2" on the matching column means every item is granted, so no condition is
            // added at all.
            if (role.Rows[0][tagColumn].ToString() == "2")
            {
                return "";
            }
            return " AND " + fieldName + " IN (" + string.Format(rightSql, roleID) + ") ";
        }

        /// <summary>
        /// 取第 pageIndex 页（从 0 起，每页 PhoneBaseClass.PageSize 行）
        /// </summary>
        public DataTable GetPageTable(DataTable dt, int pageIndex)
        {
            // Clone copies only the columns, so the page has the same schema; ImportRow then
            // copies each row with its values.
            DataTable page = dt.Clone();
            // Example: if PageSize were 20, pageIndex 2 copies rows 40 to 59. A page past the end
            // gives an empty table with the same columns.
            for (int i = pageIndex * PhoneBaseClass.PageSize; i < dt.Rows.Count && i < (pageIndex + 1) * PhoneBaseClass.PageSize; i++)
            {
                page.ImportRow(dt.Rows[i]);
            }
            return page;
        }
    }
}
