/*
 * Serves paged, filtered lookups of employees and departments under the api/Basic route, wrapping
 * each result in a ResultMsg. Both methods replace a zero page index or page size with the
 * controller's own pageIndex and pageSize members. They then build a SqlSugar query on
 * sqlContext.db with a NOLOCK hint and optional substring filters, and project the rows to
 * anonymous objects. Exceptions are caught and reported as Success false with the exception
 * message, never rethrown.
 */
using JalleDex.Log;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.Token;
using SqlSugar;
using System;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace JalleDex.Controllers.BasicData
{
    /// <summary>
    /// 基础数据类控制器
    /// </summary>
    [RoutePrefix("api/Basic")]
    public partial class BasicController : MasterController
    {

        /// <summary>
        /// 员工查询
        /// </summary>
        /// <param name="ElyCode">员工编码</param>
        /// <param name="ElyName">员工名称</param>
        /// <param name="pageIndex">页号</param>
        /// <param name="pageSize">页大小</param>
        /// <returns></returns>
        [HttpGet]
        public ResultMsg GetEmployee(string ElyCode,string ElyName,int pageIndex,int pageSize)
        {
            ResultMsg resultmsg = new ResultMsg();
            try
            {
                // Zero is treated as "not supplied", so a request with pageIndex=0 reads the page
                // given by this.pageIndex; negative values are passed through unchanged.
                if (pageIndex == 0)
                {
                    pageIndex = this.pageIndex;
                }
                if (pageSize == 0)
                {
                    pageSize = this.pageSize;
                }
                LogHelper.Default.WriteInfo("开始执行查询职员查询");
                // Left joins keep employees that have no department, draft warehouse or operator
                // row, leaving those columns null. OperatorElyID becomes 1 when a matching
                // operator row exists and 0 otherwise. Each WhereIF filter is applied only for a
                // non-empty argument, as a substring match. ToPageList returns just the requested
                // page of rows.
                var retobj = sqlContext.db.Queryable<EmployeeModel, DeptModel, WhsModel, OperatorModel>((em, dm, wm, om) => new JoinQueryInfos(
               JoinType.Left, em.DeptId == dm.DeptID,
               JoinType.Left, em.DraftWhsID == wm.WhsID,
               JoinType.Left, om.ElyID == em.ElyID)).With("WITH(NOLOCK) ")
               .WhereIF(!string.IsNullOrEmpty(ElyCode), (em, dm, wm, om) => em.ElyCode.Contains(ElyCode))
               .WhereIF(!string.IsNullOrEmpty(ElyName), (em, dm, wm, om) => em.ElyName.Contains(ElyName))
               .Select((em, dm, wm, om) => new
               {
                   em.ElyID,
                   em.ElyCode,
                   em.ElyName,
                   em.Spell,
                   em.Tel,
                   em.MTel,
                   em.Email,
                   em.QQ,
                   em.EntryDate,
                   em.DeptId,
                   dm.DeptCode,
                   dm.DeptName,
                   em.Stt,
                   em.Remark,
                   em.DraftWhsID,
                   wm.WhsNO,
                   wm.WhsName,
                   OperatorElyID = SqlFunc.HasValue(om.ElyID) ? 1 : 0,   
                  
               }).ToPageList(Convert.ToInt32(Convert.ToInt32(pageIndex)), Convert.ToInt32(pageSize));
                LogHelper.Default.WriteInfo("查询成功");
                resultmsg.Success = true;
                resultmsg.Data = retobj;
                resultmsg.Message = "查询成功";
            }
            catch (Exception ex)
            {
                // Data is set to an empty string rather than left unset, and the client sees only
                // the exception message.
                resultmsg.Success = false;
                resultmsg.Data = "";
                resultmsg.Message = ex.Message;
            }

            return resultmsg;
        }


        /// <summary>
        /// 部门查询
        /// </summary>
        /// <param name="DeptCode"></param>
        /// <param name="DeptName"></param>
        /// <param name="pageIndex">页号</param>
        /// <param name="pageSize">页大小</param>
        /// <returns></returns>
        public ResultMsg GetDept(string DeptCode, string DeptName,int pageIndex=0,int pageSize=0)
        {
            // Unlike GetEmployee, the paging parameters default to 0 here, so callers can omit
            // them and still reach the fallback below.
            ResultMsg resultmsg = new ResultMsg();
            try
            {
                if (pageIndex == 0)
                {
                    pageIndex = this.pageIndex;
                }
                if (pageSize == 0)
                {
                    pageSize = this.pageSize;
                }
                LogHelper.Default.WriteInfo("开始执行部门信息查询");
                // The department whose name is exactly "全部部门" is always excluded before the
                // optional code and name substring filters are applied. Both filters are skipped
                // for null or empty input.
                var retobj = sqlContext.db.Queryable<DeptModel>().Where(a=>a.DeptName!="全部部门").WhereIF(!string.IsNullOrEmpty(DeptCode), a => a.DeptCode.Contains(DeptCode)).WhereIF(!string.IsNullOrEmpty(DeptName), a => a.DeptName.Contains(DeptName)).With("WITH(NOLOCK) ")
                .Select(a => new
                {
                    a.DeptID,
                    a.DeptCode,
                    a.DeptName,
                    a.DeptAbbName,
                    a.Spell,
                    a.Path,
                    a.ParID,
                    a.Stt,
                    a.Remark

                }).ToPageList(pageIndex,pageSize);
                LogHelper.Default.WriteInfo("查询成功");
                resultmsg.Success = true;
                resultmsg.Data = retobj;
                resultmsg.Message = "查询成功";
            }
            catch (Exception ex)
            {
                // The failure shape matches GetEmployee, so clients can handle both endpoints the
                // same way.
                resultmsg.Success = false;
                resultmsg.Data = "";
                resultmsg.Message = ex.Message;
            }

            return resultmsg;
        }
    }
}
