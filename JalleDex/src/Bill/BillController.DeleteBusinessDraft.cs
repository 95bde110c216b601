/*
 * Deletes a draft bill through an HTTP POST action. Each of the four parameters is checked in
 * order, then all four are passed by name to the stored procedure UP_OT_DeleteDraftBill through
 * the shared sqlContext connection. Every outcome, including validation failures and database
 * exceptions, is returned as a ResultMsg rather than as an HTTP error status.
 */
using JalleDex.Data;
using JalleDex.Model.Token;
using SqlSugar;
using System;
using System.Web.Http;
using System.Web.Http.Description;
namespace JalleDex.Controllers.Bill
{
    public partial class BillController : MasterController
    {
        #region HttpPost
        [HttpPost]
        public ResultMsg DeleteBusinessDraft(int? BillNo, string BillCode,int? BillTypeID,int? OperatorID)
        {
            ResultMsg result = new ResultMsg();
            try
            {
                // Checks stop at the first missing value, so a call missing both BillNo and
                // BillCode reports only the BillNo message.
                if (BillNo==null)
                {
                    result = ToolHelper.GetResultMsg("单据ID不能为空");
                    return result;
                }
                if (string.IsNullOrEmpty(BillCode))
                {
                    result = ToolHelper.GetResultMsg("单据编号不能为空");
                    return result;
                }
                if (BillTypeID==null)
                {
                    result = ToolHelper.GetResultMsg("单据类型不能为空");
                    return result;
                }
                if (OperatorID == null)
                {
                    result = ToolHelper.GetResultMsg("操作人ID不能为空");
                    return result;
                }
                // The anonymous object's property names become the procedure's parameters. The
                // returned row count is ignored, so a call that matches no draft still reports
                // success unless the procedure raises an error.
                sqlContext.db.Ado.UseStoredProcedure().ExecuteCommand("UP_OT_DeleteDraftBill", new
                {
                    @BillNo= BillNo,
                    @BillCode= BillCode,
                    @BillTypeID= BillTypeID,
                    @OperatorID= OperatorID
                });
                result.Success = true;
                result.Data = "";
                result.Message = "删除成功";
            }
            catch (Exception exc)
            {
                // Any exception from the procedure call is caught here, and its text goes back to
                // the caller as the Message.
                result.Success = false;
                result.Message = exc.Message;
            }
            return result;
        }
        #endregion
    }
}
