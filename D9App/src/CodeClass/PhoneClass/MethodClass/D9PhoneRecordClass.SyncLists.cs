/*
 * Builds and runs the SQL that reads each master-data and settings list from the database named by
 * DbName, returning one DataTable per list through
 * SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable. Tree-shaped lists (business units,
 * employees, warehouses) UNION category rows, keyed by a five-character-per-level Path, with item
 * rows keyed by numeric ID and pointing at their category's Path. Only the business-unit, Sysdata
 * and Units readers turn strWhere into a timestamp cutoff. The Sysdata and user readers first
 * write timestamps into their mirror tables, then select. The three rights readers build a
 * temporary #r role table and drop it in the same batch.
 */
using D9App.DBManager;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    /// <summary>
    ///  D9PhoneRecordClass
    /// </summary>
    public partial class D9PhoneRecordClass : PhoneBaseClass
    {
        /// <summary>
        /// 获取乡挖往来单位列表
        /// </summary>
        private DataTable GetBTypeCYList(string DbName, string strWhere)
        {
            // A non-empty strWhere is a timestamp cutoff, turned into an extra condition; doubling
            // single quotes keeps the value inside its literal, e.g. a'b becomes a''b.
            if (!string.IsNullOrEmpty(strWhere))
            { strWhere = string.Format(@" AND UpdateDate>'{0}' ", strWhere.Replace("'", "''")); }
            // Category rows come first: ParID drops the last five characters of Path, so
            // '0000100003' gets parent '00001', and a five-character Path gets the root '00000'.
            // Categories carry '99' in Sonnum and Soncount, items carry '0'. ZT is '2' under Path
            // '00001', '1' under '00002', else '0'. The cutoff is placed only in the item branch's
            // WHERE, so every active category is returned on each call.
            string strSQL = string.Format(@"SELECT '00001' as STypeID_, CAST(BBT.Path AS VARCHAR(50)) AS TypeID_,
                                            CASE WHEN LEN(BBT.Path)=5 THEN '00000' ELSE
                                            LEFT(BBT.Path,LEN(BBT.Path)-5) END AS ParID, cast(Lvl as varchar(50)) AS Leveal, '99' AS Sonnum,'99' AS Soncount,
                                            TypeCode AS UserCode,TypeName AS FullName,0 as IsClient,'' AS Area,'' AS Tel,'' as Tel2,'' as Tel3,'' AS Person,'' as PersonTel,'' AS MoPhone,
                                            '' AS PostCode,'' AS TaxNumber,'' AS BankAccount,'' AS BankName,'' AS Fax,'' AS Email,'' AS NamePy,'' AS PriceType, '' AS Comment,
                                            0 AS ROWINDEX,0 AS ARTotal,0 AS APTotal,'' AS ArApDate,'' AS Address,CASE WHEN BBT.Path='00001' THEN '2' WHEN BBT.Path='00002' THEN '1' ELSE '0' END AS ZT,'' AS XiWaMaxNumber
											,'' ETypeID,'0' ARCredit
											,0 AS AreaID,0 AS PriceTrack,0 AS PaidCircle,0 AS StatementPeriod,0 AS PaidDeadline,BBT.BTypeTypeID
                                            FROM BD_Btype_Type BBT
                                            WHERE BBT.BtypeTypeID<>1  AND bbt.stt=1
                                            UNION ALL
                                            SELECT  '00001' as STypeID_, CAST(BB.BTypeID AS VARCHAR(50)) AS TypeID_,ISNULL(BBT.Path,'00000') AS ParID,
                                            cast(ISNULL(BBT.Lvl,0)+1 as varchar(50)) AS Leveal,'0' AS Sonnum,'0' AS Soncount,BB.BTypeCode AS UserCode,BB.BTypeName AS FullName,'0' AS IsClient,
                                            ISNULL(BA.AreaName,'') AS Area,Tel,'' as Tel2,'' as Tel3,BB.LinkMan AS Person,'' as PersonTel,BB.MTel AS MoPhone,
                                            '' AS PostCode,BB.TaxNo AS TaxNumber,BB.BankAcntNo AS BankAccount,BB.Bank AS BankName,'' AS Fax,Email,BB.Spell AS NamePy,
                                            ISNULL(BPN.ColName,'') AS PriceType,BB.Remark AS Comment,
                                            0 AS ROWINDEX,0 AS ARTotal,0 AS APTotal,'' AS ArApDate,bb.Adress AS Address,CASE WHEN ISNULL(BBT.Path,'')='00001' THEN '2' WHEN ISNULL(BBT.Path,'')='00002' THEN '1' ELSE '0' END AS ZT,CONVERT(VARCHAR(20),UpdateDate,120) AS XiWaMaxNumber,'' ETypeID,
                                            '0' ARCredit,ISNULL(BA.AreaID,0) AS AreaID,BB.PriceTrack AS PriceTrack,BB.PaidCircle AS PaidCircle,BB.StatementPeriod AS StatementPeriod,bb.PaidDeadline AS PaidDeadline,BBT.BTypeTypeID
                                            FROM BD_Btype BB
                                            LEFT JOIN BD_Btype_Type BBT ON BBT.BtypeTypeID=BB.BtypeTypeID
                                            LEFT JOIN dbo.BD_Area BA ON BA.AreaID=BB.AreaID
                                            LEFT JOIN BD_PriceName BPN ON BPN.PriceID=BB.PriceLvl
                                            WHERE bb.stt=1 {0}", strWhere);
            // Item rows with no category fall back to parent '00000' and level 1 (NULL Lvl plus
            // one). XiWaMaxNumber is UpdateDate in style 120 text, the same form the cutoff is
            // compared against.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// 获取人员信息
        /// </summary>
        private DataTable GetEmployeeCYList(string DbName, string strWhere)
        {
            // Departments become tree nodes (Path-derived parent, Sonnum '99', IsEmployee 1) and
            // employees become leaves under their department's Path, with DTypeID holding that
            // Path. The employee with ElyID 1 is flagged IsEmployee '0', every other employee '1'.
            // Department 1 is excluded from the node rows.
            string strSQL = string.Format(@"SELECT '00001' as STypeID_, 1 AS IsEmployee,CAST(BD.Path AS VARCHAR(50)) AS TypeID_,
                                        CASE WHEN LEN(BD.Path)=5 THEN '00000' ELSE
                                        LEFT(BD.Path,LEN(BD.Path)-5) END AS ParID, cast(Lvl as varchar(50)) AS Leveal, '99' AS Sonnum,'99' AS Soncount,
                                        BD.DeptCode as UserCode,BD.DeptName as FullName,'' AS Tel,'' AS Area,
                                        '' AS Birthday,'' AS NamePy,'' AS Comment,'0' AS XiWaMaxNumber,0 AS RowIndex,'' AS DTypeID
                                        FROM BD_Dept BD
                                        WHERE bd.Stt=1
                                        AND BD.DeptID<>1
                                        UNION ALL
                                        SELECT  '00001' as STypeID_,CASE WHEN ElyID=1 THEN '0' ELSE '1' end AS IsEmployee,CAST(BE.ElyID AS VARCHAR(50)) AS TypeID_,ISNULL(BD.Path,'00000') AS ParID,
                                        cast(ISNULL(BD.Lvl,0)+1 as varchar(50)) AS Leveal,'0' AS Sonnum,'0' AS Soncount,BE.ElyCode AS UserCode,BE.ElyName AS FullName,
                                        BE.MTel AS Tel,BE.Tel AS Area,'' AS Birthday,BE.Spell AS NamePy,BE.Remark AS Comment,'0' AS XiWaMaxNumber,0 AS RowIndex,BD.Path AS DTypeID
                                        FROM BD_Employee BE
                                        LEFT JOIN BD_Dept BD ON BD.DeptID=BE.DeptId
                                        WHERE be.Stt=1
                                        ");
            // No cutoff is applied here, so every active department and employee is returned each
            // call.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// 仓库信息
        /// </summary>
        private DataTable GetStockCYList(string DbName, string strWhere)
        {
            // Warehouse categories use the same Path-to-parent rule as the other trees, excluding
            // type 1. A warehouse whose type is missing or has an empty Path is placed under root
            // '00000', and its level is the type's Lvl plus one, or 1 without a type.
            string strSQL = string.Format(@"SELECT '00001' as STypeID_,CAST(BD.Path AS VARCHAR(50)) AS TypeID_,CASE WHEN LEN(BD.Path)=5 THEN '00000' ELSE
                                        LEFT(BD.Path,LEN(BD.Path)-5) END AS ParID,CAST(Lvl AS VARCHAR(50)) AS Leveal, '99' AS Sonnum,'99' AS Soncount,
                                        BD.TypeCode as UserCode,BD.TypeName as FullName,'' AS NamePy,'' AS Comment,0 AS XiWaMaxNumber,0 AS RowIndex
                                        FROM BD_Whs_Type BD
                                        WHERE bd.stt=1
                                        AND BD.WhsTypeID<>1
                                        UNION ALL
                                        SELECT  '00001' as STypeID_,CAST(BW.WhsID AS VARCHAR(50)) AS TypeID_,CASE WHEN ISNULL(BD.Path,'00000')='' THEN '00000' ELSE ISNULL(BD.Path,'00000') END AS ParID,
                                        CAST(ISNULL(BD.Lvl,0)+1 AS VARCHAR(50)) AS Leveal,'0' AS Sonnum,'0' AS Soncount,BW.WhsNO AS UserCode,BW.WhsName AS FullName,
                                        BW.Spell AS NamePy,BW.Remark AS Comment,0 AS XiWaMaxNumber,0 AS RowIndex
                                        FROM BD_Whs BW
                                        LEFT JOIN BD_Whs_Type BD ON BD.WhsTypeID=BW.WhsTypeID
                                        WHERE bw.Stt=1");
            // Only rows with stt 1 are returned from both branches.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// 机构信息
        /// </summary>
        private DataTable GetDepartmentCYList(string DbName, string strWhere)
        {
            // Flat department list with no item branch, so Sonnum and Soncount both take the
            // stored SonNum instead of the fixed '99'.
            string strSQL = string.Format(@"SELECT '00001' as STypeID_, CAST(BD.Path AS VARCHAR(50)) AS TypeID_,
                                        CASE WHEN LEN(BD.Path)=5 THEN '00000' ELSE
                                        LEFT(BD.Path,LEN(BD.Path)-5) END AS ParID, cast(Lvl as varchar(50)) AS Leveal, cast(SonNum as varchar(50)) AS Sonnum,cast(SonNum as varchar(50)) AS Soncount,
                                        BD.DeptCode as UserCode,BD.DeptName as FullName,Spell AS NamePy,'' AS Comment,'0' AS XiWaMaxNumber,0 AS RowIndex
                                        FROM BD_Dept BD
                                        WHERE  bd.stt=1
                                        AND BD.DeptID<>1;");
            // Excludes department 1 and inactive departments, matching the node rows of the
            // employee list.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// 商品库存
        /// </summary>
        private DataTable GetGoodsStocksCYList(string DbName, string strWhere)
        {
            // Returns every stock row per warehouse and goods pair with no filter; colour, size,
            // batch and date columns are constant placeholders, so each row reads as a plain
            // quantity, price and total.
            string strSQL = string.Format(@"SELECT WhsID AS KTypeID_,GoodsID AS PTypeID_,Qty,Price,Total,'' AS ColorID,'' AS SizeID,
                                        '' AS GoodsNumber,'' AS ProduceDate,'' AS ValidDate,'' AS InOutFactoryDate,0 AS GoodsOrder,'0' AS IsPrivateAdd 
                                        FROM PD_GoodsStock");
            // The whole stock table is read on every call.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// 价格控制级次
        /// </summary>
        private DataTable GetMdD9_PricePriorityCYList(string DbName, string strWhere)
        {
            // Reads the price priority table as stored, without ordering or filtering.
            string strSQL = " Select Num,PriceKey,PriceName,Sort,Comment From MdD9_PricePriority";
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// Returns every user right row with its xiwamaxtime; no cutoff is applied.
        /// </summary>
        private DataTable GetMdD9_UserRightCYList(string DbName, string strWhere)
        {   
            string strSQL = string.Empty;
            strSQL = @" Select Num,LoginID,RightID,xiwamaxtime From MdD9_UserRight";
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }

        /// <summary>
        /// Mirrors six settings into MdD9_Sysdata, stamping each one that changed, and then reads
        /// the table back.
        /// </summary>
        private DataTable GetMdD9_SysdataCYList(string DbName, string strWhere) 
        {
            // Each IF compares a source value (SS_SysCfg.CfgValue, or VersionCategory from
            // D9ZTInfo) with the mirrored TypeValues and, only when they differ, copies it across
            // and sets XiwaMaxTime to now in style 21. A NULL on either side makes the comparison
            // not true, so that row is left as is. This runs before the select so a changed
            // setting passes the cutoff below.
            SQLDBManger.getDbDapperHelper(DbName).ExecuteNonQuery(string.Format(@"
IF	(SELECT CfgValue FROM dbo.SS_SysCfg WHERE CfgName='SerialNoMgt')!= (SELECT TypeValues FROM MdD9_Sysdata WHERE  TypeName='SerialNoMgt')
BEGIN
UPDATE MdD9_Sysdata SET XiwaMaxTime=CONVERT(NVARCHAR(120),GETDATE(),21),TypeValues=(SELECT CfgValue FROM dbo.SS_SysCfg WHERE CfgName='SerialNoMgt') WHERE TypeName='SerialNoMgt';
END
IF	(SELECT TOP 1 VersionCategory FROM dbo.D9ZTInfo)!= (SELECT TypeValues FROM MdD9_Sysdata WHERE  TypeName='D9_VersionCategory')
BEGIN
UPDATE MdD9_Sysdata SET XiwaMaxTime=CONVERT(NVARCHAR(120),GETDATE(),21),TypeValues=(SELECT TOP 1 VersionCategory FROM dbo.D9ZTInfo) WHERE TypeName='D9_VersionCategory';
END                      
IF	(SELECT TOP 1 CfgValue FROM dbo.SS_SysCfg WHERE CfgName='GatherAccountType')!= (SELECT TypeValues FROM MdD9_Sysdata WHERE  TypeName='GatherAccountType')
BEGIN
UPDATE MdD9_Sysdata SET XiwaMaxTime=CONVERT(NVARCHAR(120),GETDATE(),21),TypeValues=(SELECT TOP 1 CfgValue FROM dbo.SS_SysCfg WHERE CfgName='GatherAccountType') WHERE TypeName='GatherAccountType';
END
IF	(SELECT TOP 1 CfgValue FROM dbo.SS_SysCfg WHERE CfgName='ElyDeptStrictMatch')!= (SELECT TypeValues FROM MdD9_Sysdata WHERE  TypeName='ElyDeptStrictMatch')
BEGIN
UPDATE MdD9_Sysdata SET XiwaMaxTime=CONVERT(NVARCHAR(120),GETDATE(),21),TypeValues=(SELECT TOP 1 CfgValue FROM dbo.SS_SysCfg WHERE CfgName='ElyDeptStrictMatch') WHERE TypeName='ElyDeptStrictMatch';
END
IF	(SELECT TOP 1 CfgValue FROM dbo.SS_SysCfg WHERE CfgName='MustRecordedSubUnit')!= (SELECT TypeValues FROM MdD9_Sysdata WHERE  TypeName='MustRecordedSubUnit')
BEGIN
UPDATE MdD9_Sysdata SET XiwaMaxTime=CONVERT(NVARCHAR(120),GETDATE(),21),TypeValues=(SELECT TOP 1 CfgValue FROM dbo.SS_SysCfg WHERE CfgName='MustRecordedSubUnit') WHERE TypeName='MustRecordedSubUnit';
END
IF	(SELECT TOP 1 CfgValue FROM dbo.SS_SysCfg WHERE CfgName='HasWhsPt')!= (SELECT TypeValues FROM MdD9_Sysdata WHERE  TypeName='HasWhsPt')
BEGIN
UPDATE MdD9_Sysdata SET XiwaMaxTime=CONVERT(NVARCHAR(120),GETDATE(),21),TypeValues=(SELECT TOP 1 CfgValue FROM dbo.SS_SysCfg WHERE CfgName='HasWhsPt') WHERE TypeName='HasWhsPt';
END
                      "));
            // The cutoff is compared with XiwaMaxTime, the column the updates above stamp.
            if (!string.IsNullOrEmpty(strWhere))
            { strWhere = string.Format(@" AND XiwaMaxTime>'{0}' ", strWhere.Replace("'", "''")); }
            // The UNION ALL appends a computed row for D9_VersionCategory, stamped with the
            // current time, so the live version value appears even under a recent cutoff. Its
            // eleven values must stay in the same order as the eleven columns of the first SELECT.
            string strSQL = string.Format(@" Select SysID,TypeClass,SysValues,TypeName,FullName,TypeValues,Comment,Say,CONVERT(NVARCHAR(120),XiwaMaxTime,21) AS XiwaMaxTime,TypeImage,'' image From MdD9_Sysdata where 1=1 {0}
                                             UNION ALL
                                             SELECT 29,'A服务器隐藏配置',19,'D9_VersionCategory','D9版本信息',(SELECT TOP 1 VersionCategory FROM dbo.D9ZTInfo),'','',CONVERT(NVARCHAR(120),GETDATE(),21),'',''",strWhere);
            // The result can hold both the stored D9_VersionCategory row and the computed one when
            // the stored stamp also passes the cutoff.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }

        /// <summary>
        /// 获取自定义项参数
        /// </summary>
        private DataTable GetMdD9_BillDefinedConfigList(string DbName, string strWhere)
        {
            // Only settings with DataType 0 and IsShow 1 are read, and the inner join drops any
            // whose BillType has no MdD9_BillName row. DropDown is 1 when DropDownItems is
            // non-empty and 0 when it is an empty string.
            string strSQL = string.Format(@"SELECT mb.BillType AS BillType,sb.DefinedType,sb.DataType,DefinedName,DefinedDataField,DisplayName,CAST(IsShow AS int) AS IsShow,CAST(IsRequired AS int) AS IsRequired,CASE WHEN DropDownItems=''THEN 0 ELSE 1 END AS DropDown,'' AS Comment
                                                            FROM SS_BillDefinedSet  sb
                                                            INNER JOIN MdD9_BillName mb ON mb.BillTypeID = sb.BillType
                                                            WHERE  sb.DataType=0 AND sb.IsShow=1 ");
            // BillType in the result is the bill name's BillType, looked up through BillTypeID.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// 人员权限
        /// </summary>
        private DataTable GetMdD9_UserCYList(string DbName, string strWhere)
        {
            // The UPDATE stores the current time (style 120) in every empty or NULL XiwaMaxTime
            // before the select, so those users keep a fixed stamp on later reads. The CASE in the
            // select returns the same fallback for any row the update did not reach. Each operator
            // is tied to its lowest RoleID, and each limit tag defaults to '2' when the operator
            // has no role.
            string strSQL = string.Format(@" 
                            --差异化字段补值
                            UPDATE MdD9_User set XiwaMaxTime =CONVERT(VARCHAR(20),GETDATE(),120) WHERE XiwaMaxTime='' OR XiwaMaxTime IS NULL;
                            --
                            Select num,STypeID_,LoginId,LoginName,TypeID_,PassWord,cast(SysType as varchar) as SysID,IsStop,LoginSet,cast(Deleted as varchar) as Deleted,
                            CASE WHEN XiwaMaxTime IS NULL OR XiwaMaxTime='' THEN CONVERT(VARCHAR(20),GETDATE(),120) ELSE XiwaMaxTime END as xiwamaxtime,
                             BindingPnoneMode,LoginCode,DefKTypeID,DefKTypeName,DefETypeID,DefETypeName,DefKTypeIDIn,DefKTypeNameIn,LoginTimeControl,
                             MoveBillOutKTypeID,MoveBillOutKTypeName,DistributionLoginID,sor.RoleID,ISNULL(ssr.WhsLimitTag,'2')  AS StockLimitTag,
                             ISNULL(ssr.BtypeLimitTag,'2') AS BTypeLimitTag,ISNULL(ssr.FinanceLimitTag,'2') AS ATypeLimitTag
                            From MdD9_User   a
							LEFT JOIN 
							(SELECT OperID,min(RoleID) RoleID FROM SS_Oper_Role GROUP BY OperID) sor ON a.TypeID_=sor.OperID
							LEFT JOIN SS_Role ssr ON sor.RoleID=ssr.RoleID
							WHERE  IsStop ='0' and deleted='0' and SysType<>'8'
                            ", strWhere);
            // Stopped users, deleted users and SysType '8' are left out.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// 人员单据限额
        /// </summary>
        private DataTable GetMdD9_UserLimitCYList(string DbName, string strWhere)
        {
            // Reads every user limit row with its xiwamaxtime; no cutoff is applied.
            string strSQL = "";
            // The trailing semicolon ends the single statement; the query is returned unfiltered.
            strSQL = @" Select Num,TypeID_,Sort,SortName,LimitType,LimitName,LimitValue,Comment,xiwamaxtime From MdD9_UserLimit;";
            // Rows arrive in whatever order the server returns them.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// 单据名称表
        /// </summary>
        private DataTable GetMdD9_BillNameCYList(string DbName, string strWhere)
        {
            // UseMultiStock is the bill's IsUseMultiWhs flag, or 0 when SS_BIllMultiWhsSet has no
            // row for that BillTypeID.
            string strSQL = @" SELECT SysID,BillType,a.BillTypeID,BillName,Type,TypeName,InOutType,Say,Comment,ISNULL(b.IsUseMultiWhs,0) AS UseMultiStock From MdD9_BillName a LEFT JOIN SS_BIllMultiWhsSet b  ON b.BillTypeID = a.BillTypeID; ";
            // Each MdD9_BillName row appears once for every matching multi-warehouse setting row,
            // and once with 0 when there is none.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// 单位信息
        /// </summary>
        private DataTable GetUnitsCYList(string DbName, string strWhere)
        {
            // Same cutoff handling as the business-unit list, here against xiwamaxtime; the 1=1
            // lets the optional AND clause be appended unchanged.
            if (!string.IsNullOrEmpty(strWhere))
            { strWhere = string.Format(@" AND xiwamaxtime>'{0}' ", strWhere.Replace("'", "''")); }
            // With an empty strWhere the condition is just 1=1 and all units are returned.
            string strSQL = string.Format(@" Select UnitID_,UserCode,FullName,Comment,xiwamaxtime,D9Unit_ID as D9Unit_ID From MdD9_Units where 1=1 {0};", strWhere);
            // D9Unit_ID is returned under its own name.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// 价格类型
        /// </summary>
        private DataTable GetPriceTypeCYList(string DbName, string strWhere)
        {
            // Ordered by SortNum, so rows come back in the configured display order.
            string strSQL = " Select PriceTypeID,PriceType,PriceName,Type,SaleOrBuy,FullName,Comment,SortNum From MdD9_PriceType ORDER BY SortNum";
            // All price types are returned, including any with NULL SortNum, which SQL Server
            // sorts first in ascending order.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// 获取权限价格列表
        /// </summary>
        private DataTable GetMdD9_UserPriceLimitCYList(string DbName, string strWhere)
        {
            // DISTINCT collapses repeated LoginID, PriceType and xiwamaxtime triples into one row
            // each.
            string strSQL = "";
            // Rows that differ only in xiwamaxtime are still returned separately.
            strSQL = @" select distinct LoginID,PriceType,xiwamaxtime from MdD9_UserPriceLimit;";
            // No cutoff is applied, so the whole table is read each call.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// 获取客户经纬度
        /// </summary>
        private DataTable GetMdD9_LatitudeCYList(string DbName, string strWhere)
        {
            // Reads every stored longitude and latitude pair per btypeid with its xiwamaxtime.
            string strSQL = @" select btypeid,Longitude,Latitude,xiwamaxtime from  MdD9_Latitude ";
            // The query has no filter or ordering.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// 获取图片类别
        /// </summary>
        private DataTable GetMdD9_ImageTypeCYList(string DbName, string strWhere)
        {
            // Leaves out the root type '00000' and deleted types; a NULL SortNum is returned as 0.
            string strSQL = @" select Num,TypelId,Typeusercode,Typename,COMMENT,deleted,isstop,SysType,ISNULL(SortNum,0) AS SortNum From MdD9_ImageType where TypelId!='00000' AND deleted=0  ";
            // Stopped types (isstop) are still returned, with that column included.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// 更新货位信息表
        /// </summary>
        private DataTable GetCargoInfoCYList(string DbName, string strWhere)
        {
            // IsStop inverts Stt: Stt 1 gives 0, and any other value gives 1. Inactive positions
            // are therefore included, marked stopped, not filtered out.
            string strSQL = @"SELECT WhsPtID AS CargoID,WhsID AS KTypeID,WhsPtNO AS CargoCode,WhsPtName AS CargoName,WhsPtType AS CargoType,CASE WHEN Stt=1 THEN 0 ELSE 1 END  AS IsStop,'' AS Comment  FROM BD_Whs_Position";
            // Every warehouse position is returned with no filter.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// 更新商品默认仓库货位信息表
        /// </summary>
        private DataTable GetPTypeDefaultStockCargoCYList(string DbName, string strWhere)
        {
            // One row per goods default warehouse and position entry, renamed to PTypeID, KTypeID
            // and CargoID.
            string strSQL = @" SELECT GoodsID AS PTypeID,WhsID AS KTypeID,WhsPtID AS CargoID ,'' AS Comment  FROM BD_Goods_DftWhs ";
            // All rows are read each call.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// 获取仓库授权信息
        /// </summary>
        private DataTable GetMdD9_KTypeRightCYList(string DbName, string strWhere) 
        {
            // #r keeps one row per role that has at least one operator (MIN(id) per role and
            // operator, then grouped by role). Four branches follow. Roles with WhsLimitTag 2 get
            // a root '00000' right. Category rights with LimitTag 1 give RState 2 and LimitTag 2
            // give RState 1, both with ClassTag '1' and an empty Path shown as '00000'. Warehouse
            // rights with Flag 0 give the WhsID and ClassTag '0'. The closing DROP lets a later
            // batch on the same connection create #r again with SELECT INTO.
            string strSQL = @" 
                                 SELECT RoleID  INTO #r FROM  SS_Oper_Role 
                                 WHERE id IN(SELECT MIN(id) FROM SS_Oper_Role GROUP BY roleid,operid) 
	                             GROUP BY roleid
	 
	                             --全部授权，无记录时补记录
	                             SELECT a.roleid,'00000' AS RightID,2 RState,CONVERT(VARCHAR(20),GETDATE(),120) XiWaMaxTime,0 Tag,''Comment,'1' AS ClassTag FROM SS_Oper_Role a
	                             LEFT JOIN SS_Role b ON a.RoleID=b.RoleID
	                              WHERE WhsLimitTag=2
	                              GROUP BY a.roleid
	                               UNION ALL 

                                --类别全授权的
                                SELECT jur.RoleID,CASE WHEN Path='' THEN '00000' ELSE Path END AS RightID,2 RState,CONVERT(VARCHAR(20),GETDATE(),120) XiWaMaxTime,0 Tag,''Comment,'1' AS ClassTag
                                FROM SS_WhsType_Jur jur
                                JOIN #r b on jur.RoleID=b.RoleID
                                LEFT JOIN BD_Whs_Type wt ON jur.WhsTypeID = wt.WhsTypeID
                                 WHERE jur.LimitTag=1 
                                 UNION ALL 
                                --类别部分授权的
                                SELECT jur.RoleID,CASE WHEN Path='' THEN '00000' ELSE Path END  AS RightID,1 RState,CONVERT(VARCHAR(20),GETDATE(),120) XiWaMaxTime,0 Tag,''Comment ,'1' AS ClassTag
                                FROM SS_WhsType_Jur jur
                                JOIN #r b on jur.RoleID=b.RoleID
                                LEFT JOIN BD_Whs_Type wt ON jur.WhsTypeID = wt.WhsTypeID
                                WHERE jur.LimitTag=2 
                                 UNION ALL 
                                --子级授权
                                SELECT jur.RoleID, CAST(WhsID AS VARCHAR(50)) AS RightID,2 RState,CONVERT(VARCHAR(20),GETDATE(),120) XiWaMaxTime,0 Tag,''Comment  ,'0' AS ClassTag
                                FROM SS_Whs_Jur jur
                                JOIN #r b on jur.RoleID=b.RoleID      

                                WHERE Flag=0 
                                DROP TABLE #r";
            // XiWaMaxTime is the current time for each row, so it does not reflect when a right
            // changed.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// 获取收付款账户授权信息
        /// </summary>
        private DataTable GetMdD9_ATypeRightCYList(string DbName, string strWhere) 
        {
            // Uses the same #r role table and root branch, keyed on FinanceLimitTag 2. There are
            // no category branches and no ClassTag column. Account rights with Flag 0 return the
            // account's Path ('00000' when empty), and the inner join to BD_Finance drops rights
            // whose account row is missing.
            string strSQL = @" 

                                 SELECT RoleID  INTO #r FROM  SS_Oper_Role 
                                 WHERE id IN(SELECT MIN(id) FROM SS_Oper_Role GROUP BY roleid,operid) 
	                             GROUP BY roleid
	                             --全部授权，无记录时补记录
	                             SELECT a.roleid,'00000' AS RightID,2 RState,CONVERT(VARCHAR(20),GETDATE(),120) XiWaMaxTime,0 Tag,''Comment  FROM SS_Oper_Role a
	                             LEFT JOIN SS_Role b ON a.RoleID=b.RoleID
	                              WHERE FinanceLimitTag=2
	                              GROUP BY a.roleid
	                               UNION ALL 
                                --子级授权
                               SELECT jur.RoleID,case when bd.Path='' then '00000' else bd.Path end AS RightID,2 RState,CONVERT(VARCHAR(20),GETDATE(),120) XiWaMaxTime,0 Tag,''Comment  
                                FROM SS_Finance_Jur jur
								JOIN  BD_Finance bd ON bd.FinanceID = jur.FinanceID
                                JOIN #r b on jur.RoleID=b.RoleID
                                WHERE Flag=0
                                DROP TABLE #r
                                  ";
            // #r is dropped at the end of the batch, as in the other rights readers.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
        /// <summary>
        /// 获取业务往来单位授权信息
        /// </summary>
        private DataTable GetMdD9_BTypeRightCYList(string DbName, string strWhere) 
        {
            // Same four-branch shape as the warehouse rights, over BtypeLimitTag, SS_BtypeType_Jur
            // categories and SS_Btype_Jur units. Category rights with LimitTag 1 give RState 2 and
            // LimitTag 2 give RState 1. A unit right with Flag 0 returns the BtypeID as text with
            // ClassTag '0'.
            string strSQL = @"  

                                SELECT RoleID  INTO #r FROM  SS_Oper_Role 
                                 WHERE id IN(SELECT MIN(id) FROM SS_Oper_Role GROUP BY roleid,operid) 
	                             GROUP BY roleid
	 
	                             --全部授权，无记录时补记录
	                             SELECT a.roleid,'00000' AS RightID,2 RState,CONVERT(VARCHAR(20),GETDATE(),120) XiWaMaxTime,0 Tag,''Comment,'1' AS ClassTag FROM SS_Oper_Role a
	                             LEFT JOIN SS_Role b ON a.RoleID=b.RoleID
	                              WHERE BtypeLimitTag=2
	                              GROUP BY a.roleid
	                               UNION ALL 

                            --类别全授权的
                                SELECT jur.RoleID,CASE WHEN Path='' THEN '00000' ELSE Path END AS RightID,2 RState,CONVERT(VARCHAR(20),GETDATE(),120) XiWaMaxTime,0 Tag,''Comment,'1' AS ClassTag
                                FROM SS_BtypeType_Jur jur
                                join 
                                #r b on jur.RoleID=b.RoleID
                                LEFT JOIN BD_Btype_Type wt ON jur.BtypeTypeID = wt.BtypeTypeID
                                 WHERE jur.LimitTag=1 
                                 UNION ALL 
                                --类别部分授权的
                                SELECT jur.RoleID,CASE WHEN Path='' THEN '00000' ELSE Path END  AS RightID,1 RState,CONVERT(VARCHAR(20),GETDATE(),120) XiWaMaxTime,0 Tag,''Comment ,'1' AS ClassTag
                                FROM SS_BtypeType_Jur jur
                                JOIN #r b on jur.RoleID=b.RoleID
                                LEFT JOIN BD_Btype_Type wt ON jur.BtypeTypeID = wt.BtypeTypeID
                                 WHERE jur.LimitTag=2 
                                 UNION ALL 
                                --子级授权
                                SELECT jur.RoleID, CAST(BtypeID AS VARCHAR(50)) AS RightID,2 RState,CONVERT(VARCHAR(20),GETDATE(),120) XiWaMaxTime,0 Tag,''Comment  ,'0' AS ClassTag
                                FROM SS_Btype_Jur jur
                                JOIN #r b on jur.RoleID=b.RoleID
                                WHERE Flag=0
                                
                                
                                DROP TABLE #r  ";
            // The temporary table is dropped inside the same batch that built it.
            return SQLDBManger.getDbDapperHelper(DbName).QueryToDataTable(strSQL);
        }
    }
}
