/*
 * Exposes HTTP endpoints for purchase documents on the controller. One looks up purchase return
 * serial numbers by joining serial, detail, bill and goods rows, with optional filters and a
 * caller-chosen sort. The others set or clear the StopTag flag on purchase order bills and their
 * detail rows, touching only details that still have outstanding quantity. Each endpoint catches
 * any exception and reports it through ResultMsg.Success and Message rather than throwing.
 */
using JalleDex.Log;
using JalleDex.Model;
using JalleDex.Model.PD.PchBill;
using JalleDex.Model.Token;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

using JalleDex.Model.BD.BD_Good;
using SqlSugar;

namespace JalleDex.Controllers.PurChase
{
    ///<summary>
    /// 采购
    ///</summary>
    public partial class PurChaseController : MasterController
    {
        #region 采购推送序列号

        /// <summary>
        /// 根据单据获取序列号  退货 入库 退供 根据传入的参数进行判断   序列号必须查询出来， 采购退货单号（退供单号也是如此） 入库单号也会返回 
        /// </summary>
        /// <param name="BillCode">单据类型</param>
        /// <param name="BillNo">单号</param>
        /// <param name="Serial">序列号</param>
        /// <param name="SortingWay">传入字段数值 生序排序</param>
        /// <returns></returns>
        [HttpGet]
        public ResultMsg GetPurRetSerial(string BillCode, int? BillNo, string Serial, string SortingWay = "")
        {
            ResultMsg result = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo($"开始执行查询采购退货单序列号");
                // Serial is a comma-separated list, for example "A,B" gives ["A","B"]; parts are
                // not trimmed, so "A, B" gives " B". The list starts empty so it is never null
                // when used later.
                string[] Serials = new string[] { };
                if (!String.IsNullOrEmpty(Serial))
                {
                    Serials = Serial.Split(',');
                }
                // The value returned by toolPublic.GetOrderWay becomes the OrderBy clause of the
                // query below.
                SortingWay = toolPublic.GetOrderWay(SortingWay);
                // Left joins keep serial rows even without a matching detail, bill or goods row.
                // The BillCode and BillNo filters test the joined bill columns, so once either
                // filter is applied, rows without a bill drop out. Serials.Contains becomes an IN
                // test on the serial column, and WITH(NOLOCK) lets the read see uncommitted rows.
                var data = sqlContext.db.Queryable<PchRetSerialModel, PchRetDetailModel, PchRetBillModel, GoodsModel>((psm, pdm, pbm, gm) => new JoinQueryInfos(
                JoinType.Left, psm.BillDID == pdm.DID,
                JoinType.Left, pdm.BillNo == pbm.BillNo,
                JoinType.Left, pdm.GoodsID == gm.GoodsID))
                .With("WITH(NOLOCK) ")
                .WhereIF(!String.IsNullOrEmpty(BillCode), (psm, pdm, pbm, gm) => pbm.BillCode == BillCode)
                .WhereIF(BillNo != null, (psm, pdm, pbm, gm) => pbm.BillNo == BillNo)
                .WhereIF(!String.IsNullOrEmpty(Serial), psm => Serials.Contains(psm.Serial)).Select((psm, pdm, pbm, gm) => new
                {
                    ID = psm.ID,
                    DID = psm.BillDID,
                    CostPrice = psm.CostPrice,
                    Serial = psm.Serial,
                    Remark = psm.Remark,
                    BillNo = pbm.BillNo,
                    BillCode = pbm.BillCode,
                    GoodsID = pdm.GoodsID,
                    GoodsNo = gm.GoodsNo,
                    GoodsName = gm.GoodsName,
                }).OrderBy(SortingWay).ToList();
                LogHelper.Default.WriteInfo($"查询成功");
                result.Success = true;
                result.Data = data;
                result.Message = $"查询成功";
            }
            catch (Exception ex)
            {
                result.Success = false;
                // On failure Data becomes an empty string rather than a list.
                result.Data = "";
                result.Message = ex.Message;
            }
            return result;
        }

        #endregion 采购推送序列号


        #region 中止

