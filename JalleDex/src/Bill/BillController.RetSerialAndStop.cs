/*
 * Serves sales-order endpoints from a partial controller. One method reads the serial numbers on
 * sales-return bills. It joins each serial row to its return detail, return bill header and goods
 * row, then filters by bill code, bill number and a comma-separated serial list. The other three
 * set or clear StopTag on a sales order header and its details. Each method catches any exception
 * and returns a ResultMsg with Success false and the exception text as Message.
 */
using log4net;
using System;
using JalleDex.Model.Token;
using System.Linq;
using SqlSugar;
using JalleDex.Model.PD.PD_Bill;
using JalleDex.Model.PD;
using System.Web.Http;
using System.Security.Cryptography;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Log;
using System.Web.Http.Controllers;

namespace JalleDex.Controllers.Bill
{
    /// <summary>
    /// 销售订单接口
    /// </summary>
    public partial class BillController : MasterController
    {
        /// <summary>
        /// 根据销售退货单单号、序列号
        /// </summary>
        /// <param name="BillCode">订单编号</param>
        /// <param name="BillNo">订单编号</param>
        /// <param name="Serial">序列号</param>
        /// <param name="SortingWay">排序方式</param>
        /// <returns></returns>
        public ResultMsg GetRetSellSerial(string BillCode, int? BillNo, string Serial, string SortingWay = "")
        {
            ResultMsg resultMsg = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行查询销售退货单序列号");
                // Starts as an empty array so the Contains filter always has an array, though that
                // filter only runs when Serial is non-empty.
                string[] Serials = new string[] { };
                // The string returned by toolPublic.GetOrderWay becomes the raw OrderBy clause
                // applied at the end of the query.
                SortingWay = toolPublic.GetOrderWay(SortingWay);
                if (!string.IsNullOrEmpty(Serial))
                {
                    // Splits without trimming, so "A1, B2" yields "A1" and " B2", and the second
                    // entry only matches a serial stored with that leading space.
                    Serials = Serial.Split(',');
                }
                // Inner joins drop any serial whose detail, return bill or goods row is missing.
                // The NOLOCK hint lets the read proceed without shared locks. Each WhereIF adds
                // its condition only when its test holds, so a null BillNo and an empty BillCode
                // return serials from every return bill.
                var result = sqlContext.db.Queryable<SellRetSerialModel, SellRetDetailModel, SellRetBillModel, GoodsModel>((srsm, srdm, srbm, gm) => new JoinQueryInfos(JoinType.Inner, srsm.BillDID == srdm.DID, JoinType.Inner, srdm.BillNo == srbm.BillNo, JoinType.Inner, srdm.GoodsID == gm.GoodsID)).With("WITH(NOLOCK) ").WhereIF(!string.IsNullOrEmpty(BillCode), (srsm, srdm, srbm) => srbm.BillCode == BillCode).WhereIF(BillNo.HasValue, (srsm, srdm, srbm) => srbm.BillNo == BillNo).WhereIF(!string.IsNullOrEmpty(Serial), (srsm, srdm, srbm) => Serials.Contains(srsm.Serial)).Select((srsm, srdm, srbm, gm) => new
                {
                    ID = srsm.ID,
                    BillDID = srsm.BillDID,
                    Serial = srsm.Serial,
                    CostPrice = srsm.CostPrice,
                    Remark = srsm.Remark,
                    BillNo = srbm.BillNo,
                    BillCode = srbm.BillCode,
                    GoodsID = srdm.GoodsID,
                    GoodsNo = gm.GoodsNo,
                    GoodsName = gm.GoodsName
                }).OrderBy(SortingWay).ToList();
                resultMsg.Success = true;
                resultMsg.Data = result;
                resultMsg.Message = "查询成功";
                LogHelper.Default.WriteInfo("查询成功");
            }
            catch (Exception ex)
            {
                resultMsg.Success = false;
                // On failure Data becomes an empty string rather than a list, so callers must
                // check Success before reading Data.
                resultMsg.Data = "";
                resultMsg.Message = ex.Message;
            }
            return resultMsg;
        }

