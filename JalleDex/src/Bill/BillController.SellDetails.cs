/*
 * Serves a sale bill's related data through three queries and one check, reading with NOLOCK
 * through the shared sqlContext. GetDetails returns the detail lines of one bill, joined to
 * warehouse, goods, unit, position and property data. GetAttachments returns the bill's
 * attachments with their binary content as base64 text. GetMulAccounts lists settlement-account
 * rows for bill type 201. GetDifferences compares an amount with a rounded product. The two HTTP
 * actions wrap their result or any caught exception message in a ResultMsg.
 */
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.PD;
using JalleDex.Model.Token;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Web.Http;

namespace JalleDex.Controllers.Bill
{
    public partial class BillController : MasterController
    {


        /// <summary>
        /// 查询单据明细
        /// </summary>
        /// <returns></returns>
        public List<object> GetDetails(long billNo)
        {

            // gp is the price row for the unit the line actually uses, and gpm is the goods' price
            // row whose UnitID is 1. Unit1 and Unit2 can therefore differ, and Unit2 is null when
            // no UnitID 1 row exists. The inner joins drop any detail line that lacks a warehouse,
            // goods, unit-price or position match. The left joins on the two property tables keep
            // lines without properties, with null values.
            var dr = sqlContext.db.Queryable<Model.PD.PD_Bill.SellDetailModel, Model.BD.BD_Whs.WhsModel, Model.BD.BD_Good.GoodsModel, Model.BD.BD_Good.GoodsPriceModel, Model.BD.BD_Good.GoodsPriceModel, Model.BD.BD_Whs.WhsPositionModel, Model.BD.BD_Good.GoodsPpt1Model, Model.BD.BD_Good.GoodsPpt2Model>
                ((sd, wm, gm, gp, gpm, wp, gp1, gp2) => new object[] {
           JoinType.Inner,sd.WhsID==wm.WhsID
          ,JoinType.Inner,sd.GoodsID==gm.GoodsID
          ,JoinType.Inner,sd.GoodsID==gp.GoodsID && sd.UnitID==gp.UnitID
          ,JoinType.Left,sd.GoodsID == gpm.GoodsID && gpm.UnitID==1
          ,JoinType.Inner,sd.WhsPtID==wp.WhsPtID
          ,JoinType.Left,sd.Ppt1ID==gp1.Ppt1ID
          ,JoinType.Left,sd.Ppt2ID==gp2.Ppt2ID
          })
          .With(SqlWith.NoLock)
          .Where((sd, wm, gm, gp, gpm, wp, gp1, gp2) => sd.BillNo == billNo)
          .Select<dynamic>((sd, wm, gm, gp, gpm, wp, gp1, gp2) => new
          {
              sd.DID,
              sd.OrdDID,
              sd.BarCode,
              gm.GoodsID,
              gm.GoodsNo,
              gm.GoodsName,
              wm.WhsID,
              wm.WhsNO,
              wm.WhsName,
              wp.WhsPtID,
              wp.WhsPtNO,
              wp.WhsPtName,
              sd.UnitID,
              Unit1 = gp.Unit,
              sd.Convfactor,
              Unit2 = gpm.Unit,
              sd.Qty,
              sd.BSQty,
              sd.Price,
              sd.Total,
              sd.DiscPrice,
              sd.Discount,
              sd.DiscTotal,
              sd.TaxPrice,
              sd.Tax,
              sd.TaxTotal,
              sd.CostPrice,
              sd.GoodsCostTotal,
              sd.BatchNumber,
              sd.ProductDate,
              sd.EndDate,
              sd.Gift,
              sd.Remark,
              gp1.Ppt1ID,
              PptNO1 = gp1.PptNO,
              Value1 = gp1.Value,
              gp2.Ppt2ID,
              PptNO2 = gp2.PptNO,
              Value2 = gp2.Value
          })
        .ToList();
            // Returns an empty list when billNo has no matching lines.
            return dr;
        }