        /// <summary>
        /// 订单中止
        /// </summary>
        /// <param name="BillNo"></param>
        /// <returns></returns>
        [HttpPut]
        public ResultMsg UpdatePchBillStop(int BillNo)
        {
            ResultMsg result = new ResultMsg();
            try
            {
                //判断单据是否为未生效

                var pchOrdBillModel = sqlContext.db.Queryable<PchOrdBillModel>().First(a => a.BillNo == BillNo);

                // This branch is reached only when no order bill matches BillNo.
                if (pchOrdBillModel != null)
                {
                    // Draft bills are rejected, so only bills marked as not draft can be stopped.
                    if (pchOrdBillModel.IsDraft == true)
                    {
                        result.Success = false;
                        result.Message = "订单为未生效状态，不允许中止;";
                    }
                    else
                    {
                        // The header is flagged first, then only details with outstanding
                        // quantity. For example, BSQty 10 with ComQty 7 leaves 3 and is stopped,
                        // while BSQty 10 with ComQty 10 leaves 0 and keeps its StopTag.
                        sqlContext.db.Updateable<PchOrdBillModel>().SetColumns(a => a.StopTag == 1).Where(a => a.BillNo == BillNo).ExecuteCommand();
                        sqlContext.db.Updateable<PchOrdDetailModel>().SetColumns(a => a.StopTag == 1).Where(a => a.BSQty - a.ComQty > 0 && a.BillNo == BillNo).ExecuteCommand();
                        result.Success = true;
                        result.Message = "订单中止成功;";
                    }
                }
                else
                {
                    result.Success = false;
                    result.Message = "订单所有明细均已发货完成，不允许中止;";
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 订单取消中止
        /// </summary>
        /// <param name="BillNo"></param>
        /// <returns></returns>
        [HttpPut]
        public ResultMsg UpdatePchBillStopCancel(int BillNo)
        {
            ResultMsg result = new ResultMsg();
            try
            {
                // There is no existence or draft check here. Success is reported even when no rows
                // match BillNo, and only details with BSQty greater than ComQty are reset to 0.
                sqlContext.db.Updateable<PchOrdBillModel>().SetColumns(a => a.StopTag == 0).Where(a => a.BillNo == BillNo).ExecuteCommand();
                sqlContext.db.Updateable<PchOrdDetailModel>().SetColumns(a => a.StopTag == 0).Where(a => a.BSQty - a.ComQty > 0 && a.BillNo == BillNo).ExecuteCommand();
                result.Success = true;
                result.Message = "取消中止订单成功;";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// 订单明细中止
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpPut]
        public ResultMsg PchBillDetailStop(int BillNo, int id)
        {
            ResultMsg result = new ResultMsg();
            try
            {
                //判断单据是否为未生效
                var pchOrdBillModel = sqlContext.db.Queryable<PchOrdBillModel>().First(a => a.BillNo == BillNo);
                // A missing bill is reported before any detail is examined.
                if (pchOrdBillModel != null)
                {
                    if (pchOrdBillModel.IsDraft == true)
                    {
                        result.Success = false;
                        result.Message = "订单为未生效状态，不允许中止;";
                    }
                    else if (sqlContext.db.Queryable<PchOrdDetailModel>().First(a => a.DID == id) != null)
                    {
                        // The detail is matched only by DID, and only if it still has outstanding
                        // quantity. A detail with nothing left to deliver is left as it is, yet
                        // success is still reported.
                        sqlContext.db.Updateable<PchOrdDetailModel>().SetColumns(a => a.StopTag == 1).Where(a => a.BSQty - a.ComQty > 0 && a.DID == id).ExecuteCommand();
                        // The header is flagged as stopped only when no detail of this bill still
                        // has StopTag 0. A detail skipped by the previous update because nothing
                        // is outstanding keeps its tag, so if that tag is 0 the header stays open.
                        if (!(sqlContext.db.Queryable<PchOrdDetailModel>().Where(a => a.BillNo == BillNo && a.StopTag == 0).Any()))
                        {
                            sqlContext.db.Updateable<PchOrdBillModel>().SetColumns(a => a.StopTag == 1).Where(a => a.BillNo == BillNo).ExecuteCommand();
                        }
                        result.Success = true;
                        result.Message = "订单明细中止成功;";
                    }
                    else
                    {
                        // Reached when no detail row has DID equal to id.
                        result.Success = false;
                        result.Message = "当前明细已全部发货完成，不允许中止;";
                    }
                }
                else
                {
                    result.Success = false;
                    result.Message = "未查询到当前订单;";
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
            }
            return result;
        }
        #endregion
    }
}
