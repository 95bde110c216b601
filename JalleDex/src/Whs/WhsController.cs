/*
 * Serves two paged, read-only warehouse lookups over the shared SqlSugar context as HTTP GET
 * actions. GetWhs requires an operator ID and asks a database function whether that operator is
 * limited to certain warehouses. If so, it loads the allowed IDs and filters by them, along with
 * optional substring filters on number and name. GetWhsPosition joins positions to their
 * warehouses and filters on either side. Both actions catch any exception and return it as a
 * failed ResultMsg rather than throwing.
 */
using JalleDex.Data;
using JalleDex.Model.BD;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.Token;
using System;
using System.Data;
using System.Linq;
using SqlSugar;
using System.Web.Http;
using JalleDex.Log;
using JWT;
using Newtonsoft.Json;
using JalleDex.Model;

namespace JalleDex.Controllers.Whs
{
    /// <summary>
    /// 仓库及仓库货位查询
    /// </summary>
    [RoutePrefix("api/Whs")]
    public partial class WhsController : MasterController
    {
        #region 获取仓库信息列表

        /// <summary>
        /// 获取仓库信息列表
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public ResultMsg GetWhs(string whsNO, string whsName, int? pageIndex, int? pageSize, int? operatorID)
        {
            ResultMsg result = new ResultMsg();
            // Stays empty when the operator is unrestricted; the ID filter below is then skipped,
            // not applied against an empty set.
            string[] WhsIds = { };

            try
            {
                // Returns before any database call, so a missing operator never reaches the
                // permission functions.
                if (!operatorID.HasValue) { return ToolHelper.GetResultMsg("查询参数必须传入操作人ID"); }

                // Defaults give the first page of 50 rows, e.g. both null yields ToPageList(1,
                // 50).
                if (!pageIndex.HasValue) pageIndex = 1;
                if (!pageSize.HasValue) pageSize = 50;

                //操作人设置了单据类型仓库权限
                int IsUserWhs = Convert.ToInt32(sqlContext.db.Ado.GetScalar("SELECT dbo.UF_BD_IsAllKtypeLimit(@OperatorID)",
                    new SugarParameter("@OperatorID", operatorID)));

                // Only a result of exactly 1 turns the restriction on; any other value leaves
                // every warehouse visible.
                if (IsUserWhs == 1) //是否启用
                {
                    var dt = sqlContext.db.Ado.GetDataTable("SELECT * FROM dbo.UF_BD_KtypeLimit(@OperatorID)",
                        new SugarParameter("@OperatorID", operatorID)); //查询允许的仓库ID
                    // IDs become strings because the filter below compares them with
                    // WhsID.ToString(). A restricted operator whose function returns no rows gets
                    // an empty page.
                    WhsIds = dt.AsEnumerable().Select(d => d.Field<int>("WhsID").ToString()).ToArray();
                }

                LogHelper.Default.WriteInfo("开始执行仓库查询");
                // The NOLOCK hint reads without waiting on locks, so rows from uncommitted writes
                // can appear. The number and name filters match substrings, not whole values.
                var list = sqlContext.db.Queryable<WhsModel>()
                    .With("WITH(NOLOCK) ")
                    .WhereIF(IsUserWhs == 1, it => WhsIds.Contains(it.WhsID.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(whsNO), it => it.WhsNO.Contains(whsNO))
                    .WhereIF(!string.IsNullOrEmpty(whsName), it => it.WhsName.Contains(whsName))
                    .Select(it => new
                    {
                        it.WhsID,
                        it.WhsNO,
                        it.WhsName,
                        it.WhsAbbName,
                        it.Spell,
                        it.WhsTypeID,
                        it.LinkMan,
                        it.Tel,
                        it.Address,
                        it.PostCode,
                        it.Stt,
                        it.Remark,
                        it.IsDefaultWhs
                    })
                    .ToPageList(pageIndex.Value, pageSize.Value);

                LogHelper.Default.WriteInfo("查询成功");
                result.Success = true;
                result.Data = list;
                result.Message = "查询成功";
            }
            catch (Exception ex)
            {
                // Data becomes an empty string rather than a list, so callers must check Success
                // before treating Data as rows.
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
            }
            return result;
        }
        #endregion
        #region 仓库货位

        /// <summary>
        /// 获取仓库货位信息列表
        /// </summary>
        /// <returns></returns>  
        [HttpGet]
        public ResultMsg GetWhsPosition(string WhsPtNO, string WhsPtName, string WhsNO, string WhsName, int pageIndex = 0, int pageSize = 0)
        {
            ResultMsg result = new ResultMsg();
            try
            {
                // Zero, the default for both parameters, falls back to the inherited paging
                // values; any other value is passed to ToPageList unchanged.
                if (pageIndex == 0) { pageIndex = this.pageIndex; }
                if (pageSize == 0) { pageSize = this.pageSize; }
                LogHelper.Default.WriteInfo("开始执行货位信息查询");
                // The inner join drops positions whose WhsID has no matching warehouse row. The
                // first two filters read only position columns, and the last two read only
                // warehouse columns.
                var list = sqlContext.db.Queryable<WhsPositionModel, WhsModel>((wp, wm) => new JoinQueryInfos(
                    JoinType.Inner, wp.WhsID == wm.WhsID)).With("WITH(NOLOCK) ")
                    .WhereIF(!string.IsNullOrEmpty(WhsPtNO), wp => wp.WhsPtNO.Contains(WhsPtNO))
                    .WhereIF(!string.IsNullOrEmpty(WhsPtName), wp => wp.WhsPtName.Contains(WhsPtName))
                    .WhereIF(!string.IsNullOrEmpty(WhsNO), (wp, wm) => wm.WhsNO.Contains(WhsNO))
                    .WhereIF(!string.IsNullOrEmpty(WhsName), (wp, wm) => wm.WhsName.Contains(WhsName))
                    .Select((wp,wm) => new
                    {
                        wp.WhsPtID,
                        wp.WhsPtNO,
                        wp.WhsPtName,
                        wp.WhsID,
                        wm.WhsNO,
                        wm.WhsName,
                        wp.WhsPtType,
                        wp.Stt,
                        wp.Remark
                    })
                    .ToPageList(pageIndex, pageSize);
                LogHelper.Default.WriteInfo("查询成功");
                result.Success = true;
                result.Data = list;
                result.Message = "查询成功";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
            }
            return result;
        }
        #endregion
    }
}
