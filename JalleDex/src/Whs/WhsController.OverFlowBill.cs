/*
 * Serves a paged HTTP GET search over one type of stock bill (type 306), returning each bill with
 * its department, warehouse, three employees and a per-bill detail list. Optional filters arrive
 * as query parameters, some as comma-separated lists, and each filter is added to the query only
 * when its value is present. After the page is read, every row is enriched through
 * GetOverFlowDetails. Any exception is turned into a failed ResultMsg, so the caller always gets a
 * result object.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Script.Serialization;
using System.Net.Http;
using JalleDex.Log;
using JalleDex.Model.Token;
using SqlSugar;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.BD.BD_BasicData;

namespace JalleDex.Controllers.Whs
{
    /// <summary>
    /// 库存管理控制器
    /// </summary>
    public partial class WhsController : MasterController
    {

        #region 报溢单

        /// <summary>
        /// 分页获取报溢单数据
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="BillCode"></param>
        /// <param name="BillStartDate"></param>
        /// <param name="BillEndDate"></param>
        /// <param name="IsDraft"></param>
        /// <param name="Red"></param>
        /// <param name="CreateStartTime"></param>
        /// <param name="CreateEndTime"></param>
        /// <param name="Summary"></param>
        /// <param name="Description"></param>
        /// <param name="SortingWay"></param>
        /// <returns></returns>
        [HttpGet]
        public ResultMsg GetOverFlowBill(int? pageIndex, int? pageSize, string BillCode, DateTime? BillStartDate, DateTime? BillEndDate, string IsDraft, string Red,
            DateTime? CreateStartTime, DateTime? CreateEndTime, string Summary = "", string Description = "", string SortingWay = "")
        {
            ResultMsg resInfo = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行报溢单查询");
                // A null page index falls back to 1 and a null size to 50. For example, pageIndex
                // null and pageSize 20 ask for the first 20 rows.
                var _index = pageIndex == null ? 1 : Convert.ToInt32(pageIndex);
                var _size = pageSize == null ? 50 : Convert.ToInt32(pageSize);

                // The arrays start empty so they are never null inside the query lambdas. The
                // WhereIF guards skip those filters anyway when the matching parameter is empty.
                string[] BillCodes = new string[] { };
                string[] IsDrafts = new string[] { };
                string[] Reds = new string[] { };

                // Splitting does not trim, so "A, B" yields "A" and " B", and the second would
                // only match a code that begins with a space.
                if (!string.IsNullOrEmpty(BillCode))
                {
                    BillCodes = BillCode.Split(',');
                }
                if (!string.IsNullOrEmpty(IsDraft))
                {
                    IsDrafts = IsDraft.Split(',');
                }
                if (!string.IsNullOrEmpty(Red))
                {
                    Reds = Red.Split(',');
                }

                // SortingWay is passed through toolPublic.GetOrderWay before it reaches OrderBy,
                // so callers never give the raw value straight to the query.
                SortingWay = toolPublic.GetOrderWay(SortingWay);

                // The inner joins drop any bill that has no matching department, handler (ElyID),
                // creator or warehouse. The left join on PosElyID keeps bills without that
                // employee, and their Ely3 fields then come back null. Each date range works three
                // ways: only a start gives ">=", only an end gives "<=", and both give Between.
                // IsDraft and Red are compared in string form against the split lists, so "0,1"
                // matches either value.
                var data = sqlContext.db.Queryable<LossSpillBillModel, DeptModel, EmployeeModel, EmployeeModel, EmployeeModel, WhsModel>((lsbm, dm, e1, e2, e3, wm) => new JoinQueryInfos(
                JoinType.Inner, lsbm.DeptID == dm.DeptID,
                JoinType.Inner, lsbm.ElyID == e1.ElyID,
                JoinType.Inner, lsbm.Creator == e2.ElyID,
                JoinType.Left, lsbm.PosElyID == e3.ElyID,
                JoinType.Inner, lsbm.WhsID == wm.WhsID))
                .With(SqlWith.NoLock)
                .Where((lsbm) => lsbm.BillTypeID == 306)
                .WhereIF(!string.IsNullOrEmpty(BillCode), (lsbm) => BillCodes.Contains(lsbm.BillCode))
                .WhereIF(BillStartDate != null && BillEndDate == null, (lsbm) => lsbm.BillDate >= BillStartDate)
                .WhereIF(BillStartDate == null && BillEndDate != null, (lsbm) => lsbm.BillDate <= BillEndDate)
                .WhereIF(BillStartDate != null && BillEndDate != null, (lsbm) => SqlFunc.Between(lsbm.BillDate, BillStartDate, BillEndDate))
                .WhereIF(!string.IsNullOrEmpty(IsDraft), (lsbm) => IsDrafts.Contains(lsbm.IsDraft.ToString()))
                .WhereIF(!string.IsNullOrEmpty(Red), (lsbm) => Reds.Contains(lsbm.Red.ToString()))
                .WhereIF(!string.IsNullOrEmpty(Summary), (lsbm) => lsbm.Summary.Contains(Summary))
                .WhereIF(!string.IsNullOrEmpty(Description), (lsbm) => lsbm.Description.Contains(Description))
                .WhereIF(CreateStartTime != null && CreateEndTime == null, (lsbm) => lsbm.CreateTime >= CreateStartTime)
                .WhereIF(CreateStartTime == null && CreateEndTime != null, (lsbm) => lsbm.CreateTime <= CreateEndTime)
                .WhereIF(CreateStartTime != null && CreateEndTime != null, (lsbm) => SqlFunc.Between(lsbm.CreateTime, CreateStartTime, CreateEndTime))
                .Select<object>((lsbm, dm, e1, e2, e3, wm) => new
                {
                    BillNo = lsbm.BillNo,
                    BillCode = lsbm.BillCode,
                    BillDate = lsbm.BillDate,
                    DeptID = dm.DeptID,
                    DeptCode = dm.DeptCode,
                    DeptName = dm.DeptName,
                    Ely1ID = e1.ElyID,
                    Ely1Code = e1.ElyCode,
                    Ely1Name = e1.ElyName,
                    WhsID = wm.WhsID,
                    WhsNO = wm.WhsNO,
                    WhsName = wm.WhsName,
                    BillQty = lsbm.BillQty,
                    Total = lsbm.Total,
                    Ely2ID = e2.ElyID,
                    Ely2Code = e2.ElyCode,
                    Ely2Name = e2.ElyName,
                    Ely3ID = e3.ElyID,
                    Ely3Code = e3.ElyCode,
                    Ely3Name = e3.ElyName,
                    CreateTime = lsbm.CreateTime,
                    Summary = lsbm.Summary,
                    Description = lsbm.Description,
                    IsDraft = lsbm.IsDraft,
                    AuditStatus = lsbm.AuditStatus,
                    PosTime = lsbm.PosTime,
                    Red = lsbm.Red
                }).OrderBy(SortingWay).ToPageList(_index, _size);

                // Details are fetched with one GetOverFlowDetails call per row after paging. A
                // full page of 50 bills therefore means 50 extra lookups, and the rows are handled
                // as dynamic so that Detail can be set on them.
                foreach (dynamic item in data)
                {
                    item.Detail = GetOverFlowDetails(item.BillNo);
                }

                // Data is the paged list with details attached. It holds only the requested page,
                // and no total count is returned.
                resInfo.Success = true;
                resInfo.Data = data;
                resInfo.Message = "查询成功";
                LogHelper.Default.WriteInfo("查询成功;");
            }
            catch (Exception ex)
            {
                // Failures set Data to an empty string instead of a list, and the exception
                // message is sent back as the response message.
                resInfo.Success = false;
                resInfo.Data = string.Empty;
                resInfo.Message = ex.Message;
            }

            return resInfo;
        }
        #endregion
    }
}
