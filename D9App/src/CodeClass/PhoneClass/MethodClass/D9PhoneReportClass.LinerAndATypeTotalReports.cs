/*
 * Builds two paged phone reports by assembling SQL text and running it through database helpers
 * chosen by the request's DbName. GetBTypeAPTotalLinerReport lists active business units with
 * receivable and payable totals from BD_ARAP, filtered either by a unit-category path or by a
 * single unit ID. GetATypeTotalReport lists the child accounts of a finance path with fund
 * balances rolled up per child, plus one overall sum. Both deserialize the JSON request, turn
 * CountNub and the inherited PageSize into a row offset, and wrap the result with
 * PublicParmBackClass.PhoneBackResult.
 */
using D9App.DBManager;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    public partial class D9PhoneReportClass: PhoneBaseClass
    {
        public HttpResponseMessage GetBTypeAPTotalLinerReport(Object jsonData)
        {
            //得到往来单位应收应付余额报表
            var requestOrder = JsonConvert.DeserializeObject<GetBTypeAPTotalLinearReportRootObject>(jsonData.ToString().Trim());
            // The same trimmed ID travels two ways: swhere feeds the Dapper helper's lookup
            // queries, while sqlParam feeds the paged QueryTable call.
            var swhere = new { BTypeID_ = requestOrder.BTypeID_.Trim() };
            SqlParameter[] sqlParam = {
                new SqlParameter("@BTypeID_",requestOrder.BTypeID_.Trim()),
            };
            var sqlString = new StringBuilder();
            sqlString.AppendFormat(@"Select b.BTypeID as BTypeID_,'' ParID,'0' Sonnum, B.FullName as BTypeName,    
                                  ISNULL(Cast(Cast(BB.ARTotal as decimal(18,2)) as varchar(20)),'') as ARTotal ,    
                                  ISNULL(Cast(Cast(BB.APTotal as decimal(18,2)) as varchar(20)),'')  as APTotal ,   
                                  ISNULL(Cast(Cast(BB.YRTotal as decimal(18,2)) as varchar(20)),'') as YRTotal ,   
                                  ISNULL(Cast(Cast(BB.YPTotal as decimal(18,2)) as varchar(20)),'') as YPTotal ,  
                                  SUM(bb.ARTotal-bb.APTotal) AS ARAPTotal,SUM(bb.YRTotal-bb.YPTotal) AS YRYPTotal 
                                  From 
                                  (SELECT b.BTypeID,b.BTypeName AS FullName,b.Stt,BTypeCode  FROM BD_Btype b WHERE 
                                  1=1");
            // An empty BTypeID_ adds no filter, so every unit with stt '1' is listed.
            if (requestOrder.BTypeID_.Length>0)
            {
                // If the ID matches a Path in BD_Btype_type, it is treated as a category and all
                // units of that category are included; otherwise it is compared with BTypeID
                // directly.
                if(SQLDBManger.getDbDapperHelper(requestOrder.DbName).QueryToDataTable(string.Format(@"SELECT 1 FROM BD_Btype_type WHERE Path=@BTypeID_"), swhere).Rows.Count>0)
                {
                    sqlString.AppendFormat(@"and b.BTypeID IN  (SELECT BW.BTypeID FROM dbo.BD_Btype BW,dbo.BD_Btype_Type BWT WHERE BW.BtypeTypeID=BWT.BtypeTypeID AND BWT.Path=@BTypeID_)");
                }
                else
                {
                    sqlString.AppendFormat(@"and b.BTypeID =@BTypeID_");
                }
            }
            sqlString.AppendFormat(@") b
                                   Left Join (
                                  Select BTypeID as TypeID,Sum(QmAR) as ARTotal,
                                  Sum(QmAP) as APTotal,SUM(QmBR) AS YRTotal  ,SUM(QmBP) AS YPTotal    From BD_ARAP apar WHERE 1=1");
            // The same category-or-unit test is repeated for the BD_ARAP subquery, so the summed
            // balances cover only the units that the outer list keeps.
            if (requestOrder.BTypeID_.Length>0)
            {
                if (SQLDBManger.getDbDapperHelper(requestOrder.DbName).QueryToDataTable(string.Format(@"SELECT 1 FROM BD_Btype_type WHERE Path=@BTypeID_"), swhere).Rows.Count>0)
                {
                    sqlString.AppendFormat(@"and apar.BTypeID IN  (SELECT BW.BTypeID FROM dbo.BD_Btype BW,dbo.BD_Btype_Type BWT WHERE BW.BtypeTypeID=BWT.BtypeTypeID AND BWT.Path=@BTypeID_)");
                }
                else
                {
                    sqlString.AppendFormat(@"and apar.BTypeID =@BTypeID_");
                }
            }
            // The left join keeps units that have no BD_ARAP rows; their four total columns then
            // come back as '' through ISNULL.
            sqlString.AppendFormat(@" GROUP BY BTypeID  ) BB On BB.TypeID=B.BTypeID  Where B.stt='1' GROUP BY  b.BTypeID,B.FullName,BB.ARTotal,BB.APTotal,BB.YRTotal,BB.YPTotal,b.BTypeCode order by b.BTypeCode ");
            Dictionary<string, object> criteria = new Dictionary<string, object>();
            criteria["isNeedPaging"] = true;
            // CountNub is a 1-based page number, for example "3" with a PageSize of 20 gives
            // startIndex 40. A value that is not numeric makes Int32.Parse throw.
            criteria["startIndex"] = (Int32.Parse(requestOrder.CountNub) - 1) * PageSize;
            criteria["pageLength"] = PageSize;
            return PublicParmBackClass.PhoneBackResult("1", "", SQLDBManger.getDbHelper(requestOrder.DbName).QueryTable(sqlString.ToString(), criteria, sqlParam));
        }
        public HttpResponseMessage GetATypeTotalReport(Object jsonData)
        {
            var requestOrder = JsonConvert.DeserializeObject<GetATypeTotalReportRootObject>(jsonData.ToString().Trim());
            var sql = new StringBuilder();
            // An empty account ID falls back to the path "00001", so the report then starts from
            // that root.
            if (requestOrder.ATypeID_.Trim().Length==0)
            {
                requestOrder.ATypeID_ = "00001";
            }
            SqlParameter[] sqlParam = {
                new SqlParameter("@ATypeID_",requestOrder.ATypeID_.Trim()),
           };
            var swhereATypeID = new { ATypeID_ = requestOrder.ATypeID_.Trim() };
            // Subquery aa takes the direct children of the row whose PATH equals ATypeID_, limited
            // to paths under 0000100001 to 0000100003 and to the rows GetUserLimit allows.
            // Subquery jj cuts each fund's path to len(ATypeID_)+5 characters, rolling balances up
            // to the child one level down. For example, with "00001" each balance is grouped under
            // its first 10 characters, such as "0000100001", which then matches aa.path.
            sql.AppendFormat(@"SELECT  aa.path ATypeID_ ,ISNULL(jj.Total,'') as Total, aa.ParID As ParID_,aa.Sonnum as    Sonnum,aa.FinanceName as ATypeName from 
                                    (
                                    select * from  BD_Finance aa   where ParID=(SELECT FinanceID FROM dbo.BD_Finance bill WHERE  PATH = @ATypeID_  
                                    " + D9PhoneSystemClass.GetUserLimit(requestOrder.LoginID, "A", "0", "bill.FinanceID", requestOrder.DbName, "") + @")
                                    AND (aa.PATH LIKE '0000100001%' OR aa.PATH LIKE '0000100002%' OR aa.path LIKE '0000100003%')
                                    " + D9PhoneSystemClass.GetUserLimit(requestOrder.LoginID, "A", "0", "aa.FinanceID", requestOrder.DbName, "") + @"
                                    ) aa
     left join (    
                                    select SubString(a.Path,1,len(@ATypeID_)+5) ATypeID_,
     CASE WHEN   Cast(sum(ISNULL(AT.QmBalances,0)) as int)=sum(ISNULL(AT.QmBalances,0))     
    THEN Cast(Cast(sum(ISNULL(AT.QmBalances,0)) as decimal(18,2)) as    varchar(20)) ELSE Cast(Cast(sum(ISNULL(AT.QmBalances,0)) as decimal(18,2)) as varchar(20)) END as Total    
                                    from BD_Funds at,  
BD_Finance A 
    where  a.FinanceID=at.FinanceID 
                                    AND (a.Path LIKE '0000100001%' OR a.path LIKE '0000100002%' OR a.path LIKE '0000100003%' ) 
                                   " + D9PhoneSystemClass.GetUserLimit(requestOrder.LoginID, "A", "0", "A.FinanceID", requestOrder.DbName, "") + @"
                                    GROUP by SubString(a.Path,1,len(@ATypeID_)+5)  )jj 
     
                                    on aa.path=jj.ATypeID_ order by aa.FinanceNO
                                    ");
            Dictionary<string, object> criteria = new Dictionary<string, object>();
            criteria["isNeedPaging"] = true;
            criteria["startIndex"] = (Int32.Parse(requestOrder.CountNub) - 1) * PageSize;
            criteria["pageLength"] = PageSize;
            // The overall sum covers funds whose FinanceID equals ATypeID_ or whose path starts
            // with it, under the same path ranges and user limits, and it ignores paging.
            var sqmTotalString = string.Format(@"select SUM(AT.QmBalances)  as Total
                                        from BD_Funds at,BD_Finance A where a.FinanceID = at.FinanceID AND(a.Path LIKE '0000100001%' OR a.path LIKE '0000100002%' OR a.path LIKE '0000100003%')
                                        and(CAST(a.FinanceID AS VARCHAR(50)) = @ATypeID_ OR a.[Path] LIKE @ATypeID_ + '%')
                                        " + D9PhoneSystemClass.GetUserLimit(requestOrder.LoginID, "A", "0", "A.FinanceID", requestOrder.DbName, ""));
            
            var totalDt=SQLDBManger.getDbDapperHelper(requestOrder.DbName).QueryToDataTable(sqmTotalString, swhereATypeID);
            var ss = new Dictionary<string, object>();
            // A SUM without GROUP BY yields exactly one row, so Rows[0] exists. When no funds
            // match, Total is NULL and ToString gives an empty string.
            ss.Add("SumTotal", totalDt.Rows[0]["Total"].ToString().Trim());
            // The response body pairs the overall SumTotal with the current page of child rows
            // under BodyList.
            ss.Add("BodyList", SQLDBManger.getDbHelper(requestOrder.DbName).QueryTable(sql.ToString(), criteria, sqlParam));
            return PublicParmBackClass.PhoneBackResult("1", "", ss);
        }
      
    }
}
