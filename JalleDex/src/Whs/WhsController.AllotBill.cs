/*
 * Serves queries for same-price or changed-price transfer bills. GetAllotBill builds one filtered,
 * sorted and paged SqlSugar query over bill headers, left-joined to department, three employee
 * roles and the out and in warehouses. It then calls GetAllotBillDetails once for each returned
 * header to fill that header's Detail list with line items. Both queries read through the shared
 * sqlContext.db with a NOLOCK hint. Results and errors come back inside a ResultMsg, so callers
 * check Success and Message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using JalleDex.Data;
using JalleDex.Model;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using JalleDex.Model.BD.BD_BasicData;
using System.Web.Http.Controllers;
using SqlSugar;
using System.Data;
using JalleDex.Log;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.AllotBill;

namespace JalleDex.Controllers.Whs
{
    public partial class WhsController : MasterController
    {

        /// <summary>
        /// 同价或变价调拨单查询
        /// </summary>
        /// <param name="BillType">单据类型</param>
        /// <param name="BillCode">单据编号</param>
        /// <param name="BillStartDate">单据-开始日期</param>
        /// <param name="BillEndDate">单据-结束日期</param>
        /// <param name="IsDraft">是否包含草稿</param>
        /// <param name="Red">是否包含红冲</param>
        /// <param name="PostStartTime">开始-过账时间</param>
        /// <param name="PostEndTime">结束-过账时间</param>
        /// <param name="CreateStartTime">开始-制单时间</param>
        /// <param name="CreateEndTime">结束-制单时间</param>
        /// <param name="Summary">摘要</param>
        /// <param name="Description">说明</param>
        public ResultMsg GetAllotBill(int? pageIndex, int? pageSize, int? BillType, string BillCode, DateTime? BillStartDate, DateTime? BillEndDate, string IsDraft, string Red, DateTime? PostStartTime, DateTime? PostEndTime,
            DateTime? CreateStartTime, DateTime? CreateEndTime, string Summary = "", string Description = "", string SortingWay = ""
            )
        {
            // Exceptions raised inside the try are caught below and returned in this object with
            // Success set to false, rather than thrown to the caller.
            ResultMsg res = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行同价或变价调拨单查询");

                // BillType is the only required filter. When it is present, 0 selects bill type
                // 301 and any other value selects 309, so 5 queries the same bills as 1.
                if (BillType == null)
                {
                    // Returns before any database work, with the message built by ToolHelper.
                    res = ToolHelper.GetResultMsg("查询参数必须传入单据类型");
                    return res;
                }
                // A missing index means page 1 and a missing size means 50; other values pass
                // through unchecked. With index 3 and size 50, ToPageList returns rows 101 to 150
                // of the sorted result.
                int _pageIndex = pageIndex == null ? 1 : Convert.ToInt32(pageIndex);
                int _pageSize = pageSize == null ? 50 : Convert.ToInt32(pageSize);
                //单据类型
                int billType = BillType == 0 ? 301 : 309;

                // SortingWay is replaced by what toolPublic.GetOrderWay returns and is passed
                // straight to OrderBy, so it decides the ordering before the page is cut.
                SortingWay = toolPublic.GetOrderWay(SortingWay);

                // These arrays stay empty unless their parameter has text. The matching WhereIF
                // conditions test the original strings, so an empty array is never used as a
                // filter.
                string[] BillCodes = new string[] { };
                string[] IsDrafts = new string[] { };
                string[] Reds = new string[] { };

                if (!string.IsNullOrEmpty(BillCode))
                {
                    // A comma list such as A1,A2 becomes a Contains (IN) filter on BillCode.
                    // Tokens are not trimmed, so A1, A2 searches for " A2" with its leading space.
                    BillCodes = BillCode.Split(',');
                }

                if (!string.IsNullOrEmpty(IsDraft))
                {
                    // Draft flags are matched as text: a row qualifies when IsDraft.ToString()
                    // equals one of the tokens.
                    IsDrafts = IsDraft.Split(',');
                }

                if (!string.IsNullOrEmpty(Red))
                {
                    // The Red flag uses the same text match against its tokens.
                    Reds = Red.Split(',');
                }

                // Placeholder that gives every projected row a Detail member; the loop below
                // replaces it row by row. In the query, each date pair follows one rule: start
                // alone gives >=, end alone gives <=, both give an inclusive BETWEEN, and neither
                // adds a filter. Summary and Description match as substrings.
                List<dynamic> detail = new List<dynamic>();

                //查询列表
                List<dynamic> list = sqlContext.db.Queryable<AllotBillModel, DeptModel, EmployeeModel, EmployeeModel, EmployeeModel, WhsModel, WhsModel>((a, dm, em1, em2, em3, wh1, wh2) =>
                   new JoinQueryInfos(
                      JoinType.Left, a.DeptID == dm.DeptID,
                      JoinType.Left, a.ElyID == em1.ElyID,
                      JoinType.Left, a.Creator == em2.ElyID,
                      JoinType.Left, a.PosElyID == em3.ElyID,
                      JoinType.Left, a.OutWhsID == wh1.WhsID,
                      JoinType.Left, a.InWhsID == wh2.WhsID
                   ))
                  .With("WITH(NOLOCK) ")
                   .Where(a => a.BillTypeID == billType)
                  .WhereIF(!string.IsNullOrEmpty(BillCode), a => BillCodes.Contains(a.BillCode))
                  .WhereIF(BillStartDate != null && BillEndDate == null, a => a.BillDate >= BillStartDate)
                  .WhereIF(BillStartDate == null && BillEndDate != null, a => a.BillDate <= BillEndDate)
                  .WhereIF(BillStartDate != null && BillEndDate != null, a => SqlFunc.Between(a.BillDate, BillStartDate, BillEndDate))
                  .WhereIF(PostStartTime != null && PostEndTime == null, a => a.PosTime >= PostStartTime)
                  .WhereIF(PostStartTime == null && PostEndTime != null, a => a.PosTime <= PostEndTime)
                  .WhereIF(PostStartTime != null && PostEndTime != null, a => SqlFunc.Between(a.PosTime, PostStartTime, PostEndTime))
                  .WhereIF(!string.IsNullOrEmpty(IsDraft), a => IsDrafts.Contains(a.IsDraft.ToString()))
                  .WhereIF(!string.IsNullOrEmpty(Red), a => Reds.Contains(a.Red.ToString()))
                  .WhereIF(!string.IsNullOrEmpty(Summary), a => a.Summary.Contains(Summary))
                  .WhereIF(!string.IsNullOrEmpty(Description), a => a.Description.Contains(Description))
                  .WhereIF(CreateStartTime != null && CreateEndTime == null, a => a.CreateTime >= CreateStartTime)
                  .WhereIF(CreateStartTime == null && CreateEndTime != null, a => a.CreateTime <= CreateEndTime)
                  .WhereIF(CreateStartTime != null && CreateEndTime != null, a => SqlFunc.Between(a.CreateTime, CreateStartTime, CreateEndTime))
                   .Select<dynamic>((a, dm, em1, em2, em3, wh1, wh2) => new
                   {
                       a.BillNo,
                       a.BillCode,
                       BillDate = a.BillDate,
                       a.BillQty,
                       a.Total,
                       CreateTime = a.CreateTime,
                       PosTime = a.PosTime,
                       a.Summary,
                       a.Description,
                       a.Red,
                       a.IsDraft,
                       a.BillTypeID,
                       a.InspectTag,
                       a.AuditStatus,
                       WhsID1 = wh1.WhsID,
                       WhsNO1 = wh1.WhsNO,
                       WhsName1 = wh1.WhsName,
                       WhsID2 = wh2.WhsID,
                       WhsNO2 = wh2.WhsNO,
                       WhsName2 = wh2.WhsName,
                       DeptID = dm.DeptID,
                       DeptCode = dm.DeptCode,
                       DeptName = dm.DeptName,
                       ElyID1 = em1.ElyID,
                       ElyCode1 = em1.ElyCode,
                       ElyName1 = em1.ElyName,
                       ElyID2 = em2.ElyID,
                       ElyCode2 = em2.ElyCode,
                       ElyName2 = em2.ElyName,
                       ElyID3 = em3.ElyID,
                       ElyCode3 = em3.ElyCode,
                       ElyName3 = em3.ElyName,
                       Detail = detail
                   })
                   .OrderBy(SortingWay).ToPageList(_pageIndex, _pageSize);

                //遍历list去查询明细项
                foreach (var li in list)
                {
                    // Issues one extra query per header, so a full page of 50 bills takes 51
                    // queries. Because this runs after paging, only bills on the requested page
                    // load their lines.
                    li.Detail = GetAllotBillDetails(li.BillNo);
                }

                res.Success = true;
                // Data holds the paged rows, each with its Detail list filled.
                res.Data = list;
                res.Message = "查询成功";

                LogHelper.Default.WriteInfo($"查询成功;");
            }
            catch (Exception ex)
            {
                // Failures from the header query or any detail load end here. Data becomes an
                // empty string instead of a list, and the exception message is the only error
                // detail returned.
                res.Success = false;
                res.Data = "";
                res.Message = ex.Message;
            }
             
            // Reached on every path, including the early return's absence of an error and the
            // catch.
            return res; 
        }

    

        /// <summary>
        /// 查询调拨单明细
        /// </summary>
        public List<object> GetAllotBillDetails(long billNo)
        {
            // Loads all lines of one bill. Inner joins to both warehouses, the goods record and
            // the price row matching both GoodsID and UnitID drop any line missing one of them.
            // The left join to the price row with UnitID 1 supplies Unit2, and the property joins
            // supply the Ppt1 and Ppt2 values; these come back null when there is no match. A
            // billNo with no lines yields an empty list.
            return sqlContext.db.Queryable<AllotDetailModel, WhsModel, WhsModel, Model.BD.BD_Good.GoodsModel, Model.BD.BD_Good.GoodsPriceModel, Model.BD.BD_Good.GoodsPriceModel, Model.BD.BD_Good.GoodsPpt1Model, Model.BD.BD_Good.GoodsPpt2Model>((ad, owm, iwm, gm, gp, gpm, gp1, gp2) => new JoinQueryInfos(
                      JoinType.Inner, ad.OutWhsID == owm.WhsID,
                      JoinType.Inner, ad.InWhsID == iwm.WhsID,
                      JoinType.Inner, ad.GoodsID == gm.GoodsID,
                      JoinType.Inner, ad.GoodsID == gp.GoodsID && ad.UnitID == gp.UnitID,
                      JoinType.Left, ad.GoodsID == gpm.GoodsID && gpm.UnitID == 1,
                      JoinType.Left, ad.Ppt1ID == gp1.Ppt1ID,
                      JoinType.Left, ad.Ppt2ID == gp2.Ppt2ID))
                .With(SqlWith.NoLock)
                .Where(ad => ad.BillNo == billNo)
                .Select<object>((ad, owm, iwm, gm, gp, gpm, gp1, gp2) => new
                {
                    ad.DID,
                    ad.BarCode,
                    gm.GoodsID,
                    gm.GoodsNo,
                    gm.GoodsName,
                    OutWhsID = owm.WhsID,
                    OutWhsNO = owm.WhsNO,
                    OutWhsName = owm.WhsName,
                    ad.OutWhsPtID,
                    InWhsID = iwm.WhsID,
                    InWhsNO = iwm.WhsNO,
                    InWhsName = iwm.WhsName,
                    ad.InWhsPtID,
                    ad.UnitID,
                    Unit1 = gp.Unit,
                    ad.Convfactor,
                    Unit2 = gpm.Unit,
                    ad.Qty,
                    ad.BSQty,
                    ad.CostPrice,
                    ad.GoodsCostTotal,
                    ad.AllotPrice,
                    ad.AllotTotal,
                    ad.BatchNumber,
                    ad.ProductDate,
                    ad.EndDate,
                    ad.Remark,
                    gp1.Ppt1ID,
                    PptNO1 = gp1.PptNO,
                    Value1 = gp1.Value,
                    gp2.Ppt2ID,
                    PptNO2 = gp2.PptNO,
                    Value2 = gp2.Value
                }).ToList();
        }
    }
}
