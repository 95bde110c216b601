/*
 * Serves three phone report queries over serial-number and batch stock. Each method deserializes
 * the JSON request into its own model and turns non-empty fields into parameterized AND filters.
 * It then wraps a ROW_NUMBER query to cut out one page and returns the rows through
 * PhoneBackResult with status "1". Page bounds come from the request's CountNub page number and
 * the inherited PageSize, using the same start/end formula in all three methods. The database is
 * chosen per request by DbName, and GetSerialStockReport also runs a COUNT over the same base
 * query to return a total beside the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Text;
using D9App.DBManager;
using Newtonsoft.Json;
using System.Net.Http;
using System.Data.SqlClient;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    /// <summary>
    /// 报表报单类
    /// </summary>
    public partial class D9PhoneReportClass : PhoneBaseClass
    {
        /// <summary>
        /// 序列号库存
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage GetSerialStock(dynamic jsonData) {

            //反序列化model
            var ReqModel = (JsonConvert.DeserializeObject<GetSerialStockRootObject>(Convert.ToString(jsonData).Trim()));

            // Every field is trimmed before binding, so all six must be present in the request.
            // Parameters are bound even when the matching filter below is left out, and the SQL
            // simply does not reference them.
            SqlParameter[] parameters = new SqlParameter[]
             {
                new SqlParameter("@KTypeID", ReqModel.KTypeID.Trim()),
                new SqlParameter("@PTypeID", ReqModel.PTypeID.Trim()),
                new SqlParameter("@GoodsNumber", ReqModel.GoodsNumber.Trim()),
                new SqlParameter("@ProduceDate", ReqModel.ProduceDate.Trim()),
                new SqlParameter("@ValidDate", ReqModel.ValidDate.Trim()),
                new SqlParameter("@CargoID", ReqModel.CargoID.Trim())
             };

            StringBuilder strSql = new StringBuilder();
            StringBuilder strWhere = new StringBuilder();

            // Each non-empty field appends one fixed AND clause, so an empty request lists every
            // serial with Flag=1. The values stay in parameters and only constant text is spliced
            // into the SQL.
            if (ReqModel.KTypeID.Length > 0) {
                strWhere.Append(" AND s.WhsID=@KTypeID ");
            }

            if (ReqModel.PTypeID.Length > 0) {
                strWhere.Append(" AND s.GoodsID=@PTypeID ");
            }

            if(!string.IsNullOrEmpty(ReqModel.GoodsNumber)) {
                strWhere.Append(" AND s.BatchNumber=@GoodsNumber ");
            }
            if (!string.IsNullOrEmpty(ReqModel.ProduceDate))
            {
                strWhere.Append(" AND s.ProductDate=@ProduceDate ");
            }
            if (!string.IsNullOrEmpty(ReqModel.ValidDate))
            {
                strWhere.Append(" AND s.EndDate=@ValidDate ");
            }
            if (!string.IsNullOrEmpty(ReqModel.CargoID))
            {
                strWhere.Append(" AND  s.WhsPtID=@CargoID ");
            }

            // Page number "0" means no page: the whole filtered list is returned with its Row
            // numbers.
            if (ReqModel.CountNub == "0")
            {
                strSql.AppendFormat(
                    @"SELECT * FROM (
SELECT ROW_NUMBER() OVER (ORDER BY s.Serial) AS Row,s.Serial,CONVERT(nvarchar(16), s.InTime, 120) AS InKtypeTime
FROM  dbo.PD_GoodsSerial s
WHERE s.Flag=1 {0}
)  SOURCE ",
                    strWhere.ToString());
            }
            else
            {
                // Worked range with PageSize 10: page 1 gives Row 0 to 10, which is rows 1 to 10
                // because ROW_NUMBER starts at 1. Page 3 gives (3-1)*10+1=21 to 30. Rows are
                // ordered by Serial, so the same data always splits into the same pages.
                strSql.AppendFormat(
                    @"SELECT * FROM (
SELECT ROW_NUMBER() OVER (ORDER BY s.Serial) AS Row,s.Serial,CONVERT(nvarchar(16), s.InTime, 120) AS InKtypeTime
FROM  dbo.PD_GoodsSerial s
WHERE s.Flag=1 {0}
)  SOURCE WHERE Row BETWEEN {1} AND {2}",
                    strWhere.ToString(),
                    //根据页码框值计算出开始的行
                    (int.Parse(ReqModel.CountNub) == 1) ? (((int.Parse(ReqModel.CountNub)) - 1) * PageSize) : ((int.Parse(ReqModel.CountNub) - 1) * PageSize) + 1,

                    //根据页码框值计算出最后一行行号
                    (PageSize * int.Parse(ReqModel.CountNub))
                    );
            }

                   

            Dictionary<string, object> ParmIn = new Dictionary<string, object>();
            ParmIn["isNeedPaging"] = false;//关闭sql分页，由inde3x从新构建分页，原因见sql分页备注
            // The table is passed straight to PhoneBackResult with status "1" and an empty
            // message. A parse or query error is not caught in this method.
            return PhoneBackResult("1", "", SQLDBManger.getDbHelper(ReqModel.DbName).QueryTable(strSql.ToString(), ParmIn, parameters));

        }

        /// <summary>
        /// 查询库存商品批号序列号列表
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage GetGoodsNumber(dynamic jsonData)
        {
            //反序列化model
            var ReqModel = (JsonConvert.DeserializeObject<GetGoodsNumberRootObject>(Convert.ToString(jsonData).Trim()));


            // KTypeID, PTypeID and CargoID are each trimmed before binding, so all three must be
            // present in the request.
            SqlParameter[] parameters = new SqlParameter[]
             {
                new SqlParameter("@KTypeID", ReqModel.KTypeID.Trim()),
                new SqlParameter("@PTypeID", ReqModel.PTypeID.Trim()),
                new SqlParameter("@CargoID", ReqModel.CargoID.Trim())
             };

            StringBuilder strSql = new StringBuilder();
            StringBuilder strWhere = new StringBuilder();
            StringBuilder strOrder = new StringBuilder();

            //关联其他表查询时,有相同列名，需要指定查询列
            string strWhereTW = "where 1=1";

            // These filters go inside the numbered subquery, so they decide which rows receive Row
            // numbers.
            if (ReqModel.KTypeID.Length > 0) {
                strWhere.Append(" AND g.WhsID=@KTypeID ");
            }

            if (ReqModel.PTypeID.Length > 0) {
                strWhere.Append(" AND g.GoodsID=@PTypeID ");
            }

            //添加分页条件
            strWhereTW = strWhereTW + string.Format(" and  Row BETWEEN {0} AND {1} ",
                //根据页码框值计算出开始的行
                (int.Parse(ReqModel.CountNub) == 1) ? (((int.Parse(ReqModel.CountNub)) - 1) * PageSize) : ((int.Parse(ReqModel.CountNub) - 1) * PageSize) + 1,

                //根据页码框值计算出最后一行行号
                (PageSize * int.Parse(ReqModel.CountNub)));

            //反查页码，直接取大数据
            if (ReqModel.CountNub == "0")
            {
                // Page "0" throws away the range built above and keeps only the 1=1 base, so every
                // row is returned. CountNub is parsed as an int before this check, so it must be
                // numeric in every case.
                strWhereTW = string.Empty;
                strWhereTW = "where 1=1";
            }



            if (ReqModel.CargoID.Length > 0)
            {
                // The location filter is applied in the outer query, after Row numbers were
                // assigned. A page's range therefore counts rows of every location and may return
                // fewer than PageSize rows.
                strWhereTW += " AND  p1.WhsPtID=@CargoID ";
            }

            // The inner query joins stock header, goods, warehouse and stock detail, one row per
            // detail line, numbered by EndDate, then ProductDate, then BatchNumber ascending.
            // CostPrice takes the header price when CostMethod is 1, the detail cost when it is 2,
            // and is NULL otherwise. The outer LEFT JOIN matches a location on both WhsPtID and
            // warehouse, so a line without one still appears with NULL CargoID and CargoName.
            // strOrder is empty and adds nothing.
            strSql.AppendFormat(
                   @"SELECT source.*,p1.WhsPtID AS CargoID	,p1.WhsPtName AS  CargoName  FROM (
SELECT ROW_NUMBER() OVER (ORDER BY pd.EndDate ASC,pd.ProductDate ASC,pd.BatchNumber ASC) AS Row,g.WhsID AS KTypeID,s.WhsNO AS KTypeCode,s.WhsName AS KTypeName,pd.GoodsID AS PTypeID,p.GoodsNo AS PTypeCode,p.GoodsName AS PTypeName,
pd.BatchNumber AS GoodsNumber,pd.ProductDate AS ProduceDate,pd.EndDate AS ValidDate,CAST(pd.Qty AS NVARCHAR(50)) AS Qty,
CASE WHEN p.CostMethod=1 THEN CAST(g.Price AS NVARCHAR(50)) WHEN p.CostMethod=2 THEN CAST(pd.CostPrice AS NVARCHAR(50)) END AS CostPrice,pd.WhsPtID,p.DeputyUnit as SideUnit,pd.DeputyUnitQty AS SideUnitQty
FROM dbo.PD_GoodsStock g,dbo.BD_Goods p,dbo.BD_Whs s,dbo.PD_GoodsStock_Detail pd 
WHERE g.GoodsID=pd.GoodsID AND g.GoodsID=p.GoodsID AND g.StockID=pd.StockID AND g.WhsID=s.WhsID
{0}
)  source LEFT join BD_Whs_Position p1  ON p1.WhsPtID= source.WhsPtID and p1.WhsID = source.KTypeID 
 {1} {2} ",
                                            strWhere.ToString(),
                                            strWhereTW, strOrder
                                            );

            Dictionary<string, object> ParmIn = new Dictionary<string, object>();
            ParmIn["isNeedPaging"] = false;//关闭sql分页，由index重新构建分页，原因见sql分页备注
            return PhoneBackResult("1", "", SQLDBManger.getDbHelper(ReqModel.DbName).QueryTable(strSql.ToString(), ParmIn, parameters));

        }

        /// <summary>
        /// 查询序列号库存置列表
        /// </summary>
        /// <param name="jsonData"></param>
        /// <returns></returns>
        public HttpResponseMessage GetSerialStockReport(dynamic jsonData)
        {

            //反序列化model
            var ReqModel = (JsonConvert.DeserializeObject<GetSerialStockReportRootObject>(Convert.ToString(jsonData).Trim()));

            // This anonymous object feeds the Dapper count query, and the SqlParameter array below
            // feeds the page query. Both carry the same four trimmed values, so a new filter must
            // be added to both.
            object _Parameters = new
            {
                KTypeID = ReqModel.KTypeID.Trim(),
                PTypeID = ReqModel.PTypeID.Trim(),
                GoodsNumber= ReqModel.GoodsNumber.Trim(),
                Serial = ReqModel.Serial.Trim(),
            };


            SqlParameter[] parameters = new SqlParameter[]
             {
                new SqlParameter("@KTypeID", ReqModel.KTypeID.Trim()),
                new SqlParameter("@PTypeID", ReqModel.PTypeID.Trim()),
                new SqlParameter("@GoodsNumber", ReqModel.GoodsNumber.Trim()),
                new SqlParameter("@Serial", ReqModel.Serial.Trim())

             };

            StringBuilder strWhere = new StringBuilder();


            // The count and the page share these filters through sqlBasic, so SumQty counts
            // exactly the set that BodyList pages through.
            if (ReqModel.KTypeID.Length > 0)
            {
                strWhere.Append(" AND s.WhsID=@KTypeID ");//仓库ID    
            }
            if (ReqModel.PTypeID.Length > 0)
            {
                strWhere.Append(" AND s.GoodsID=@PTypeID ");//商品ID  
            }
            if (!string.IsNullOrEmpty(ReqModel.GoodsNumber))
            {
                strWhere.Append(" AND s.BatchNumber=@GoodsNumber "); //批号
            }

            if (!string.IsNullOrEmpty(ReqModel.Serial))
            {
                strWhere.Append(" AND s.Serial=@Serial "); //序列号
            }

            StringBuilder strSql = new StringBuilder();

            // Serials join goods and warehouse through inner joins, so a serial lacking either row
            // is left out. The supplier is joined with a LEFT JOIN, and ISNULL turns a missing
            // code or name into an empty string. The text from GetUserLimit, built from the login
            // ID with s.WhsID as its column argument, is appended after the filters as raw SQL.
            var sqlBasic = string.Format(
                                @"SELECT ROW_NUMBER() OVER (ORDER BY s.Serial) AS Row,s.Serial,s.WhsID AS KTypeID,g.WhsName AS KTypeName,s.GoodsID AS PTypeID,p.GoodsNo AS PTypeCode,p.GoodsName AS PTypeName,p.Spec AS Standard,p.Model AS Type,
                        p.Place AS Area,
                        s.InBTypeID,ISNULL(b.BTypeCode,'') AS InBTypeCode,ISNULL(b.BTypeName,'') AS InBTypeName,
                        CONVERT(nvarchar(16), s.InTime, 120) AS InKTypeTime,CAST(p.DateType AS NVARCHAR(1)) AS DateType,
                        s.BatchNumber AS GoodsNumber,s.ProductDate AS ProduceDate,s.EndDate AS ValidDate
                        FROM  dbo.PD_GoodsSerial s
                        LEFT JOIN dbo.BD_Btype b ON b.BTypeID=s.InBTypeID
                        INNER JOIN dbo.BD_Whs g ON s.WhsID=g.WhsID,dbo.BD_Goods p 
                        WHERE s.GoodsID=p.GoodsID AND s.Flag=1 {0}  
                        " + D9PhoneSystemClass.GetUserLimit(ReqModel.LoginID, "K", "0", "s.WhsID", ReqModel.DbName, "") + @"
                        ", strWhere.ToString());

           

            // There is no page-0 case here. With PageSize 10, CountNub 0 gives the range -9 to 0
            // and returns no rows, while SumQty still counts everything.
            strSql.AppendFormat(
                @"SELECT * FROM (
                        {0}
                        )  SOURCE WHERE Row BETWEEN {1} AND {2}",
                sqlBasic.ToString(),
                //根据页码框值计算出开始的行
                (int.Parse(ReqModel.CountNub) == 1) ? (((int.Parse(ReqModel.CountNub)) - 1) * PageSize) : ((int.Parse(ReqModel.CountNub) - 1) * PageSize) + 1,

                //根据页码框值计算出最后一行行号
                (PageSize * int.Parse(ReqModel.CountNub))
                );

            //由备注的理由，这里关闭sql分页，由index从新构建分页
            Dictionary<string, object> ParmIn = new Dictionary<string, object>();
            ParmIn["isNeedPaging"] = false;//关闭sql分页，由index3从新构建分页，原因见sql分页备注


            //列表总数合计
            string strSql2 = string.Format(
                                    @"SELECT COUNT(*) AS SumQty FROM (
                                    {0}
                                    )  SOURCE ", sqlBasic.ToString());

            // COUNT(*) yields exactly one row, so Rows[0] exists even when nothing matches, with
            // SumQty 0.
            var dtSum =  SQLDBManger.getDbDapperHelper(ReqModel.DbName).QueryToDataTable(strSql2, _Parameters, null, 60);
            Dictionary<string, object> lists = new Dictionary<string, object>();
            // SumQty is sent as a string and BodyList as the page table, both inside one
            // dictionary returned with status "1".
            lists.Add("SumQty", dtSum.Rows[0]["SumQty"].ToString().Trim());
            lists.Add("BodyList", SQLDBManger.getDbHelper(ReqModel.DbName).QueryTable(strSql.ToString(), ParmIn, parameters));

            return PhoneBackResult("1", "", lists);

        }



    }
}