        /// <summary>
        /// 单据附件查询
        /// </summary>
        /// <param name="billNo">单据ID</param>
        /// <returns></returns>
        [HttpGet]
        public ResultMsg GetAttachments(int? billNo, int? billType)
        {
            ResultMsg result = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行单据附件查询");
                // Both parameters are required; a missing one returns a message from ToolHelper
                // before any query runs.
                if (!billNo.HasValue)
                {
                    result = ToolHelper.GetResultMsg("查询参数必须传入单据ID");
                    return result;
                }
                if (!billType.HasValue)
                {
                    result = ToolHelper.GetResultMsg("查询参数必须传入单据类型");
                    return result;
                }


                // Style 20 of CONVERT gives the time as yyyy-mm-dd hh:mi:ss text. The employee
                // join is a LEFT JOIN, so attachments whose uploader is not in BD_Employee still
                // appear, with a null name.
                string sql = @"SELECT A.AttachmentName,A.AttachmentSize,
                E.ElyName AS AttachmentUserName,CONVERT(VARCHAR(100),A.AttachmentTime,20) AS AttachmentTime,
                A.AttachmentRemark,A.AttachmentData,A.AttachmentType
                FROM PD_Attachment(NOLOCK) A
                LEFT JOIN BD_Employee(NOLOCK) E ON A.AttachmentUser=E.ElyID
                WHERE A.BillNo=@BillNo AND A.BillType=@BillType";
                DataTable dt = sqlContext.db.Ado.GetDataTable(sql, new { BillNo = billNo, BillType = billType });
                dt.Columns.Add("AttachmentBase");
                foreach (DataRow row in dt.Rows)
                {
                    // A row whose AttachmentData is NULL makes this cast throw, and the catch then
                    // fails the whole request.
                    byte[] attachmentData = (byte[])row["AttachmentData"];
                    row["AttachmentBase"] = Convert.ToBase64String(attachmentData);

                }
                // The raw binary column is dropped once converted, so only the base64 text goes
                // back in Data.
                dt.Columns.Remove("AttachmentData");
                LogHelper.Default.WriteInfo("查询成功");
                result.Success = true;
                result.Data = dt;
                result.Message = "查询成功";


            }
            catch (Exception ex)
            {
                // Any exception from the query or the conversion ends here, with Data set to an
                // empty string.
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Returns true when num0 is off from num1 × num2 by more than 0.5 after rounding. A null
        /// argument counts as 0.
        /// </summary>
        public bool GetDifferences(decimal? num0, decimal? num1, decimal? num2)
        {
            bool flag = false;
            decimal val;
            decimal val1;
            decimal val2;
            val1 = Convert.ToDecimal(num1);
            val2 = Convert.ToDecimal(num2);
            // The product is rounded to 2 decimals before the subtraction. The difference is then
            // rounded to 1 decimal with banker's rounding. Example: num0 = 10, num1 = 3, num2 =
            // 3.15 gives 9.45 and a difference of 0.55. That rounds to 0.6, so the result is true.
            // A difference of 0.45 rounds to 0.4, so the result is false.
            val = Convert.ToDecimal(num0 - Convert.ToDecimal(Math.Round(Convert.ToDecimal(val1 * val2), 2)));
            val = Math.Round(Convert.ToDecimal(val), 1);
            if ((val > Convert.ToDecimal(0.5)) || (val < Convert.ToDecimal(-0.5)))
            {
                flag = true;
            }
            return flag;
        }


        /// <summary>
        /// 销售出库多账户查询
        /// </summary>
        /// <param name="BillCode"></param>
        /// <param name="BillNo"></param>
        /// <returns></returns>
        [HttpGet]
        public ResultMsg GetMulAccounts(string BillCode, int? BillNo)
        {
            ResultMsg result = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行销售出库单多账户查询");
                // The bill and finance joins are inner, so account rows without a matching sale
                // bill or finance record are left out.
                var dr = sqlContext.db.Queryable<Model.PD.PD_Bill.MulAccountsModel, Model.PD.PD_Bill.SellBillModel, Model.BD.BD_BasicData.FinanceModel>
                ((mm, sm, fm) => new object[] {
           JoinType.Inner,mm.BillNo==sm.BillNo
          ,JoinType.Inner,mm.FinanceID==fm.FinanceID
          })
          .With(SqlWith.NoLock)
          .Where((mm, sm, fm) => mm.BillTypeID == 201)
          .WhereIF((!string.IsNullOrEmpty(BillCode)), (mm, sm, fm) => sm.BillCode == BillCode)
          .WhereIF(BillNo.HasValue, (mm, sm, fm) => sm.BillNo == BillNo)
          .Select((mm, sm, fm) =>
              new  {
                  mm.ID,
                  mm.BillNo,
                  mm.Total,
                  sm.BillCode,
                  fm.FinanceID,
                  fm.FinanceNO,
                  fm.FinanceName
              })
          .ToList();

                LogHelper.Default.WriteInfo("查询成功");
                result.Success = true;
                result.Data = dr;
                result.Message = "查询成功";


            }
            catch (Exception ex)
            {
                // Mirrors GetAttachments: failures return the exception message with an empty
                // Data.
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
            }
            return result;
        }
    }
}
