/*
 * Exposes two read-only statistics GET endpoints that query the database through the shared
 * sqlContext and wrap each answer in a ResultMsg. One counts goods-serial records under optional
 * filters. The other returns one balance per child finance account, plus their sum. Both catch any
 * exception and report it as Success false with empty Data and the exception text as Message.
 */
using JalleDex.Model.Token;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Http;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.BD.BD_Whs;

namespace JalleDex.Controllers.Statistical
{
    [RoutePrefix("api/Statistical")]
    public class StatisticalController : MasterController
    {
        [HttpGet]
        public ResultMsg GetStockSerial(int? GoodsID, int? WhsID, string BatchNumber, string Serial)
        {
            ResultMsg result = new ResultMsg();
            try
            {
                // Only the count is returned, not the rows. The two inner joins drop serial rows
                // with no matching Ppt1 or Ppt2 record, while the left joins do not filter. A null
                // or zero GoodsID or WhsID, or an empty BatchNumber or Serial, skips that filter.
                // The goods filter tests gm.GoodsID, so it also excludes serials whose goods row
                // is missing. BatchNumber and Serial match as substrings.
                int count = sqlContext.db.Queryable<GoodsSerialModel, GoodsModel, WhsModel, WhsPositionModel, GoodsPpt1Model, GoodsPpt2Model>((gs, gm, wm, wp1, gp1, gp2) => new JoinQueryInfos(
                        JoinType.Left, gs.GoodsID == gm.GoodsID,
                        JoinType.Left, gs.WhsID == wm.WhsID,
                        JoinType.Left, gs.WhsPtID == wp1.WhsPtID,
                        JoinType.Inner, gs.Ppt1ID == gp1.Ppt1ID,
                        JoinType.Inner, gs.Ppt2ID == gp2.Ppt2ID
                        )
                    ).With(SqlWith.NoLock)
                    .WhereIF(GoodsID != null && GoodsID != 0, (gs, gm) => gm.GoodsID == GoodsID)
                    .WhereIF(WhsID != null && WhsID != 0, (gs, gm) => gs.WhsID == WhsID)
                    .WhereIF(!string.IsNullOrEmpty(BatchNumber), (gs, gm) => gs.BatchNumber.Contains(BatchNumber))
                    .WhereIF(!string.IsNullOrEmpty(Serial), (gs, gm) => gs.Serial.Contains(Serial))
                    .Count();
                result.Success = true;
                result.Data = count;
                result.Message = "查询成功";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
            }

            return result;
        }

        [HttpGet]
        public ResultMsg GetCashBankTotal(int? financeId)
        {
            ResultMsg result = new ResultMsg();
            try
            {
                // A null or zero financeId falls back to the FinanceID of the account whose
                // FinanceNO is "0001". Any other value is used directly as the parent ID.
                int ParID = (financeId == null || financeId == 0) ? sqlContext.db.Queryable<FinanceModel>().Where(a => a.FinanceNO == "0001").Select(a => a.FinanceID).First() : Convert.ToInt32(financeId);
                // T and T1 pick the same children of @ParID with identical path filters, so the
                // FULL JOIN pairs them one to one. For each child, the sums cover non-draft detail
                // lines of every account whose Path starts with the child's Path, so the child's
                // whole subtree is included. PutTotal covers bill type 402 and PayTotal covers
                // bill type 401. For example, 500 under 402 and 200 under 401 give a Total of 300.
                var sql = @"WITH T AS
                (
	                SELECT bf.FinanceID,bf.FinanceNO,
	                bf.FinanceName,bf.Path,
	                (
	                    SELECT ISNULL(SUM(Pd.Total),0) AS Total FROM MF_PayRecBill(NOLOCK) Pb
	                    INNER JOIN MF_PayRecDetail(NOLOCK) Pd ON Pd.BillNo = Pb.BillNo
	                    WHERE Pb.IsDraft=0 AND Pb.BillTypeID=402 
	                    AND Pd.FinanceID IN (SELECT FinanceID FROM BD_Finance(NOLOCK) WHERE Path LIKE bf.Path+'%' )
	                ) AS PutTotal
	                FROM dbo.BD_Finance(NOLOCK)  bf
	                WHERE  (Path LIKE '0000100001%'
	                OR path LIKE '0000100002%' OR (path LIKE '0000100003%'
	                AND FinanceNO!='100302') OR bf.FinanceID=38) AND bf.ParID=@ParID
	                GROUP BY bf.FinanceID,bf.FinanceNO,
	                bf.FinanceName,bf.Path
                ),
                T1 AS(
	                SELECT bf.FinanceID,bf.FinanceNO,
	                bf.FinanceName,bf.Path,
	                (
		                SELECT ISNULL(SUM(Pd.Total),0) AS Total FROM MF_PayRecBill(NOLOCK) Pb
		                INNER JOIN MF_PayRecDetail(NOLOCK) Pd ON Pd.BillNo = Pb.BillNo
		                WHERE Pb.IsDraft=0 AND Pb.BillTypeID=401 
		                AND Pd.FinanceID IN (SELECT FinanceID FROM BD_Finance(NOLOCK) WHERE Path LIKE bf.Path+'%' )
	                ) AS PayTotal
	                FROM dbo.BD_Finance(NOLOCK)  bf
	                WHERE  (Path LIKE '0000100001%'
	                OR path LIKE '0000100002%' OR (path LIKE '0000100003%'
	                AND FinanceNO!='100302') OR bf.FinanceID=38) AND bf.ParID=@ParID
	                GROUP BY bf.FinanceID,bf.FinanceNO,
	                bf.FinanceName,bf.Path
                )
                SELECT T.FinanceID,T.FinanceNO,T.FinanceName,T.Path,(T.PutTotal -T1.PayTotal) AS Total
                FROM T FULL JOIN T1 ON T1.FinanceID = T.FinanceID";
                var totalList = sqlContext.db.Ado.SqlQuery<dynamic>(sql, new { ParID = ParID });
                // The JSON round trip turns the query result into a plain dynamic sequence that is
                // returned as Rows.
                var res = JsonConvert.DeserializeObject<IEnumerable<dynamic>>(JsonConvert.SerializeObject(totalList));
                decimal totalPrice = 0;
                // The children's totals are added up and formatted with two decimals, so 300 and
                // 150.5 give "450.50".
                foreach (var item in totalList)
                {                   
                    totalPrice += Convert.ToDecimal(item.Total);
                }
                var result_t = new
                {
                    TotalPrice= totalPrice.ToString("0.00"),
                    Rows = res
                };
                result.Success = true;
                result.Data = result_t;
                result.Message = "查询成功";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
            }

            return result;
        }
    }

}
