/*
 * Provides HTTP endpoints for a bill audit workflow: listing bills open to audit, reading one
 * bill's audit result, and posting an audit decision. Each action first checks its required inputs
 * in a fixed order and returns the first failure as a ToolHelper.GetResultMsg message. It then
 * confirms that the operator exists by inner-joining employees to operators without locks. Finally
 * it calls a stored procedure through sqlContext.db. Every outcome, including any exception, comes
 * back to the caller as a ResultMsg rather than an HTTP error.
 */
using JalleDex.Data;
using JalleDex.Model;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.Token;
using Newtonsoft.Json.Linq;
using SqlSugar;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace JalleDex.Controllers.Audit
{
    /// <summary>
    /// 审核类接口
    /// </summary>
    [RoutePrefix("api/Audit")]
    public class AuditController : MasterController
    {
        /// <summary>
        /// 查询可审核单据列表
        /// </summary>
        /// <param name="PageNo"></param>
        /// <param name="PageSize"></param>
        /// <param name="BeginDate"></param>
        /// <param name="EndDate"></param>
        /// <param name="BillTypeID"></param>
        /// <param name="CreatorID"></param>
        /// <param name="DeptID"></param>
        /// <param name="ElyID"></param>
        /// <param name="BillCode"></param>
        /// <param name="BillCodeMatch"></param>
        /// <param name="Summary"></param>
        /// <param name="SummaryMatch"></param>
        /// <param name="Description"></param>
        /// <param name="DescriptionMatch"></param>
        /// <param name="IsAudited"></param>
        /// <param name="OperatorID"></param>
        /// <returns></returns>
        [HttpGet]
        public ResultMsg GetAuditBillList(int? PageNo, int? PageSize, DateTime? BeginDate, DateTime? EndDate, string BillTypeID, string CreatorID, string DeptID, string ElyID, string BillCode, int? BillCodeMatch, string Summary, int? SummaryMatch, string Description, int? DescriptionMatch, int? IsAudited, int? OperatorID)
        {
            // Created before the try block so the catch block can fill in the same object when
            // anything below throws.
            ResultMsg resultMsg = new ResultMsg();

            try
            {
                // The checks run in this order, so a request missing both dates reports only the
                // start date. Each early return hands back the helper's ResultMsg in place of the
                // one created above.
                if (!BeginDate.HasValue)
                {
                    resultMsg = ToolHelper.GetResultMsg("查询参数必须传入开始日期");
                    return resultMsg;
                }

                if (!EndDate.HasValue)
                {
                    resultMsg = ToolHelper.GetResultMsg("查询参数必须传入结束日期");
                    return resultMsg;
                }

                if (!IsAudited.HasValue)
                {
                    resultMsg = ToolHelper.GetResultMsg("查询参数必须传入单据状态");
                    return resultMsg;
                }

                if (!OperatorID.HasValue)
                {
                    resultMsg = ToolHelper.GetResultMsg("查询参数必须传入操作员");
                    return resultMsg;
                }

                //判断操作员是否在ERP存在
                string operatorID = OperatorID.ToString();
                // The inner join keeps only employees who also have an operator row. A match on
                // either the numeric ElyID or the ElyCode text counts: OperatorID 105 accepts
                // ElyID 105 or ElyCode "105". A count of zero means no such operator.
                if (sqlContext.db.Queryable<EmployeeModel, OperatorModel>((em, om) => new JoinQueryInfos(JoinType.Inner, em.ElyID == om.ElyID)).With(SqlWith.NoLock).Where((em) => em.ElyID == Convert.ToInt32(operatorID) || em.ElyCode == operatorID).ToList().Count <= 0)
                {
                    resultMsg = ToolHelper.GetResultMsg("操作员不存在");
                    return resultMsg;
                }

                // Paging defaults to page 1 of 50 rows. Null text filters become "" and null match
                // modes become 0, so the procedure never receives a null for these parameters.
                PageNo = PageNo == null ? 1 : PageNo;
                PageSize = PageSize == null ? 50 : PageSize;
                BillTypeID = BillTypeID == null ? "" : BillTypeID;
                CreatorID = CreatorID == null ? "" : CreatorID;
                DeptID = DeptID == null ? "" : DeptID;
                ElyID = ElyID == null ? "" : ElyID;
                BillCode = BillCode == null ? "" : BillCode;
                BillCodeMatch = BillCodeMatch == null ? 0 : BillCodeMatch;
                Summary = Summary == null ? "" : Summary;
                SummaryMatch = SummaryMatch == null ? 0 : SummaryMatch;
                Description = Description == null ? "" : Description;
                DescriptionMatch = DescriptionMatch == null ? 0 : DescriptionMatch;

                // The anonymous object's property names are used as the procedure's parameter
                // names. Renaming one here changes what the procedure receives. The rows come back
                // as a DataTable stored directly in Data.
                System.Data.DataTable dtResult = sqlContext.db.Ado.UseStoredProcedure().GetDataTable("UP_PD_AuditBillList", new
                {
                    PageNo = PageNo,
                    PageSize = PageSize,
                    BeginDate = BeginDate,
                    EndDate = EndDate,
                    BillTypeID = BillTypeID,
                    CreatorID = CreatorID,
                    DeptID = DeptID,
                    ElyID= ElyID,
                    BillCode = BillCode,
                    BillCodeMatch = BillCodeMatch,
                    Summary = Summary,
                    SummaryMatch = SummaryMatch,
                    Description = Description,
                    DescriptionMatch = DescriptionMatch,
                    IsAudited = IsAudited,
                    OperatorID = OperatorID,
                });

                resultMsg.Success = true;
                resultMsg.Data = dtResult;
                resultMsg.Message = "查询成功";
            }
            catch (System.Exception ex)
            {
                // Data is reset to "" so a failed call never carries a partial table. The
                // exception text becomes the message.
                resultMsg.Success = false;
                resultMsg.Data = "";
                resultMsg.Message = ex.Message;
            }

            // Reached on success or after a caught exception. The validation failures above have
            // already returned.
            return resultMsg;
        }

        /// <summary>
        /// 查询单据审核结果
        /// </summary>
        /// <param name="PageNo"></param>
        /// <param name="PageSize"></param>
        /// <param name="BillNo"></param>
        /// <param name="BillTypeID"></param>
        /// <param name="OperatorID"></param>
        /// <param name="IsAudited"></param>
        /// <returns></returns>
        [HttpGet]
        public ResultMsg GetAuditBillDetail(int? PageNo, int? PageSize, int? BillNo, int? BillTypeID, int? OperatorID,int? IsAudited)
        {
            ResultMsg resultMsg = new ResultMsg();

            try
            {
                // BillNo, BillTypeID, IsAudited and OperatorID are mandatory. Only the paging
                // values may be left out.
                if (!BillNo.HasValue)
                {
                    resultMsg = ToolHelper.GetResultMsg("查询参数必须传入单据ID");
                    return resultMsg;
                }

                if (!BillTypeID.HasValue)
                {
                    resultMsg = ToolHelper.GetResultMsg("查询参数必须传入单据类型ID");
                    return resultMsg;
                }

                if (!IsAudited.HasValue)
                {
                    resultMsg = ToolHelper.GetResultMsg("查询参数必须传入单据状态");
                    return resultMsg;
                }

                if (!OperatorID.HasValue)
                {
                    resultMsg = ToolHelper.GetResultMsg("查询参数必须传入操作员");
                    return resultMsg;
                }

                //判断操作员是否在ERP存在
                string operatorID = OperatorID.ToString();
                // Same operator lookup as the list query: the join keeps only employees with an
                // operator row, and either the ElyID or the ElyCode may match.
                if (sqlContext.db.Queryable<EmployeeModel, OperatorModel>((em, om) => new JoinQueryInfos(JoinType.Inner, em.ElyID == om.ElyID)).With(SqlWith.NoLock).Where((em) => em.ElyID == Convert.ToInt32(operatorID) || em.ElyCode == operatorID).ToList().Count <= 0)
                {
                    resultMsg = ToolHelper.GetResultMsg("操作员不存在");
                    return resultMsg;
                }

                // Only paging needs defaults here, because every other value was rejected above if
                // missing.
                PageNo = PageNo == null ? 1 : PageNo;
                PageSize = PageSize == null ? 50 : PageSize;

                // ProjectID is always sent as 1, whatever the request contains.
                System.Data.DataTable dtResult = sqlContext.db.Ado.UseStoredProcedure().GetDataTable("UP_PD_AuditBillDetail", new
                {
                    PageNo = PageNo,
                    PageSize = PageSize,
                    BillNo = BillNo,
                    BillTypeID = BillTypeID,
                    OperatorID = OperatorID,
                    ProjectID=1, //PDM
                    IsAudited = IsAudited,
                });

                // The detail rows are returned as a DataTable, just as in the list query.
                resultMsg.Success = true;
                resultMsg.Data = dtResult;
                resultMsg.Message = "查询成功";
            }
            catch (System.Exception ex)
            {
                resultMsg.Success = false;
                resultMsg.Data = "";
                resultMsg.Message = ex.Message;
            }

            return resultMsg;
        }

        /// <summary>
        /// 单据审核
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        [HttpPost]
        public ResultMsg AuditBill(dynamic datas)
        {
            ResultMsg resultMsg = new ResultMsg();

            try
            {
                // The posted body must wrap its fields in a "data" member. If that member is
                // absent, the member accesses below run on a null value and throw, and the catch
                // block reports the error.
                dynamic data = datas.data;

                //验证参数

                if (data.BillStepID == null || data.BillStepID.ToString() == "")
                {
                    // A field counts as missing when it is null or when its text form is empty, so
                    // a JSON value of "" is rejected like an absent one.
                    resultMsg = ToolHelper.GetResultMsg("查询参数必须传入审核流程步骤ID");
                    return resultMsg;
                }

                if (data.AuditResult == null || data.AuditResult.ToString() == "")
                {
                    resultMsg = ToolHelper.GetResultMsg("查询参数必须传入审核结果");
                    return resultMsg;
                }

                if (data.IsAudit == null || data.IsAudit.ToString() == "")
                {
                    resultMsg = ToolHelper.GetResultMsg("查询参数必须传入审核状态");
                    return resultMsg;
                }

                if (data.OperatorID == null || data.OperatorID.ToString() == "")
                {
                    resultMsg = ToolHelper.GetResultMsg("查询参数必须传入操作员");
                    return resultMsg;
                }

                //判断操作员是否在ERP存在
                string operatorID = data.OperatorID.ToString();
                // Here the operator id arrives as free text rather than as an int, so it may not
                // be numeric.
                int operatorNum;
                // The join query is built once and then narrowed in one of two ways on the next
                // line.
                var operatorQuery = sqlContext.db.Queryable<EmployeeModel, OperatorModel>((em, om) => new JoinQueryInfos(JoinType.Inner, em.ElyID == om.ElyID)).With(SqlWith.NoLock);
                // A numeric id such as "105" may match either ElyID 105 or ElyCode "105". A
                // non-numeric id such as "A12" is compared only with ElyCode, so no integer
                // conversion is attempted on it.
                if ((int.TryParse(operatorID, out operatorNum) ? operatorQuery.Where((em) => em.ElyID == operatorNum || em.ElyCode == operatorID) : operatorQuery.Where((em) => em.ElyCode == operatorID)).ToList().Count <= 0)
                {
                    resultMsg = ToolHelper.GetResultMsg("操作员不存在");
                    return resultMsg;
                }

                //调用审核SQL
                int iResult = Convert.ToInt32(sqlContext.db.Ado.UseStoredProcedure().GetScalar("UP_PD_AuditBill", new
                {
                    BillStepID = data == null ? 1 : data.BillStepID == null || data.BillStepID.ToString() == "" ? 1 : data.BillStepID,
                    AuditResult = data == null ? 50 : data.AuditResult == null || data.AuditResult.ToString() == "" ? 10 : data.AuditResult,
                    Explain = data == null ? "" : data.Explain == null || data.Explain.ToString() == "" ? "" : data.Explain,
                    OperatorID = data == null ? "" : data.OperatorID == null || data.OperatorID.ToString() == "" ? "" : data.OperatorID,
                    IsAudit = data == null ? "" : data.IsAudit == null || data.IsAudit.ToString() == "" ? "" : data.IsAudit,
                }));

                // The procedure's scalar result is converted to int and returned as Data. Explain
                // is the one field not checked above, and it is sent as "" when it is missing or
                // empty.
                resultMsg.Success = true;
                resultMsg.Data = iResult;
                resultMsg.Message = "审核完成";
            }
            catch (System.Exception ex)
            {
                // As in the query actions, a failure clears Data and passes the exception message
                // back to the caller.
                resultMsg.Success = false;
                resultMsg.Data = "";
                resultMsg.Message = ex.Message;
            }

            // Success, a validation failure and a caught exception all leave through a returned
            // ResultMsg.
            return resultMsg;
        }
    }
}
