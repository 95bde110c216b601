/*
 * Resets the stop flag on one purchase order detail line and on its order header through an HTTP
 * PUT action, and reports the outcome in a ResultMsg instead of throwing.
 */
using SqlSugar;
using JalleDex.Common;
using JalleDex.Model.Token;
using System;
using System.Data;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using JalleDex.Model.PD.PchBill;
using JalleDex.Model;

namespace JalleDex.Controllers.PurChase
{
    /// <summary>
    /// 采购订单
    /// </summary>
    public partial class PurChaseController : MasterController
    {
        #region 接口
        #region 正常接口

        #region 获取具体信息
        /// <summary>
        /// 点击取消中止
        /// </summary>
        [HttpPut]
        public ResultMsg PchBillDetailStopCancel(int BillNo, int id)
        {
            ResultMsg result = new ResultMsg();
            try
            {
                // Clears StopTag only on the detail row whose DID equals id; the affected-row
                // count is not checked, so an id that matches no row still ends as success.
                sqlContext.db.Updateable<PchOrdDetailModel>().SetColumns(a => a.StopTag == 0).Where(a => a.DID == id).ExecuteCommand();
                // The header is matched by BillNo on its own, without checking that the detail row
                // belongs to it, so its StopTag is reset even when id points to another bill's
                // line.
                sqlContext.db.Updateable<PchOrdBillModel>().SetColumns(a => a.StopTag == 0).Where(a => a.BillNo == BillNo).ExecuteCommand();
                result.Success = true;
                result.Message = "取消中止明细订单成功;";
            }
            catch (Exception e)
            {
                // Any database error comes back as the exception text; if the header update fails,
                // the detail update has already been executed.
                result.Success = false;
                result.Message = e.Message;
            }
            return result;
        }
        #endregion

        #endregion

        #endregion

       
    }
}
