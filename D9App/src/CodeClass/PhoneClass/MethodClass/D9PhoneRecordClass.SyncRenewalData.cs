/*
 * Builds incremental master-data packages for a phone client from the SQL Server database named in
 * the request. SyncRenewalData reads the request's team list. For each team it first rebuilds the
 * unit and price-type staging tables and runs PR_MdD9_UpdateUnitsPrice. It then calls the query
 * methods that match the team's name and passes them the client's stored tags. Each resulting
 * table goes through AddCell, and the per-team dictionaries, each stamped with the server time,
 * are returned in one list through PhoneBackResult.
 */
using Dapper;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    public partial class D9PhoneRecordClass : PhoneBaseClass
    {


        /// <summary>
        /// Expects jsonData's text form to be JSON for SyncRenewalDataModel. The database is chosen
        /// by its DbName, and each SyncTeamList entry produces one element of the returned list.
        /// </summary>
        public HttpResponseMessage SyncRenewalData(dynamic jsonData)
        {

            // The JSON text is trimmed before deserializing. If SyncTeamList comes back null, the
            // foreach below throws a NullReferenceException instead of returning an empty list.
            SyncRenewalDataModel SyncRenewal = Newtonsoft.Json.JsonConvert.DeserializeObject<SyncRenewalDataModel>(jsonData.ToString().Trim());

            string Resultjson = string.Empty;
            List<object> LtDictionary = new List<object>();
            // DicRenewal and dt are reassigned on every iteration and every query. The DataTable
            // created here is only a starting value that the first query replaces.
            Dictionary<string, object> DicRenewal = null;
            Dictionary<string, DataTable> _DicRenewalData = null;
            DataTable dt = new DataTable();

            foreach (SyncTeamList item in SyncRenewal.SyncTeamList)
            {
                // A fresh dictionary per team keeps one team's tables out of the next team's
                // TableData. Each case adds distinct keys, so Dictionary.Add never sees a
                // duplicate within one team.
                _DicRenewalData = new Dictionary<string, DataTable>();

                //构建即时数据
                DBManager.SQLDBManger.getDbDapperHelper(SyncRenewal.DbName).ExecuteNonQuery($@" 
                    DELETE FROM MdD9_Units WHERE NOT EXISTS(SELECT 1 FROM BD_Goods_UnitCommon PU WHERE LTrim(RTrim(PU.UnitName)) = LTRIM(RTRIM(MdD9_Units.FullName)));
                    INSERT INTO MdD9_Units(UnitID_,UserCode,FullName,xiwamaxtime)
                    SELECT NEWID(),UnitCode,ltrim(rtrim(UnitName)) AS UnitNameUnitName,CONVERT(VARCHAR(20),GETDATE(),120) 
                    FROM BD_Goods_UnitCommon
                    WHERE 1=1 AND NOT EXISTS(SELECT 1 FROM MdD9_Units WHERE FullName=ltrim(rtrim(UnitName)))

                    ");

                // The preceding statement syncs MdD9_Units to BD_Goods_UnitCommon by trimmed name.
                // It deletes units whose name is gone and inserts missing names with a new GUID
                // and the current time in style 120. This batch then empties MdD9_PriceType and
                // refills it from BD_PriceName rows with IsDisplay > 0 and PriceID <= 15, plus a
                // fixed StockPrice row with SortNum 99. It finally grants login '1' every price
                // type. Both rebuilds sit inside the loop, so a request naming three teams runs
                // them three times.
                DBManager.SQLDBManger.getDbDapperHelper(SyncRenewal.DbName).ExecuteNonQuery($@"TRUNCATE TABLE MdD9_PriceType;
                    INSERT INTO dbo.MdD9_PriceType(SortNum,PriceTypeID,PriceType,PriceName,Type,SaleOrBuy,FullName,Comment)
                    SELECT DPN.PriceID AS SortNum,DPN.ColName AS PriceID,DPN.ColName AS PriceID,DPN.ColName AS PriceName,
                    '' AS Type,'Sale' AS SaleOrBuy,DisplayName AS FullName,'' AS Comment
                    FROM BD_PriceName DPN
                    WHERE IsDisplay>0 AND PriceID<=15 
                    UNION ALL 
					SELECT 99, 'StockPrice', 'StockPrice', 'StockPrice', '', 'Sale', '库存均价', ''
                    DELETE FROM MdD9_UserPriceLimit WHERE loginid='1';
                    INSERT INTO MdD9_UserPriceLimit(LoginId,PriceType,FullName )
                    select '1', PriceType,FullName from MdD9_PriceType  order by PriceType;");

                // SysType and IxveRixMaxNum are passed to the procedure as the strings "1" and "0"
                // through Dapper parameters. It runs after both staging rebuilds of the same
                // iteration and before any team query reads the tables.
                DynamicParameters paraProc = new DynamicParameters();
                paraProc.Add("@SysType", "1");
                paraProc.Add("@IxveRixMaxNum", "0");
                string sqlProc = $@"exec PR_MdD9_UpdateUnitsPrice @SysType,@IxveRixMaxNum;";
                DBManager.SQLDBManger.getDbDapperHelper(SyncRenewal.DbName).ExecuteNonQuery(sqlProc, paraProc);
                //构建即时数据
                switch (item.TableTeam.ToLower())
                {
                    // The team name is lowercased before matching, so "PTypeTeam" and "ptypeteam"
                    // both land here. A name that matches no case still adds an entry to the
                    // result, with an empty TableData.
                    case "ptypeteam":
                        dt = GetUnitsCYList(SyncRenewal.DbName, item.TableMaxTag["Units_MaxTime"].ToString());
                        _DicRenewalData.Add("Units", AddCell("Units", dt));

                        dt = GetPriceTypeCYList(SyncRenewal.DbName, item.TableMaxTag["PriceType_MaxTime"].ToString());
                        _DicRenewalData.Add("PriceType", AddCell("PriceType", dt));

                        // Goods, their units and their barcodes all take the same PType_MaxNumber
                        // tag. The three tables therefore cover the same set of changed goods.
                        dt = GetPTypeCYList(SyncRenewal.DbName, item.TableMaxTag["PType_MaxNumber"].ToString());
                        _DicRenewalData.Add("PType", AddCell("PType", dt));

                        dt = GetPTypeUnitCYList(SyncRenewal.DbName, item.TableMaxTag["PType_MaxNumber"].ToString());
                        _DicRenewalData.Add("PTypeUnit", AddCell("PTypeUnit", dt));

                        dt = GetPTypeBarCodeCYList(SyncRenewal.DbName, item.TableMaxTag["PType_MaxNumber"].ToString());
                        _DicRenewalData.Add("PTypeBarCode", AddCell("PTypeBarCode", dt));
                        break;
                    case "btypeteam":
                        dt = GetBTypeCYList(SyncRenewal.DbName, item.TableMaxTag["BType_MaxNumber"].ToString());
                        _DicRenewalData.Add("BType", AddCell("BType", dt));

                        // The rights and latitude lists are fetched with null instead of a tag
                        // from TableMaxTag.
                        dt = GetMdD9_BTypeRightCYList(SyncRenewal.DbName, null);
                        _DicRenewalData.Add("MdD9_BTypeRight", AddCell("MdD9_BTypeRight", dt));

                        dt = GetMdD9_LatitudeCYList(SyncRenewal.DbName, null);
                        _DicRenewalData.Add("MdD9_Latitude", AddCell("MdD9_Latitude", dt));
                        break;
                    case "stockteam":
                        dt = GetStockCYList(SyncRenewal.DbName, item.TableMaxTag["Stock_MaxNumber"].ToString());
                        _DicRenewalData.Add("Stock", AddCell("Stock", dt));

                        dt = GetMdD9_KTypeRightCYList(SyncRenewal.DbName, null);
                        _DicRenewalData.Add("MdD9_KTypeRight", AddCell("MdD9_KTypeRight", dt));
                        break;
                    case "deptemployeeteam":
                        dt = GetDepartmentCYList(SyncRenewal.DbName, item.TableMaxTag["Department_MaxNumber"].ToString());
                        _DicRenewalData.Add("Department", AddCell("Department", dt));

                        dt = GetEmployeeCYList(SyncRenewal.DbName, item.TableMaxTag["Employee_MaxNumber"].ToString());
                        _DicRenewalData.Add("Employee", AddCell("Employee", dt));
                        break;
                    case "atypeteam":
                        dt = GetATypeCYList(SyncRenewal.DbName, item.TableMaxTag["AType_MaxNumber"].ToString());
                        _DicRenewalData.Add("AType", AddCell("AType", dt));

                        // GetATypeCYList, GetFeiYongCYList and GetIncomeCYList never read their
                        // strWhere argument. The finance tables are therefore sent in full on
                        // every sync, whatever tag the client holds.
                        dt = GetFeiYongCYList(SyncRenewal.DbName, item.TableMaxTag["FeiYong_MaxNumber"].ToString());
                        _DicRenewalData.Add("FeiYong", AddCell("FeiYong", dt));

                        dt = GetIncomeCYList(SyncRenewal.DbName, item.TableMaxTag["Income_MaxNumber"].ToString());
                        _DicRenewalData.Add("Income", AddCell("Income", dt));

                        dt = GetMdD9_ATypeRightCYList(SyncRenewal.DbName, null);
                        _DicRenewalData.Add("MdD9_ATypeRight", AddCell("MdD9_ATypeRight", dt));
                        break;
                    case "userteam":
                        // All four user-related tables are filtered by the same User_MaxTime tag.
                        dt = GetMdD9_UserCYList(SyncRenewal.DbName, item.TableMaxTag["User_MaxTime"].ToString());
                        _DicRenewalData.Add("MdD9_User", AddCell("MdD9_User", dt));

                        dt = GetMdD9_UserLimitCYList(SyncRenewal.DbName, item.TableMaxTag["User_MaxTime"].ToString());
                        _DicRenewalData.Add("MdD9_UserLimit", AddCell("MdD9_UserLimit", dt));

                        dt = GetMdD9_UserPriceLimitCYList(SyncRenewal.DbName, item.TableMaxTag["User_MaxTime"].ToString());
                        _DicRenewalData.Add("MdD9_UserPriceLimit", AddCell("MdD9_UserPriceLimit", dt));

                        dt = GetMdD9_UserRightCYList(SyncRenewal.DbName, item.TableMaxTag["User_MaxTime"].ToString());
                        _DicRenewalData.Add("MdD9_UserRight", AddCell("MdD9_UserRight", dt));
                        break;
                    case "userconfigteam":
                        dt = GetMdD9_SysdataCYList(SyncRenewal.DbName, item.TableMaxTag["SysData_MaxTime"].ToString());
                        _DicRenewalData.Add("MdD9_Sysdata", AddCell("MdD9_Sysdata", dt));
                        break;
                }

                // ServerTime uses the same yyyy-MM-dd HH:mm:ss form as style 120, which the
                // queries use for IxveRixMaxNumber. A value the phone sends back can therefore be
                // compared with UpdateDate.
                DicRenewal = new Dictionary<string, object>()
                {
                    { "TableTeam",item.TableTeam},
                    {"ServerTime",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                    {"TableData",_DicRenewalData }
                };

                // Entries are added in the order the teams appear in the request.
                LtDictionary.Add(DicRenewal);
            }
            // Status "1" with an empty message. The list holds one dictionary per requested team.
            return PublicParmBackClass.PhoneBackResult("1", "", LtDictionary);
        }
        
        /// <summary>
        /// Only the MdD9_Sysdata table is changed. It is passed to D9SQLiteFill.UpdateImageData
        /// with the column pair TypeImage and image, and the table that call returns replaces the
        /// input. Every other table name returns the same instance untouched.
        /// </summary>
        public DataTable AddCell(string tablename, DataTable dt)
        {
            switch (tablename)
            {
                case "MdD9_Sysdata":
                    dt = PublicClass.D9SQLiteFill.UpdateImageData(dt, new string[,] { { "TypeImage", "image" } });
                    break;
            }
            return dt;
        }

        /// <summary>
        /// Finance paths are built from five-character segments, and ParID drops the last segment.
        /// For example, '000030000300001' gets ParID '0000300003', and a five-character root gets
        /// '00000'. Only active rows (Stt=1) under '0000300003' are returned. IxveRixMaxNumber and
        /// IsStop are fixed at '0'.
        /// </summary>
        private DataTable GetFeiYongCYList(string DbName, string strWhere)
        {
            string sql = $@"SELECT '00001' as STypeID_,FinanceID as ATypeID,Path as TypeID_,CASE WHEN LEN(Path)=5 THEN '00000' ELSE
                                    LEFT(Path,LEN(Path)-5) END AS ParID, cast(Lvl as varchar(50)) AS Leveal,cast(SonNum as varchar(50)) AS Sonnum,cast(SonNum as varchar(50)) AS Soncount,
                                    FinanceNO AS UserCode,FinanceName AS FullName,'' AS NamePy,'' AS Comment,'0' AS IxveRixMaxNumber ,'0' IsStop
                                    FROM BD_Finance
                                    WHERE Stt=1 AND Path LIKE '0000300003%'";
            return DBManager.SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(sql);
        }

        /// <summary>
        /// Returns active cash/bank accounts under '00001' and four fixed nodes under '00004' and
        /// '00005', leaving out path '000010000300002'. Type is taken from the path prefix, as the
        /// inline note lists: '0000400002' gives Type 2, '0000500002' gives Type 1, and any
        /// '00001…' path gives '0'. The ELSE value -1 cannot occur under this WHERE clause.
        /// </summary>
        private DataTable GetATypeCYList(string DbName, string strWhere)
        {
            string sql = $@"SELECT '00001' as STypeID_, FinanceID as ATypeID,Path as TypeID_,CASE WHEN LEN(Path)=5 THEN '00000' ELSE
                                            LEFT(Path,LEN(Path)-5) END AS ParID,cast(Lvl as varchar(50)) AS Leveal,cast(SonNum as varchar(50)) AS Sonnum,cast(SonNum as varchar(50)) AS Soncount,
                                            FinanceNO AS UserCode,FinanceName AS FullName,'' AS NamePy,'' AS Comment,'0' AS IxveRixMaxNumber,'0' IsStop,
                                            ---0：现金银行，1：预收账款，2：预付账款，3：销售费用科目
                                            cast( CASE WHEN [Path] LIKE '00001%' THEN '0' WHEN [Path] LIKE '00004%'THEN 2 WHEN [Path] LIKE '00005%'THEN 1 ELSE -1 END as varchar(50)) AS [Type]
                                            FROM BD_Finance
                                            WHERE Stt=1 AND ([Path] LIKE '00001%' OR [Path] IN ('00004','0000400002','00005','0000500002')) AND Path<>'000010000300002';";
            return DBManager.SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(sql);
        }

        private DataTable GetIncomeCYList(string DbName, string strWhere)
        {
            // Unlike the other finance lists, a ten-character path maps to '00000'. This makes
            // '0000200003' itself a root, so '000020000300001' gets ParID '0000200003' while
            // '0000200003' gets ParID '00000'. Type is fixed at 0.
            string sql = $@"SELECT '00001' as STypeID_,FinanceID as ATypeID,Path as TypeID_,CASE WHEN LEN(Path)=10 THEN '00000' ELSE
                                        LEFT(Path,LEN(Path)-5) END AS ParID,cast(Lvl as varchar(50)) AS Leveal, cast(SonNum as varchar(50)) AS Sonnum, cast(SonNum as varchar(50)) AS Soncount,
                                        FinanceNO AS UserCode,FinanceName AS FullName,'' AS NamePy,'' AS Comment,'0' AS IxveRixMaxNumber,0 AS Type,'0' IsStop
                                        FROM BD_Finance
                                        WHERE Stt=1 AND Path LIKE '0000200003%';";
            return DBManager.SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(sql);
        }

        private DataTable GetPTypeCYList(string DbName, string strWhere)
        {
            DynamicParameters para = new DynamicParameters();
            // UpdateDate is compared against the tag. The tag is the ServerTime or
            // IxveRixMaxNumber text in yyyy-MM-dd HH:mm:ss form, which SQL Server converts for the
            // comparison.
            if (!string.IsNullOrEmpty(strWhere))
            {
                para.Add("@MaxTime", strWhere);
                strWhere = " AND UpdateDate>@MaxTime ";
            }
            // The first part returns product categories as tree nodes, with Sonnum 99 and
            // GoodsTypeID 1 left out. It has no time filter, so categories are always sent. The
            // second part returns goods that are not deleted, as leaves one level below their
            // category. A good with no matching category gets ParID '00000' and level 1.
            // IxveRixMaxNumber carries the good's UpdateDate in style 120.
            string sql = $@"SELECT CAST(BDGT.Path AS VARCHAR(50)) AS TypeID_,
                                        CASE WHEN LEN(BDGT.Path)=5 THEN '00000' ELSE
                                        LEFT(BDGT.Path,LEN(BDGT.Path)-5) END AS ParID,
                                         cast(Lvl as varchar(50)) AS Leveal, '99' AS Sonnum,'99' AS Soncount,
                                        TypeCode AS UserCode,'' AS BarCode,TypeName AS FullName,'' AS [Standard],'' AS [Type],'' AS Area,'' AS NamePy,
                                        0 AS UseLifeDay,'' as PerMitNo,'' as ColorIdList,'' AS SizeIdList,'' AS Comment,0 AS ROWINDEX,'' AS IssueDate,
                                        '' AS IxveRixMaxNumber,'' AS Vendor,'' AS HaveStandard,'' AS NoStandard,'' AS SizeGroupid,'' AS ColorGroupid,'' AS BTypeID_,'' AS BarPlan,0 as StrictSerial,
                                         0 as Deleted,case when BDGT.Stt=1 then '0' else '1' end as IsStop,0 AS CostMethod,0 AS DateType,0 AS IsSerial,BDGT.GoodsTypeID AS GoodsTypeID, 0 AS NearbyDays,0  AS DefaultTax,'' as SideUnit
                                        FROM BD_Goods_Type BDGT
                                        WHERE GoodsTypeID<>1 --AND BDGT.Stt=1
                                        UNION ALL
                                        SELECT CAST(GoodsID AS VARCHAR(50)) AS TypeID_,ISNULL(BDGT.Path,'00000') AS ParID, cast(ISNULL(BDGT.Lvl,0)+1 as varchar(50)) AS Leveal,
                                        '0' AS Sonnum,'0' AS Soncount,GoodsNo AS UserCode,'' AS BarCode,GoodsName AS FullName,Spec AS [Standard],Model AS [Type],
                                        Place AS Area,Spell AS NamePy,ValidDays AS UseLifeDay,'' as PerMitNo,'' as ColorIdList,'' AS SizeIdList
						,Remark AS Comment,0 AS ROWINDEX,
                                        '' AS IssueDate,CONVERT(VARCHAR(20),UpdateDate,120) AS IxveRixMaxNumber,'' AS Vendor,'' AS HaveStandard,'' AS NoStandard,'' AS SizeGroupid,
                                        '' AS ColorGroupid,'' AS BTypeID_,'' AS BarPlan,0 as StrictSerial,BDG.Del AS  Deleted,case when BDG.Stt=1 then '0' else '1' end as IsStop,BDG.CostMethod,BDG.DateType,
                                       BDG.IsSerial,BDGT.GoodsTypeID, BDG.NearbyDays AS NearbyDays,BDG.DefaultTax AS DefaultTax,DeputyUnit as SideUnit
                                        FROM BD_Goods BDG
                                        LEFT JOIN BD_Goods_Type BDGT ON BDGT.GoodsTypeID=BDG.GoodsTypeID
                                        WHERE 1=1
                                        AND BDG.Del=0 {strWhere};";

            // When no tag was given, para is empty and the query has no parameters to bind.
            return DBManager.SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(sql, para);
        }

        /// <summary>
        /// Lists active areas other than AreaID 1 as a tree, using the same five-character path
        /// rule for ParID. strWhere is not read.
        /// </summary>
        private DataTable GetAreaTypeCYList(string DbName, string strWhere)
        {
            string sql = $@"SELECT AreaID AS AreaID,[Path] AS AreaTypeID,CASE WHEN LEN([Path])=5 THEN '00000' ELSE LEFT([Path],LEN([Path])-5) END AS ParID, 
                                            Lvl AS Leveal,SonNum AS Sonnum,AreaNO AS AreaCode,AreaName AS AreaName,BD.Spell AS NamePy,0 AS Tag,0 AS DifDload,BD.Stt AS IsStop,BD.Remark AS Comment
                                            FROM BD_Area BD WHERE BD.Stt=1 AND BD.AreaID<>1;";
            return DBManager.SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(sql);
        }

        /// <summary>
        /// With a tag, unit rows are kept only when their good has changed since the tag. The inner
        /// join on PTypeID_ = GoodsID also drops any unit row without a matching BD_Goods row.
        /// Without a tag, every MdD9_PTypeUnits row is returned unfiltered. RateType is always '0'.
        /// </summary>
        private DataTable GetPTypeUnitCYList(string DbName, string strWhere)
        {
            string sql = string.Empty;
            DynamicParameters para = new DynamicParameters();
            if (!string.IsNullOrEmpty(strWhere))
            {
                para.Add("@MaxTime", strWhere);
                strWhere = " AND bd.UpdateDate>@MaxTime ";
                sql = $@"   Select PTypeID_,UnitID_,UnitNum,UnitName,UnitRate,'0' RateType,IsDefault,Comment,unitprice 
                                            From MdD9_PTypeUnits pu
                                            JOIN BD_Goods bd ON pu.PTypeID_=bd.GoodsID
                                            WHERE 1=1 
                                            {strWhere} ";
            }
            else
            {
                sql = $@" Select PTypeID_,UnitID_,UnitNum,UnitName,UnitRate,'0' RateType,IsDefault,Comment,unitprice From MdD9_PTypeUnits;";
            }
            return DBManager.SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(sql, para);
        }

        /// <summary>
        /// A barcode's unit is resolved by matching its trimmed unit name to MdD9_Units.FullName.
        /// That table is rebuilt at the start of each SyncRenewalData iteration. A barcode whose
        /// unit name has no row there is left out, and only rows with stt = 1 are returned.
        /// </summary>
        private DataTable GetPTypeBarCodeCYList(string DbName, string strWhere)
        {
            string sql = string.Empty;
            DynamicParameters para = new DynamicParameters();
            if (!string.IsNullOrEmpty(strWhere))
            {
                para.Add("@MaxTime", strWhere);
                strWhere = " AND bd.UpdateDate>@MaxTime ";
                // The tag filter uses the good's UpdateDate through the join to BD_Goods, so a
                // barcode is resent whenever its good changes. Changes to the barcode row alone
                // are not picked up by this filter.
                sql = $@"   SELECT cast(BGP.GoodsID as varchar(50)) AS PTypeID_,BGP.BarCode AS FullBarCode,'' as ColorID,'' as ColorBar,'' as SizeID,'' as SizeBar,WU.UnitID_,'1' AS SysRow, '' AS Comment
                                            FROM dbo.BD_Goods_Price BGP
                                            JOIN MdD9_Units WU ON  ltrim(rtrim(BGP.Unit))=ltrim(rtrim(WU.FullName))
                                            JOIN BD_Goods bd ON BGP.GoodsID=bd.GoodsID
 
                                            WHERE  BGP.stt =1 {strWhere}";
            }
            else
            {
                sql = $@"SELECT BGP.GoodsID AS PTypeID_,BGP.BarCode AS FullBarCode,'' as ColorID,'' as ColorBar,'' as SizeID,'' as SizeBar,WU.UnitID_,1 AS SysRow, '' AS Comment
                                            FROM dbo.BD_Goods_Price BGP,MdD9_Units WU
                                            WHERE  BGP.stt =1
                                            AND ltrim(rtrim(BGP.Unit))=ltrim(rtrim(WU.FullName))";
            }
            // Both branches bind para. It stays empty in the untagged branch, which has no
            // parameters.
            return DBManager.SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(sql, para);
        }
    }
}
