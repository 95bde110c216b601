/*
 * Reads sales-return data for a bill through SqlSugar: one method returns a bill's detail lines
 * joined with warehouse, goods, price-unit and property data, and an HTTP GET action returns the
 * settlement-account rows linked to return bills. Both queries run with a NOLOCK table hint and
 * project into anonymous objects, so callers receive loosely typed rows rather than model
 * instances. The action wraps its result and any exception message in a ResultMsg, while the
 * detail method lets exceptions propagate to its caller.
 */
using JalleDex.Common;
using JalleDex.Log;
using JalleDex.Model;
using JalleDex.Model.Token;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using JalleDex.Model.PD.PD_Bill;
using SqlSugar;
using JalleDex.Model.BD.BD_BasicData;
using Newtonsoft.Json;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.BD.BD_Whs;
using System.Data;
using System.Linq.Expressions;



namespace JalleDex.Controllers.Bill
{
    public partial class BillController : MasterController
    {

        /// <summary>
        /// Returns one object per return detail row of the given bill, or an empty list when the
        /// bill has no rows.
        /// </summary>
        public List<Object> GetRetDetails(long billNo)
        {
            // Inner joins drop any detail row lacking a matching warehouse, goods record, price
            // row for its own unit, or warehouse position. The second price join is left and fixed
            // to UnitID 1, so Unit2 is null when that price row is missing. Property 1 and 2 are
            // also left joins, so their ID, code and value come back null when the detail has no
            // matching property.
            var resDetail = sqlContext.db.Queryable<SellRetDetailModel, WhsModel, GoodsModel, GoodsPriceModel, GoodsPriceModel, WhsPositionModel, GoodsPpt1Model, GoodsPpt2Model>((sr,wm,gm,gp,gpm,wp,gp1,gp2) => new JoinQueryInfos(
                  JoinType.Inner, sr.WhsID == wm.WhsID,
                  JoinType.Inner, sr.GoodsID == gm.GoodsID,
                  JoinType.Inner, sr.GoodsID == gp.GoodsID && sr.UnitID == gp.UnitID,
                  JoinType.Left, sr.GoodsID == gpm.GoodsID && gpm.UnitID == 1,
                  JoinType.Inner, sr.WhsPtID == wp.WhsPtID,
                  JoinType.Left, sr.Ppt1ID == gp1.Ppt1ID,
                  JoinType.Left, sr.Ppt2ID == gp2.Ppt2ID
                  ))
                  .With(SqlWith.NoLock).Where(sr => sr.BillNo == billNo)
                  .Select((sr, wm, gm, gp, gpm, wp, gp1, gp2) => new {
                      DID = sr.DID,                    //销售退货明细表id
                      BarCode = sr.BarCode,            //条形码
                      GoodsID = gm.GoodsID,            //商品ID
                      GoodsNo = gm.GoodsNo,            //商品编号
                      GoodsName = gm.GoodsName,        //商品名称
                      SellDID = sr.SellDID,            //销售明细表id
                      WhsID = wm.WhsID,                //仓库ID
                      WhsNO = wm.WhsNO,                //仓库编码
                      WhsName = wm.WhsName,            //仓库名称
                      WhsPtID = wp.WhsPtID,            //仓位ID
                      WhsPtNO = wp.WhsPtNO,            //仓位编号
                      WhsPtName = wp.WhsPtName,        //仓位名称
                      UnitID = sr.UnitID,              //单位ID
                      Unit1 = gp.Unit,                 //单位1
                      Convfactor = sr.Convfactor,      //换算因子
                      Unit2 = gpm.Unit,                //单位2
                      Qty = sr.Qty,                    //数量
                      BSQty = sr.BSQty,                //基本数量（扣减数量）
                      Price = sr.Price,                //单价
                      Total = sr.Total,                //金额
                      DiscPrice = sr.DiscPrice,        //折扣单价
                      Discount = sr.Discount,          //折扣率
                      DiscTotal = sr.DiscTotal,        //折扣总金额
                      TaxPrice = sr.TaxPrice,          //含税单价
                      Tax = sr.Tax,                    //税率
                      TaxTotal = sr.TaxTotal,          //含税总金额
                      CostPrice = sr.CostPrice,        //成本单价
                      GoodsCostTotal = sr.GoodsCostTotal,  //成本总金额
                      BatchNumber = sr.BatchNumber,    //批号
                      ProductDate = sr.ProductDate,    //生产日期
                      EndDate = sr.EndDate,            //有效期至
                      Gift = sr.Gift,                  //是否赠品(0:正常商品,1:赠品)
                      Remark = sr.Remark,              //备注
                      Ppt1ID = gp1.Ppt1ID,             //属性1ID
                      PptNO1 = gp1.PptNO,              //属性1编码
                      Value1 = gp1.Value,              //属性1值
                      Ppt2ID = gp2.Ppt2ID,             //属性2ID
                      PptNO2 = gp2.PptNO,              //属性2编码
                      Value2 = gp2.Value               //属性2值
                  })
                  .ToList<Object>();


            // The anonymous element type is hidden behind List<Object>, so consumers can only
            // reach the fields by reflection or serialization.
            return resDetail;
        }

        #region 销售退货库账户查询
        /// <summary>
        /// 销售退货库账户查询
        /// </summary>
        [HttpGet]
        public ResultMsg GetRetMulAccounts(string BillCode, int? BillNo)
        {
            // The same ResultMsg carries either the query result or the error, and it is returned
            // in both cases.
            ResultMsg resMsg = new ResultMsg();
            try
            {
                // Only the start and success paths are logged; the catch block writes nothing to
                // the log.
                LogHelper.Default.WriteInfo("开始执行销售退货单多账户查询");
                var db= sqlContext.db;
                // Multi-account rows are filtered on BillTypeID 202, so rows stored under any
                // other type never appear here.
                int billType = 202;
                // 销售退货库账户多账户
                var mulAccounts = db.Queryable<MulAccountsModel, SellRetBillModel, FinanceModel>((mm,sr,fm) => new JoinQueryInfos(
                    JoinType.Inner, mm.BillNo == sr.BillNo,
                    JoinType.Inner, mm.FinanceID == fm.FinanceID)
                    ).With(SqlWith.NoLock).Where((mm) => mm.BillTypeID == billType)
                                     .WhereIF(!string.IsNullOrEmpty(BillCode), (mm, sr) =>
                                         sr.BillCode == BillCode)
                                     .WhereIF(BillNo.HasValue, (mm, sr) =>
                                         sr.BillNo == BillNo)
                                     .Select((mm, sr, fm) =>
                            new
                            {
                                ID=mm.ID,
                                BillNo=mm.BillNo,
                                Total=mm.Total,
                                BillCode=sr.BillCode,
                                FinanceID=fm.FinanceID,
                                FinanceNO=fm.FinanceNO,
                                FinanceName=fm.FinanceName
                            }
                               )
                               .ToList();
                // Both filters are optional. With a BillCode and no BillNo, every matching bill is
                // included. With neither, all rows of this bill type are returned. Rows whose bill
                // or finance account has no match are dropped by the inner joins.
                resMsg.Success = true;
                resMsg.Data = mulAccounts;
                resMsg.Message = "查询成功";
                LogHelper.Default.WriteInfo("查询成功");
            }
            catch (Exception ex)
            {
                resMsg.Success = false;
                // On failure, Data is an empty string rather than a list, so clients must check
                // Success before reading Data as an array.
                resMsg.Data = "";
                // Only the exception message is passed back; the stack trace and exception type
                // are discarded.
                resMsg.Message = ex.Message;
            }
            return resMsg;

        }
        #endregion

    }


}