        /// <summary>
        /// 销售单中止
        /// </summary>
        /// <param name="BillNo">订单号</param>
        /// <returns></returns>
        [HttpPut]
        public ResultMsg UpdateBillStop(int BillNo)
        {
            var BillNoThis = BillNo;
            ResultMsg resultMsg = new ResultMsg();
            try
            {
                // Loads the order header first so that a missing or draft order is rejected before
                // any row is updated.
                var billFirst = sqlContext.db.Queryable<SellOrdBillModel>().First(a => a.BillNo == BillNoThis);
                if (null != billFirst)
                {
                    // Draft orders cannot be stopped, and the method returns without touching the
                    // database.
                    if (billFirst.IsDraft == true)
                    {
                        resultMsg.Success = false;
                        resultMsg.Message = "订单为未生效状态，不允许中止;";

                    }
                    else
                    {
                        // Updates the header and the details in two separate statements. The
                        // header is flagged whatever number of detail rows changes.
                        int sumBill = sqlContext.db.Updateable<SellOrdBillModel>().SetColumns(a => a.StopTag == 1).Where(a => a.BillNo == BillNoThis).ExecuteCommand();
                        // Only lines with an undelivered quantity are stopped. For example, BSQty
                        // 10 and ComQty 10 gives 0, so that line keeps its flag, while BSQty 10
                        // and ComQty 4 leaves 6 and is stopped.
                        int sumDetail = sqlContext.db.Updateable<SellOrdDetailModel>().SetColumns(a => a.StopTag == 1).Where(a => (a.BSQty - a.ComQty > 0) && a.BillNo == BillNoThis).ExecuteCommand();
                        resultMsg.Success = true;
                        resultMsg.Message = "订单中止成功;";
                    }
                }
                else
                {
                    resultMsg.Success = false;
                    resultMsg.Message = "未查询到当前订单;";
                }
            }
            catch (Exception ex)
            {
                resultMsg.Success = false;
                resultMsg.Message = ex.Message;

            }

            return resultMsg;

        }

        /// <summary>
        /// 销售单中止取消
        /// </summary>
        /// <param name="BillNo">订单编号</param>
        /// <returns></returns>
        [HttpPut]
        public ResultMsg UpdateBillStopCancel(int BillNo)
        {
            var BillNoThis = BillNo;
            ResultMsg resultMsg = new ResultMsg();
            try
            {
                // Runs without an existence or draft check and reports success even when no row
                // matches the BillNo.
                int sumBill = sqlContext.db.Updateable<SellOrdBillModel>().SetColumns(a => a.StopTag == 0).Where(a => a.BillNo == BillNoThis).ExecuteCommand();
                // Uses the same undelivered-quantity condition as the stop, so only lines with
                // BSQty above ComQty are cleared.
                int sumDetail = sqlContext.db.Updateable<SellOrdDetailModel>().SetColumns(a => a.StopTag == 0).Where(a => (a.BSQty - a.ComQty > 0) && a.BillNo == BillNoThis).ExecuteCommand();
                resultMsg.Success = true;
                resultMsg.Message = "取消中止订单成功;";
            }
            catch (Exception ex)
            {
                resultMsg.Success = false;
                resultMsg.Message = ex.Message;

            }

            return resultMsg;

        }

        /// <summary>
        /// 销售单明细中止
        /// </summary>
        /// <param name="BillNo">订单编号</param>
        /// <param name="id">订单明细ID</param>
        /// <returns></returns>
        [HttpPut]
        public ResultMsg BillDetailStop(int BillNo, int id)
        {
            var BillNoThis = BillNo;
            var idThis = id;
            ResultMsg resultMsg = new ResultMsg();
            try
            {
                var billFirst = sqlContext.db.Queryable<SellOrdBillModel>().First(a => a.BillNo == BillNoThis);
                if (null != billFirst)
                {
                    if (billFirst.IsDraft == true)
                    {
                        resultMsg.Success = false;
                        resultMsg.Message = "订单为未生效状态，不允许中止;";
                    }
                    else
                    {
                        // Looks up the detail by DID alone. When no row has that DID, the method
                        // returns the "fully delivered" message.
                        if (null != sqlContext.db.Queryable<SellOrdDetailModel>().First(a => a.DID == idThis))
                        {
                            // A line whose ComQty has reached BSQty matches no row here, so it
                            // stays unstopped while the call still reports success.
                            int sumDetail = sqlContext.db.Updateable<SellOrdDetailModel>().SetColumns(a => a.StopTag == 1).Where(a => (a.BSQty - a.ComQty > 0) && a.DID == idThis).ExecuteCommand();
                            // Stops the header once no detail on the order has StopTag 0. For
                            // example, with two lines where one is already stopped, stopping the
                            // other leaves none at 0 and flags the whole order.
                            if (!sqlContext.db.Queryable<SellOrdDetailModel>().Where(a => a.BillNo == BillNoThis && a.StopTag == 0).Any())
                            {
                                sqlContext.db.Updateable<SellOrdBillModel>().SetColumns(a => a.StopTag == 1).Where(a => a.BillNo == BillNoThis).ExecuteCommand();
                            };
                            resultMsg.Success = true;
                            resultMsg.Message = "订单明细中止成功;";
                        }
                        else
                        {
                            resultMsg.Success = false;
                            resultMsg.Message = "当前明细已全部发货完成，不允许中止;";
                        }
                    }
                }
                else
                {
                    resultMsg.Success = false;
                    resultMsg.Message = "未查询到当前订单;";
                }
            }
            catch (Exception ex)
            {
                resultMsg.Success = false;
                resultMsg.Message = ex.Message;

            }

            return resultMsg;

        }
    }

}
