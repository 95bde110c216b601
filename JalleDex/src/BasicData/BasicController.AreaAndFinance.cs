/*
 * Serves two paged, read-only dictionary queries, one for areas and one for finance items, each
 * wrapped in a ResultMsg envelope. Both methods follow the same path: fill in missing paging
 * values from the base controller, log, run a SqlSugar query with a NOLOCK table hint, project
 * selected columns and return one page. Any exception is turned into a failed ResultMsg carrying
 * the exception message instead of propagating.
 */
using Carpa.Web;
using JalleDex.Log;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.Token;
using SqlSugar;
using System;
using System.Linq;
using System.Web.Http;

namespace JalleDex.Controllers.BasicData
{
    /// <summary>
    /// 系统数据字典控制器
    /// </summary>
    public partial class BasicController : MasterController
    {
        /// <summary>
        /// 获取地区信息
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public ResultMsg GetArea(int pageIndex = 0, int pageSize = 0)
        {
            ResultMsg resultMsg = new ResultMsg();
            try
            {
                // Zero means the caller gave no value, so the base controller's paging defaults
                // are used; negative values are passed through unchanged.
                if (pageIndex == 0)
                    pageIndex = base.pageIndex;
                if (pageSize == 0)
                    pageSize = base.pageSize;

                LogHelper.Default.WriteInfo("开始执行地区信息查询");

                // WITH(NOLOCK) reads without shared locks, so a page may include uncommitted rows;
                // the anonymous projection limits the fetched and returned columns to these
                // fields.
                var data = sqlContext.db.Queryable<AreaModel>().With("WITH(NOLOCK) ").Select(a => new { a.AreaID, a.AreaNO, a.AreaName, a.AreaAbbName, a.Spell, a.Path, a.ParID, a.Lvl, a.SonNum, a.AreaType, a.Stt, a.Remark }).ToPageList(pageIndex, pageSize);

                LogHelper.Default.WriteInfo("查询成功");

                resultMsg.Success = true;
                resultMsg.Data = data;
                resultMsg.Message = "查询成功";
            }
            catch (Exception e)
            {
                // Failures are reported inside the envelope rather than as an HTTP error, with
                // Data set to an empty string, not null.
                resultMsg.Success = false;
                resultMsg.Data = "";
                resultMsg.Message = e.Message;
            }

            return resultMsg;
        }

        /// <summary>
        /// 获取财务项目信息
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        [HttpGet]
        public ResultMsg GetFinance(string FinanceNO, string FinanceName, string Path, int pageIndex = 0, int pageSize = 0)
        {
            ResultMsg resultMsg = new ResultMsg();

            try
            {
                if (pageIndex == 0)
                    pageIndex = base.pageIndex;
                if (pageSize == 0)
                    pageSize = base.pageSize;

                LogHelper.Default.WriteInfo("开始执行财务项目查询");

                // The row with FinanceID 1 is always left out; each WhereIF adds a substring
                // filter only when its argument is non-empty, so FinanceNO "10" with null
                // FinanceName and Path filters on FinanceNO alone.
                var data = sqlContext.db.Queryable<FinanceModel>().With("WITH(NOLOCK) ")
                     .Where(a => a.FinanceID != 1)
                     .WhereIF(!string.IsNullOrEmpty(FinanceNO), a => a.FinanceNO.Contains(FinanceNO))
                     .WhereIF(!string.IsNullOrEmpty(FinanceName), a => a.FinanceName.Contains(FinanceName))
                     .WhereIF(!string.IsNullOrEmpty(Path), a => a.Path.Contains(Path))
                     .Select(a => new { a.FinanceID, a.FinanceNO, a.FinanceName, a.Path, a.Stt, a.SysRow }).ToPageList(pageIndex, pageSize);

                LogHelper.Default.WriteInfo("查询成功");

                resultMsg.Success = true;
                resultMsg.Data = data;
                resultMsg.Message = "查询成功";
            }
            catch (Exception e)
            {
                resultMsg.Success = false;
                resultMsg.Data = "";
                resultMsg.Message = e.Message;
            }

            return resultMsg;
        }
    }
}
