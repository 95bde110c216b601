/*
 * Looks up the serial-number rows of purchase bills. Each serial is joined to its detail line,
 * that line's bill header and the goods record, and the rows can be filtered by bill code, bill
 * number and a comma-separated list of serials. Both the result list and any failure come back
 * inside a ResultMsg rather than as an HTTP error.
 */
using JalleDex.Log;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.PD.PchBill;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SqlSugar;
using System;
using System.Data;
using System.Linq;
using System.Web.Http;

namespace JalleDex.Controllers.PurChase
{
    /// <summary>
    /// 采购单
    /// </summary>
    public partial class PurChaseController : MasterController
    {
        #region 查询
        /// <summary>
        /// 查询采购入库单序列号
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public ResultMsg GetPurSellSerial(string BillCode,int? BillNo, string Serial, string SortingWay = "")
        {
            ResultMsg result = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行查询采购入库单序列号");

                // Starts as an empty array so the Contains filter always has an array; that filter
                // only runs when Serial is non-empty. For example, "A1,B2" becomes ["A1","B2"],
                // and items are matched exactly as split, spaces included.
                string[] Serials = new string[0];
                if (!string.IsNullOrEmpty(Serial))
                {
                     Serials = Serial.Split(',');
                }
                // The value returned here goes straight into OrderBy on the projected columns.
                SortingWay = toolPublic.GetOrderWay(SortingWay);
                SqlSugarClient db = sqlContext.db;
                // The joins use equality conditions, so a serial with no matching detail, bill or
                // goods row is left out of the result.
                var data = db.Queryable<PchSerialModel, PchDetailModel, PchBillModel, GoodsModel>((psm, pdm, pbm, gm) => psm.BillDID == pdm.DID && pdm.BillNo == pbm.BillNo && pdm.GoodsID == gm.GoodsID)
                   .With("WITH(NOLOCK) ")
                   .WhereIF(!string.IsNullOrEmpty(BillCode), (psm, pdm, pbm, gm) => pbm.BillCode == BillCode)//单据编码
                   .WhereIF(BillNo.HasValue, (psm, pdm, pbm, gm) => pbm.BillNo == BillNo)//单据号
                   .WhereIF(!string.IsNullOrEmpty(Serial), psm => Serials.Contains(psm.Serial))//Serial多个
                   .Select((psm, pdm, pbm, gm) => new
                   {
                       psm.ID,//序列号主键
                       psm.BillDID,
                       psm.CostPrice,
                       psm.Serial,
                       psm.Remark,
                       pbm.BillNo,
                       pbm.BillCode,
                       pdm.GoodsID,
                       gm.GoodsNo,
                       gm.GoodsName
                   })
                   .OrderBy(SortingWay).ToList();
                LogHelper.Default.WriteInfo("查询成功");
                result.Success = true;
                result.Data = data;
                result.Message = "查询成功";
            }
            catch (Exception ex)
            {
                // On failure the caller gets an empty-string Data and the exception text, and
                // nothing is logged here.
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
            }
            return result;
        }
        #endregion
    }
}
