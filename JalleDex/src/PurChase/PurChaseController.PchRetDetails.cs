/*
 * Two read-only queries for purchase return bills, both run through the shared sqlContext with
 * NoLock. GetPchRetDetails returns the detail lines of one bill, each joined to its warehouse,
 * goods, unit, position and two optional property rows. GetPurRetMulAccounts returns the
 * settlement account rows of bill type 102, with optional filters for bill code and bill number,
 * wrapped in a ResultMsg. Neither method writes anything, and they can be called in any order.
 */
using JalleDex.Log;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.PD.PchBill;
using JalleDex.Model.Token;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using System.Data;
using JalleDex.Model.PD.PD_Bill;
using System;
using JalleDex.Model;
using JalleDex.Model.BD.BD_Good;
using SqlSugar;
namespace JalleDex.Controllers.PurChase
{
    /// <summary>
    /// 应用程序接口-采购
    /// </summary>
    public partial class PurChaseController : MasterController

    {
        #region  采购退货单查询明细

        /// <summary>
        /// 采购退货单查询明细
        /// </summary>
        /// <param name="billNo"></param>
        /// <returns></returns>
        public List<object> GetPchRetDetails(long billNo)
        {
            // Inner joins drop any detail line whose warehouse, goods, position or price row for
            // the line's own unit is missing. The second price join (gpm) is a left join on UnitID
            // 1, so Unit2 is null when the goods has no such row. The property joins are also left
            // joins, so lines without Ppt1ID or Ppt2ID still appear with null property fields. A
            // goods with two price rows for the same unit would repeat the line. NoLock reads
            // uncommitted rows. An unknown billNo gives an empty list, not an error.
            return sqlContext
                .db.Queryable<PchRetDetailModel, WhsModel, GoodsModel, GoodsPriceModel, GoodsPriceModel, WhsPositionModel, GoodsPpt1Model, GoodsPpt2Model>((pdm, wm, gm, gp, gpm, wp, gp1, gp2) =>
                    new JoinQueryInfos(
                        JoinType.Inner, pdm.WhsID == wm.WhsID,
                        JoinType.Inner, pdm.GoodsID == gm.GoodsID,
                        JoinType.Inner, pdm.GoodsID == gp.GoodsID && pdm.UnitID == gp.UnitID,
                        JoinType.Left, pdm.GoodsID == gpm.GoodsID && gpm.UnitID == 1,
                        JoinType.Inner, pdm.WhsPtID == wp.WhsPtID,
                        JoinType.Left, pdm.Ppt1ID == gp1.Ppt1ID,
                        JoinType.Left, pdm.Ppt2ID == gp2.Ppt2ID)
                ).With(SqlWith.NoLock).Where((pdm, wm, gm, gp, gpm, wp, gp1, gp2) => pdm.BillNo == billNo)
                .Select<object>((pdm, wm, gm, gp, gpm, wp, gp1, gp2) => new
                {
                    DID = pdm.DID,
                    BarCode = pdm.BarCode,
                    GoodsID = gm.GoodsID,
                    GoodsNo = gm.GoodsNo,
                    GoodsName=gm.GoodsName,
                    PchDID = pdm.PchDID,
                    WhsID = wm.WhsID,
                    WhsNO=wm.WhsNO,
                    WhsName=wm.WhsName,
                    WhsPtID = wp.WhsPtID,
                    WhsPtNO = wp.WhsPtNO,
                    WhsPtName = wp.WhsPtName,
                    UnitID = pdm.UnitID,
                    Unit1 = gp.Unit,
                    Convfactor = pdm.Convfactor,
                    Unit2 = gpm.Unit,
                    Qty = pdm.Qty,
                    BSQty = pdm.BSQty,
                    Price = pdm.Price,
                    Total = pdm.Total,
                    DiscPrice = pdm.DiscPrice,
                    Discount= pdm.Discount,
                    DiscTotal = pdm.DiscTotal,
                    TaxPrice = pdm.TaxPrice,
                    Tax = pdm.Tax,
                    TaxTotal = pdm.TaxTotal,
                    CostPrice = pdm.CostPrice,
                    GoodsCostTotal = pdm.GoodsCostTotal,
                    BatchNumber =pdm.BatchNumber,
                    ProductDate=pdm.ProductDate,                    
                    EndDate=pdm.EndDate,
                    Gift=pdm.Gift,
                    Remark=pdm.Remark,
                    Ppt1ID=gp1.Ppt1ID,
                    PptNO1=gp1.PptNO,
                    Value1=gp1.Value,
                    Ppt2ID=gp2.Ppt2ID,
                    PptNO2=gp2.PptNO,
                    Value2=gp2.Value,
                }).ToList();
        }
        #endregion
        #region  采购退货单 - 金额结算增加多账户


        /// <summary>
        /// 采购退货单 - 金额结算增加多账户
        /// </summary> 
        [HttpGet]
        public ResultMsg GetPurRetMulAccounts(string BillCode,int ?BillNo)
        {
            // Created before the try so both the success path and the catch fill the same object
            // and one return serves both.
            var result = new ResultMsg();

            try
            {
                LogHelper.Default.WriteInfo("开始执行采购退货单多账户查询");
              // Rows must be type 102 and must have a matching bill header and finance account.
              // Each filter is added only when its argument is given. BillCode "" with BillNo 5
              // matches only bill 5. Both empty returns every type-102 row.
              var  list = sqlContext.db.Queryable<MulAccountsModel, PchRetBillModel, FinanceModel>((mm, pb, fm) => new JoinQueryInfos(
                      JoinType.Inner, mm.BillNo == pb.BillNo,
                      JoinType.Inner, mm.FinanceID == fm.FinanceID)
                  ).With(SqlWith.NoLock).Where((mm, pb, fm) => mm.BillTypeID == 102)
                .WhereIF(!string.IsNullOrEmpty(BillCode), (mm, pb, fm) => pb.BillCode == BillCode)
                .WhereIF(BillNo.HasValue, (mm, pb, fm) => pb.BillNo == BillNo).Select((mm, pb, fm) => new
                {
                    ID = mm.ID,
                    BillNo = mm.BillNo,
                    Total = mm.Total,
                    BillCode = pb.BillCode,
                    FinanceID = fm.FinanceID,
                    FinanceNO = fm.FinanceNO,
                    FinanceName = fm.FinanceName
                }).ToList();
                LogHelper.Default.WriteInfo("查询成功");
                // On success Data holds the list, which may be empty when nothing matches.
                result.Success = true;
                result.Data = list;
                result.Message = "查询成功";
            }
            catch (Exception ex)
            {
                // On failure Data becomes an empty string instead of a list, so callers must check
                // Success before reading Data. The exception is not logged here. Only its message
                // is passed back.
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;            
            }
          
            // Any exception from the query is turned into a failed ResultMsg, so this method
            // always returns one.
            return result;
        }
        #endregion
    }
}
