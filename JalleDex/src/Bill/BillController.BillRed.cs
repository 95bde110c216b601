/*
 * Handles a POST request that checks three fields in the posted JSON, then runs the UP_PD_BillRed
 * stored procedure through SqlSugar and turns its output message into a ResultMsg. The procedure
 * reports failure through an output parameter rather than an exception, so an empty output means
 * success. Any thrown exception is caught and returned as an unsuccessful result carrying its
 * message.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using System.Data;
using System.Net.Http.Headers;
using JalleDex.Data;
using Newtonsoft.Json;
using JalleDex.Model.Token;
using System.Web.Http.Filters;
using JWT;
using System.Security.Claims;
using SqlSugar;
namespace JalleDex.Controllers.Bill
{
    public partial class BillController : MasterController
    {
        [HttpPost]
        public ResultMsg BillRed(dynamic data)
        {
            ResultMsg rs = new ResultMsg();
            try
            {
                // Because data is dynamic, a null field makes this ToString call throw, so the
                // request ends in the catch below rather than at this check.
                if (string.IsNullOrEmpty(data.data.billNo.ToString()))
                {
                    rs = ToolHelper.GetResultMsg("单据ID不能为空", "经办人ID");
                    return rs;
                }
                if (string.IsNullOrEmpty(data.data.billTypeID.ToString()))
                {
                    rs = ToolHelper.GetResultMsg("单据类型ID不能为空", "审核人ID");
                    return rs;
                }
                if (string.IsNullOrEmpty(data.data.operatorID.ToString()))
                {
                    rs = ToolHelper.GetResultMsg("操作员ID不能为空", "收款方ID");
                    return rs;
                }

                SugarParameter billNo = new SugarParameter("@BillNo",data.data.billNo);
                SugarParameter billTypeID = new SugarParameter("@BillTypeID", data.data.billTypeID);
                SugarParameter operatorID = new SugarParameter("@OperatorID", data.data.operatorID);
                // remark is not checked and is passed to the procedure as it arrives.
                SugarParameter Description = new SugarParameter("@Description", data.data.remark);
                // The third argument makes @Msg an output parameter, which the procedure fills
                // with its error text.
                SugarParameter Msg = new SugarParameter("@Msg", "",true);

                // The scalar result is discarded; only @Msg decides the outcome.
                sqlContext.db.Ado.UseStoredProcedure().GetScalar("UP_PD_BillRed", billNo,billTypeID, operatorID, Description, Msg);
                // A DBNull output counts the same as an empty message, which means success.
                string dbErrorMsg = Convert.IsDBNull(Msg.Value) ? "" : Msg.Value.ToString();
                if (!string.IsNullOrEmpty(dbErrorMsg))
                {
                    rs = ToolHelper.GetResultMsg("单据红冲失败:" + dbErrorMsg, "保存");
                    return rs;
                }
                else
                {
                    rs.Success = true;
                    rs.Message = "单据红冲成功";
                }
            }
            catch (Exception ex)
            {                
                rs.Success = false;
                rs.Message = ex.Message;
            }
            return rs;
        }

    }
}
