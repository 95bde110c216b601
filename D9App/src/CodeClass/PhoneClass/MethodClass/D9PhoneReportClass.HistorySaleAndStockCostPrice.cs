/*
 * Three phone report endpoints: each turns the JSON argument into a request model, reads from the
 * database named by its DbName, and returns the result through PublicParmBackClass.PhoneBackResult
 * with status "1". The delete handler only copies the bill identifiers into a PubEditCheck and
 * passes it to BillPubEdit. The history sale report nets sales against returns per goods, skipping
 * red and gift rows, with optional date and BTypeID filters, sum-based ordering and optional
 * paging. The cost price lookup builds one SELECT per requested warehouse/goods pair, joins them
 * with UNION ALL, and returns the rows under the "PTypeList" key.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data;
using D9App.DBManager;
using System.Net.Http;
using Dapper;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
namespace D9App.CodeClass.PhoneClass.MethodClass
{
    /** 
    报表修单类功能
    */
    public partial class D9PhoneReportClass : PhoneBaseClass
    {

        #region 删除修改单据报表处理
        /// <summary>
        /// 删除单据，更新后台报表数据
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage BillDeleteByAfterEdit(object jsonData)
        {
            // A null jsonData throws here, because ToString is called on it before
            // deserialization.
            var parseData = JsonConvert.DeserializeObject<BillDeleteByAfterEditModel>(jsonData.ToString().Trim());
            PubEditCheck EditCheck = new PubEditCheck();
            EditCheck.DbName = parseData.DbName;
            EditCheck.BillIDBeforeEdit = parseData.BillIDBeforeEdit;
            EditCheck.BillIDAfterEdit = parseData.BillIDAfterEdit;
            EditCheck.BillCode = parseData.BillCode;
            EditCheck.BillType = parseData.BillType;
            // The bill fields are copied unchanged, so "Delete" is the only value this method
            // supplies itself; its response comes directly from BillPubEdit.
            EditCheck.checktype = "Delete";
            return BillPubEdit(EditCheck);
        }
        #endregion

        #region 销售商品历史销售


        /// <summary>
        /// 获取商品历史销售报表
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage GetHistorySalePTypeReport(object jsonData)
        {
            var parseData = JsonConvert.DeserializeObject<GetPTypeHistorySaleReportObject>(jsonData.ToString().Trim());

            // conditions fills the {0} slot, the sales subquery with PDSD/PDSB aliases, and
            // condition fills the {1} slot, the returns subquery with PDRD/PDSR aliases; left
            // empty, neither subquery is filtered.
            string conditions = "";
            string condition = "";
            string sorderByParm = "";


            // The date range is applied only when both ends are given, and then to both
            // subqueries; a single date is ignored, and BETWEEN includes both end dates.
            if (!string.IsNullOrEmpty(parseData.BeginDate) && !string.IsNullOrEmpty(parseData.EndDate))
            {
                conditions = "AND PDSD.BillDate BETWEEN @BeginDate AND @EndDate";
                condition = "AND PDRD.BillDate BETWEEN @BeginDate AND @EndDate";
            }
            // Each added filter starts with a space, so it joins cleanly whether or not the date
            // clause came first.
            if (!string.IsNullOrEmpty(parseData.BTypeID))
            {
                conditions += " AND PDSB.BTypeID=@BTypeID";
                condition += " AND PDSR.BTypeID=@BTypeID";
            }

            // SortParam is pasted into the SQL text, so it is used only if it looks like an
            // identifier, optionally dotted; "PType", empty or any other text gives no ORDER BY.
            if (parseData.SortParam == "PType" || parseData.SortParam == "PType" || string.IsNullOrEmpty(parseData.SortParam) || !Regex.IsMatch(parseData.SortParam, @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
            {

                sorderByParm = "";
            }
            else
            {
                // Only "1" sorts ascending; any other SortType sorts descending, e.g. SortParam
                // "SaleQty" with SortType "2" gives " order by sum(SaleQty) desc ".
                if (parseData.SortType == "1")
                {
                    sorderByParm = " order by sum(" + parseData.SortParam + ") asc";
                }
                else
                {
                    sorderByParm = " order by sum(" + parseData.SortParam + ") desc ";
                }
            }



            // Returns are negated in the inner UNION ALL, so the outer SUM is net quantity and
            // total per goods; SalePrice is 0 when either sum is 0. SaleAuxUnitQty splits the
            // absolute net quantity into units 3, 2 and 1 by their rates: with qty 27, UnitRate3
            // 24 and UnitRate2 6, this gives 1 UnitName3, a remainder 3 below 6 so no UnitName2,
            // then "3" UnitName1. A negative net gets a "-" prefix, and zero gives ''. Only goods
            // with Del=0 and Stt=1 appear.
            string Sql = string.Format(@"
SELECT SUM(bill.Qty) AS SaleQty,
SUM(bill.Total) AS SaleTotal,
CASE WHEN SUM(bill.Total) =0 OR SUM(bill.Qty)=0 THEN 0 ELSE SUM(bill.Total)/SUM(bill.Qty) END  AS SalePrice,
bill.GoodsID AS PTypeID,p.GoodsNo AS PTypeCode,p.GoodsName as PTypeName,p.Spec AS Standard,p.Model AS Type,p.Place AS Area,
wu.BarCode AS BarCode,wu.UnitID AS UnitID,wu.UnitID AS UnitNum,Unit AS UnitName,wu.Convfactor AS UnitRate,

 CASE WHEN SUM(bill.Qty)>0 THEN CASE WHEN ISNULL(UnitRate3,1)>1 THEN  CASE WHEN ABS(SUM(bill.Qty))>=ISNULL(Unit.UnitRate3,1) THEN  Cast(CAST(ABS(SUM(bill.Qty))/Unit.UnitRate3 AS INT) as VARCHAR(20))+UnitName3 ELSE '' END ELSE '' END +''+  
                                     CASE WHEN ISNULL(Unit.UnitRate2,1)>1 THEN  
                                     CASE WHEN ISNULL(ABS(SUM(bill.Qty))%nullif(ISNULL(Unit.UnitRate3,0),0),ABS(SUM(bill.Qty)))>=Unit.UnitRate2 THEN  
                                     Cast(CAST(ISNULL(ABS(SUM(bill.Qty))%nullif(ISNULL(Unit.UnitRate3,0),0),ABS(SUM(bill.Qty)))/Unit.UnitRate2 AS INT) as VARCHAR(20))+UnitName2 ELSE '' END ELSE '' END +''+  
                                     CASE WHEN ISNULL(ISNULL(ABS(SUM(bill.Qty))%nullif(ISNULL(Unit.UnitRate3,0),0),ABS(SUM(bill.Qty)))%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(ABS(SUM(bill.Qty))%nullif(ISNULL(Unit.UnitRate3,0),0),ABS(SUM(bill.Qty))))<>0 THEN  
                                     Cast(CAST(ISNULL(ISNULL(ABS(SUM(bill.Qty))%nullif(ISNULL(Unit.UnitRate3,0),0),ABS(SUM(bill.Qty)))%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(ABS(SUM(bill.Qty))%nullif(ISNULL(Unit.UnitRate3,0),0),ABS(SUM(bill.Qty)))) AS FLOAT) as VARCHAR(20))+UnitName1  
                                     ELSE '' END  WHEN SUM(bill.Qty)<0 THEN
                                     '-'+CASE WHEN ISNULL(UnitRate3,1)>1 THEN  CASE WHEN ABS(SUM(bill.Qty))>=ISNULL(Unit.UnitRate3,1) THEN  Cast(CAST(ABS(SUM(bill.Qty))/Unit.UnitRate3 AS INT) as VARCHAR(20))+UnitName3 ELSE '' END ELSE '' END +''+  
                                     CASE WHEN ISNULL(Unit.UnitRate2,1)>1 THEN  
                                     CASE WHEN ISNULL(ABS(SUM(bill.Qty))%nullif(ISNULL(Unit.UnitRate3,0),0),ABS(SUM(bill.Qty)))>=Unit.UnitRate2 THEN  
                                     Cast(CAST(ISNULL(ABS(SUM(bill.Qty))%nullif(ISNULL(Unit.UnitRate3,0),0),ABS(SUM(bill.Qty)))/Unit.UnitRate2 AS INT) as VARCHAR(20))+UnitName2 ELSE '' END ELSE '' END +''+  
                                     CASE WHEN ISNULL(ISNULL(ABS(SUM(bill.Qty))%nullif(ISNULL(Unit.UnitRate3,0),0),ABS(SUM(bill.Qty)))%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(ABS(SUM(bill.Qty))%nullif(ISNULL(Unit.UnitRate3,0),0),ABS(SUM(bill.Qty))))<>0 THEN  
                                     Cast(CAST(ISNULL(ISNULL(ABS(SUM(bill.Qty))%nullif(ISNULL(Unit.UnitRate3,0),0),ABS(SUM(bill.Qty)))%nullif(ISNULL(Unit.UnitRate2,0),0),ISNULL(ABS(SUM(bill.Qty))%nullif(ISNULL(Unit.UnitRate3,0),0),ABS(SUM(bill.Qty)))) AS FLOAT) as VARCHAR(20))+UnitName1  
                                     END ELSE '' END AS SaleAuxUnitQty, 
'' AS Comment
 FROM (
--查询销售金额
SELECT SUM(PDSD.Qty) AS Qty,SUM(PDSD.Total) Total,PDSD.GoodsID FROM  PD_SellBill PDSB
INNER JOIN PD_SellDetail PDSD ON PDSD.BillNo = PDSB.BillNo
WHERE  PDSB.Red=0 AND PDSD.Gift=0 {0}
GROUP BY PDSD.GoodsID
UNION ALL
--查询退货金额
SELECT -SUM(PDRD.Qty) AS Qty,-SUM(PDRD.Total) Total,PDRD.GoodsID FROM  PD_SellRetBill PDSR
INNER JOIN PD_SellRetDetail PDRD ON PDRD.BillNo = PDSR.BillNo
WHERE  PDSR.Red=0   AND PDRD.Gift=0 {1}
GROUP BY PDRD.GoodsID) bill 
INNER JOIN dbo.BD_Goods p ON p.GoodsID = bill.GoodsID  AND p.Del=0 AND p.Stt=1
left JOIN (SELECT gp.Price_Rtl,gp.BarCode, gp.UnitID,gp.Unit,wu.UnitID_,gp.GoodsID,gp.Convfactor FROM BD_Goods_Price gp,MdD9_Units wu WHERE gp.Unit=wu.FullName ) wu ON bill.GoodsID=wu.GoodsID AND wu.UnitID = 1
LEFT JOIN  
(SELECT  u1.GoodsID AS PTypeId,u1.Convfactor as UnitRate1,Unit1 as UnitName1,u2.Convfactor as UnitRate2,Unit2 as UnitName2,u3.Convfactor as UnitRate3,Unit3 as UnitName3  
FROM   
(SELECT GoodsID,UnitID,Convfactor,Unit as Unit1, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price   GROUP BY GoodsID,UnitID,Convfactor,Unit) u1  
LEFT JOIN  
(SELECT GoodsID,UnitID,Convfactor,Unit AS Unit2, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price  GROUP BY GoodsID,UnitID,Convfactor,Unit) u2  
ON u1.GoodsID=u2.GoodsID AND u2.UnitID=2   
LEFT JOIN  
(SELECT GoodsID,UnitID,Convfactor,Unit as Unit3, ROW_NUMBER() OVER (PARTITION By GoodsID ORDER BY Convfactor) as UnitNum FROM BD_Goods_Price  GROUP BY GoodsID,UnitID,Convfactor,Unit) u3   
ON u1.GoodsID=u3.GoodsID AND u3.UnitID=3  
WHERE u1.UnitNum=1 ) Unit on p.GoodsID=Unit.PTypeID 
--INNER JOIN  dbo.BD_Goods_Type pp ON pp.GoodsTypeID = p.GoodsTypeID
GROUP BY bill.GoodsID,p.GoodsNo ,p.GoodsName,p.Spec,p.Model ,p.Place,wu.BarCode,wu.UnitID,wu.Convfactor,Unit.UnitName3,Unit.UnitRate2,unit.UnitRate3,unit.UnitName1,unit.UnitName2,Unit " + sorderByParm + "", conditions, condition);

            // All three values are bound every time, even when their filter clauses were left out.
            var sqlParams = new { BeginDate = parseData.BeginDate, EndDate = parseData.EndDate, BTypeID = parseData.BTypeID };
            DataTable selDataTable = SQLDBManger.getDbDapperHelper(parseData.DbName).QueryToDataTable(Sql, sqlParams, null, 60, null);//加参数

            // CountNub "0" returns the whole table; otherwise it is a 1-based page number, turned
            // into a 0-based index for GetPageTable, so a non-numeric or missing value makes
            // int.Parse throw.
            if (parseData.CountNub != "0")
            {
                var retsystemClass = new D9PhoneSystemClass();
                return PublicParmBackClass.PhoneBackResult("1", "", retsystemClass.GetPageTable(selDataTable, int.Parse(parseData.CountNub) - 1));
            }
            else
            {
                return PublicParmBackClass.PhoneBackResult("1", "", selDataTable);//1代表返回成功的，其他的代表失败
            }

        }
        #endregion

        #region 获取多个仓库的商品成本价格及出售价格

        /// <summary>
        /// Serializable pair of KTypeID and PTypeID strings.
        /// </summary>
        [Serializable]
        public class PTypeStockList
        {
            public string KTypeID { get; set; }
            public string PTypeID { get; set; }
        }

        /// <summary>
        /// Goods are LEFT JOINed to stock, so a goods with no stock row in the given warehouse
        /// still returns one row, with CostPrice 0 and a null KTypeID. A goods id absent from
        /// BD_Goods returns no row.
        /// </summary>
        public HttpResponseMessage GetPTypeStockCostPrice(object jsonData)
        {
            var parseData = JsonConvert.DeserializeObject<GetGetPTypeStockCostPriceObject>(jsonData.ToString().Trim());
            Dictionary<string, Object> returnContent = new Dictionary<string, Object>();
            string selSql = string.Empty;
            DynamicParameters sqlParams = new DynamicParameters();
            // arcount marks the last index so that no UNION ALL trails the final SELECT; a null
            // PTypeList throws here.
            int arcount = parseData.PTypeList.Count;

            for (int i = 0; i < parseData.PTypeList.Count; i++)
            {
                // The loop index suffixes each parameter name, so two pairs bind
                // @KTypeID0/@PTypeID0 and @KTypeID1/@PTypeID1 without clashing in the combined
                // query.
                selSql += string.Format(@"SELECT a.WhsID as KTypeID,p.GoodsID as PTypeID,CAST(ISNULL( a.Price,0)AS FLOAT)   AS CostPrice 
                                       FROM  dbo.BD_Goods p LEFT JOIN PD_GoodsStock a ON a.GoodsID = p.GoodsID and  a.WhsID=@KTypeID" + i + @"
                                       where  p.GoodsID=@PTypeID" + i + "", "");
                sqlParams.Add("KTypeID" + i, parseData.PTypeList[i].KTypeID);
                sqlParams.Add("PTypeID" + i, parseData.PTypeList[i].PTypeID);
                // With three pairs, UNION ALL follows i=0 and i=1 but not i=2; a single pair never
                // gets one.
                if (parseData.PTypeList.Count > 1 && arcount != i + 1)
                {
                    selSql += " UNION ALL ";
                }
            }
            DataTable selDataTable = SQLDBManger.getDbDapperHelper(parseData.DbName).QueryToDataTable(selSql, sqlParams, null, 60, null);
            // The table is wrapped in a dictionary, so the client reads the rows from the
            // "PTypeList" key, not as the bare payload the history report returns.
            returnContent.Add("PTypeList", selDataTable);
            return PublicParmBackClass.PhoneBackResult("1", "", returnContent);//1代表返回成功的，其他的代表失败
        }

        #endregion



















    }


}
