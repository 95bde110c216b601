/*
 * Serves a paged, filtered HTTP GET query over bills whose BillTypeID is 303. Comma-separated
 * query strings are split into arrays that feed IN-style filters. Date pairs become open or closed
 * ranges. The bill is joined to its department, three employee roles, business type and warehouse,
 * and projected into flat rows. Each row on the returned page is then given a Detail from
 * GetInDetails. Results and errors both come back inside a ResultMsg rather than as HTTP faults.
 */
using JalleDex.Log;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.Token;
using SqlSugar;
using System;
using System.Linq;
using System.Web.Http;

namespace JalleDex.Controllers.Whs
{
    public partial class WhsController : MasterController
    {
        /// <summary>
        /// 提供前端查询其他入库单的接口
        /// </summary>
        [HttpGet]
        public ResultMsg GetInWhsBill(int? pageIndex, int? pageSize,string BillCode,DateTime? BillStartDate,DateTime? BillEndDate,string BTypeID,string IsDraft,string Red,DateTime? CreateStartTime, DateTime? CreateEndTime, string Summary = "", string Description = "",string SortingWay="")
        {
            // Created before the try so the catch can fill the same object and a response is
            // returned on every path.
            ResultMsg rms = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行其他入库单查询");
                // The normalized ordering string is passed straight to OrderBy below, so it must
                // be a valid ORDER BY fragment.
                SortingWay = toolPublic.GetOrderWay(SortingWay);
                // Only null falls back to page 1 and size 50; zero or negative values pass through
                // to ToPageList unchanged.
                int pg_idx = pageIndex == null ? 1 : Convert.ToInt32(pageIndex); //pg_idx  页码   默认第一页
                int pg_size = pageSize == null ? 50 : Convert.ToInt32(pageSize); //pg_size 每页多少条数据     默认50条   
                // These arrays start empty so the query lambdas always capture a non-null array;
                // whether a filter applies is decided by the original string, not the array.
                string[] BillCodes = new string[] { };
                string[] BTypeIds = new string[] { };
                string[] IsDrafts = new string[] { };
                string[] Reds = new string[] { };
                // Split does not trim, so "A, B" yields " B", which will not equal a stored code.
                if (!string.IsNullOrEmpty(BillCode))
                {
                    BillCodes = BillCode.Split(',');
                }
                if (!string.IsNullOrEmpty(BTypeID))
                {
                    BTypeIds = BTypeID.Split(',');
                }
                if (!string.IsNullOrEmpty(IsDraft))
                {
                    IsDrafts = IsDraft.Split(',');
                }
                if (!string.IsNullOrEmpty(Red))
                {
                    Reds = Red.Split(',');
                }
                // Inner joins drop any bill lacking a matching department, salesperson, creator,
                // business type or warehouse, while the left join on PosElyID keeps bills with no
                // auditor and leaves the Ely3 fields null. With only a start date the filter is
                // BillDate >= start, with only an end it is <= end, and with both it is an
                // inclusive Between; CreateTime follows the same pattern. BTypeID, IsDraft and Red
                // are compared as strings, so "1,2" matches either 1 or 2.
                var data = sqlContext.db.Queryable<InOutWhsBillModel, DeptModel, EmployeeModel, EmployeeModel, EmployeeModel, BtypeModel, WhsModel>(
                    (ow, dm, e1, e2, e3, bm, wm)=>new JoinQueryInfos(
                    JoinType.Inner,ow.DeptID==dm.DeptID,
                    JoinType.Inner,ow.ElyID==e1.ElyID,
                    JoinType.Inner,ow.Creator==e2.ElyID,
                    JoinType.Left,ow.PosElyID==e3.ElyID,
                    JoinType.Inner,ow.BTypeID==bm.BTypeID,
                    JoinType.Inner,ow.WhsID==wm.WhsID
                    )).With("WITH(NOLOCK) ").Where(ow => ow.BillTypeID == 303)
                    .WhereIF(!string.IsNullOrEmpty(BillCode), ow => BillCodes.Contains(ow.BillCode))
                    .WhereIF(BillStartDate.HasValue && !BillEndDate.HasValue, ow => ow.BillDate >= BillStartDate)
                    .WhereIF(!BillStartDate.HasValue && BillEndDate.HasValue, ow => ow.BillDate <= BillEndDate)
                    .WhereIF(BillStartDate.HasValue && BillEndDate.HasValue, ow => SqlFunc.Between(ow.BillDate, BillStartDate, BillEndDate))
                    .WhereIF(!string.IsNullOrEmpty(BTypeID), ow => BTypeIds.Contains(ow.BTypeID.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(IsDraft), ow => IsDrafts.Contains(ow.IsDraft.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(Red), ow => Reds.Contains(ow.Red.ToString()))
                    .WhereIF(!string.IsNullOrEmpty(Summary), ow => ow.Summary.Contains(Summary))
                    .WhereIF(!string.IsNullOrEmpty(Description), ow => ow.Description.Contains(Description))
                    .WhereIF(CreateStartTime.HasValue && !CreateEndTime.HasValue, ow => ow.CreateTime >= CreateStartTime)
                    .WhereIF(!CreateStartTime.HasValue && CreateEndTime.HasValue, ow => ow.CreateTime <= CreateEndTime)
                    .WhereIF(CreateStartTime.HasValue && CreateEndTime.HasValue, ow => SqlFunc.Between(ow.CreateTime, CreateStartTime, CreateEndTime))
                    .Select<dynamic>((ow,dm,e1,e2,e3,bm,wm)=>new {
                        BillNo=ow.BillNo,//单据流水
                        BillCode=ow.BillCode,//单据编号
                        BillDate=ow.BillDate,//单据日期
                        BTypeID=bm.BTypeID,//业务类型(其他)id
                        BTypeCode=bm.BTypeCode,//业务类型(其他)编码
                        BTypeName=bm.BTypeName,//业务类型(其他)名称
                        DeptID=dm.DeptID,//部门id
                        DeptCode=dm.DeptCode,//部门编码
                        DeptName=dm.DeptName,//部门名称
                        Ely1ID=e1.ElyID,//业务员id
                        Ely1Code=e1.ElyCode,//业务员编码
                        Ely1Name=e1.ElyName,//业务员名称
                        WhsID=wm.WhsID,//仓库id
                        WhsNO=wm.WhsNO,//仓库编码
                        WhsName=wm.WhsName,//仓库名称
                        BillQty=ow.BillQty,//数量
                        Total=ow.Total,//金额
                        Ely2ID=e2.ElyID,//制单人id
                        Ely2Code=e2.ElyCode,//制单人编码
                        Ely2Name=e2.ElyName,//制单人名称
                        Ely3ID=e3.ElyID,//审核人id
                        Ely3Code=e3.ElyCode,//审核人编码
                        Ely3Name=e3.ElyName,//审核人名称
                        CreateTime=ow.CreateTime,//创建时间
                        Summary=ow.Summary,//备注
                        Description=ow.Description,//摘要
                        IsDraft=ow.IsDraft,//是否草稿
                        AuditStatus=ow.AuditStatus,//审核状态
                        PosTime=ow.PosTime,//审核时间
                        Red=ow.Red,//是否红冲
                    }).OrderBy(SortingWay).ToPageList(pg_idx, pg_size);
                // Runs GetInDetails once per row on the current page, keyed by BillNo, so a page
                // of 50 rows makes 50 further lookups.
                foreach(var single in data)
                {
                    single.Detail = GetInDetails(single.BillNo);
                }
                rms.Success= true;
                rms.Data = data;
                rms.Message = "查询成功";
                LogHelper.Default.WriteInfo("查询成功;");
            }
            catch(Exception e)
            {
                // Any failure, including in the detail lookups, discards partial results and
                // returns Data as an empty string with the exception text; nothing is logged here.
                rms.Success = false;
                rms.Data = "";
                rms.Message = e.Message;
            }
            return rms;
        }
    }
}
