/*
 * Handles an HTTP PUT that sets StopTag to 0 on the sell-order detail row matching id and on the
 * bill row matching BillNo, returning success or the exception message in a ResultMsg.
 */
using JalleDex.Model;
using JalleDex.Model.PD.PD_Bill;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Web.Http;

namespace JalleDex.Controllers.Bill
{
    public partial class BillController : MasterController
    {
       
        /// <summary>
        /// 明细订单取消中止
        /// </summary>
        [HttpPut]
        public ResultMsg BillDetailStopCancel(int BillNo, int id)
        {
            ResultMsg result = new ResultMsg();
            try
            {
               
                // The detail is reset before the bill, as two separate commands, so if the bill
                // update throws, the detail keeps its change.
                sqlContext.db.Updateable<SellOrdDetailModel>().SetColumns(a => a.StopTag == 0).Where(a => a.DID == id).ExecuteCommand();
                sqlContext.db.Updateable<SellOrdBillModel>().SetColumns(a => a.StopTag == 0).Where(a => a.BillNo == BillNo).ExecuteCommand();
             
                result.Success = true;
                result.Message = "取消中止明细订单成功;";
            }
            catch (Exception e)
            {
                // Any exception from either update is caught here and its message is returned, not
                // thrown.
                result.Success = false;
                result.Message = e.Message.ToString();
            }
            return result;
        }

     

      
    }
}
