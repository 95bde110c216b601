/*
 * Two read-only purchase-bill queries run against the shared `sqlContext.db` connection with
 * NoLock hints. `GetDetails` returns the line items of one bill, enriched from joined warehouse,
 * goods, unit-price, position and property tables. `GetPurMulAccounts` is an HTTP GET that returns
 * per-account amounts for purchase bills, wrapped in a `ResultMsg`. The two methods do not call
 * each other. Their only shared dependency is the inherited database context.
 */
using JalleDex.Log;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.PD.PchBill;
using JalleDex.Model.Token;
using JalleDex.Model.PD.PD_Bill;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;
using JalleDex.Common;
using System.Net.Http;
using JWT;
using System.Net.Http.Headers;
using SqlSugar;

namespace JalleDex.Controllers.PurChase
{
    public partial class PurChaseController : MasterController
    {
        public List<object> GetDetails(long billNo)
        {
            // Inner joins drop any detail line with no matching warehouse, goods, position, or
            // price row for that line's own unit. Left joins keep the line when a match is missing
            // and leave those fields null. `gp` is matched on `pd.UnitID`, so `Unit1` names the
            // line's unit. `gpm` is pinned to `UnitID` 1, so `Unit2` names that unit. For example,
            // a line whose `Ppt1ID` has no `GoodsPpt1` row is still returned, with `Ppt1ID`,
            // `PptNO1` and `Value1` null.
            var query = sqlContext.db.Queryable<PchDetailModel, WhsModel, GoodsModel, GoodsPriceModel, GoodsPriceModel, WhsPositionModel, GoodsPpt1Model, GoodsPpt2Model>((pd, wm, gm, gp, gpm, wp, gp1, gp2) => new JoinQueryInfos(
                      JoinType.Inner, pd.WhsID == wm.WhsID,
                      JoinType.Inner, pd.GoodsID == gm.GoodsID,
                      JoinType.Inner, pd.GoodsID == gp.GoodsID && pd.UnitID == gp.UnitID,
                      JoinType.Left, pd.GoodsID == gpm.GoodsID && gpm.UnitID == 1,
                      JoinType.Inner, pd.WhsPtID == wp.WhsPtID,
                      JoinType.Left, pd.Ppt1ID == gp1.Ppt1ID,
                      JoinType.Left, pd.Ppt2ID == gp2.Ppt2ID
                            )).With(SqlWith.NoLock)
                            .Where(pd => pd.BillNo == billNo)
                            .Select<object>((pd, wm, gm, gp, gpm, wp, gp1, gp2) => new
                            {
                                DID = pd.DID,
                                OrdDID = pd.OrdDID,
                                BarCode = pd.BarCode,
                                GoodsID = gm.GoodsID,
                                GoodsNo = gm.GoodsNo,
                                GoodsName = gm.GoodsName,
                                WhsID=wm.WhsID,
                                WhsNO=wm.WhsNO,
                                WhsName=wm.WhsName,
                                WhsPtID = wp.WhsPtID,
                                WhsPtNO = wp.WhsPtNO,
                                WhsPtName = wp.WhsPtName,
                                UnitID=pd.UnitID,
                                Unit1=gp.Unit,
                                Convfactor=pd.Convfactor,
                                Unit2=gpm.Unit,
                                Qty=pd.Qty,
                                BSQty=pd.BSQty,
                                Price=pd.Price,
                                Total=pd.Total,
                                DiscPrice=pd.DiscPrice,
                                Discount=pd.Discount,
                                DiscTotal=pd.DiscTotal,
                                TaxPrice=pd.TaxPrice,
                                Tax=pd.Tax,
                                TaxTotal=pd.TaxTotal,
                                CostPrice=pd.CostPrice,
                                GoodsCostTotal=pd.GoodsCostTotal,
                                BatchNumber = pd.BatchNumber,
                                ProductDate=pd.ProductDate,
                                EndDate=pd.EndDate, 
                                Gift = pd.Gift,
                                Remark = pd.Remark,
                                Freight=pd.Freight,
                                Ppt1ID=gp1.Ppt1ID,
                                PptNO1=gp1.PptNO,
                                Value1=gp1.Value,
                                Ppt2ID=gp2.Ppt2ID,
                                PptNO2=gp2.PptNO,
                                Value2=gp2.Value

                            }).ToList();

            // Returns an empty list when the bill has no matching lines. Database errors are not
            // caught here and propagate to the caller.
            return query;


           
        }

        /// <summary>
        /// 采购单-报账
        /// </summary>
        [HttpGet]
        public ResultMsg GetPurMulAccounts(string BillCode, int? BillNo)
        {
            // `result` is filled in both the success and catch branches, so the caller always gets
            // a `ResultMsg` rather than an exception.
            ResultMsg result = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行采购入库单多账户查询");

                SqlSugar.SqlSugarClient db = sqlContext.db;

                // Only rows with `BillTypeID` 101 are read. The `BillCode` filter applies only
                // when it is non-empty, and the `BillNo` filter only when it has a value. With
                // both absent, every type-101 row is returned. The inner joins exclude split rows
                // whose bill or finance account has no match.
                var query = db.Queryable<MulAccountsModel, PchBillModel, FinanceModel>((mm, pb, fm) => new JoinQueryInfos(
                       JoinType.Inner, mm.BillNo == pb.BillNo,
                       JoinType.Inner, mm.FinanceID == fm.FinanceID
                       )).With(SqlWith.NoLock)
                       .Where(mm => mm.BillTypeID == 101)
                       .WhereIF(!string.IsNullOrEmpty(BillCode), (mm, pb) => pb.BillCode == BillCode)
                       .WhereIF(BillNo.HasValue, (mm, pb) => pb.BillNo == BillNo)
                       .Select((mm, pb, fm) => new
                        {
                            ID = mm.ID,
                            BillNo = mm.BillNo,
                            Total = mm.Total,
                            BillCode = pb.BillCode,
                            FinanceID = fm.FinanceID,
                            FinanceNO = fm.FinanceNO,
                            FinanceName = fm.FinanceName,
                        }).ToList();

                LogHelper.Default.WriteInfo("查询成功");
                // `Data` holds the list of anonymous rows, which may be empty when nothing
                // matched.
                result.Success = true;
                result.Data = query;
                result.Message = "查询成功";
           
            }
            catch (Exception ex)
            {
                result.Success = false;
                // On failure, `Data` is an empty string rather than a list, and `Message` carries
                // the exception text.
                result.Data = "";
                result.Message = ex.Message;
            }

            return result;

        }
    }

}
