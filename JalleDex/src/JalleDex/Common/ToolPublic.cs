/*
 * Shared helpers for bill-saving controllers. They insert bill detail rows with their custom-field
 * and serial/batch child rows, run the posting stored procedure inside a transaction, check
 * attachment lists against configured limits, and check ORDER BY text. Each detail insert returns
 * an identity, and that identity links the detail's child rows, so a detail is always inserted
 * before its children. All database work goes through the inherited sqlContext.db client. Outcomes
 * come back as ResultMsg objects built by ToolHelper.
 */
using JalleDex.Data;
using JalleDex.Model;
using JalleDex.Model.Enum;
using JalleDex.Model.PD;
using JalleDex.Model.SS;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;

namespace JalleDex.Common
{
    public class ToolPublic : Controllers.MasterController
    {
       
       /// <summary>
       /// Inserts each detail row of a bill one at a time and stamps it with billNo first. The
       /// table name is resolved from each item's runtime type, so a list can hold rows bound for
       /// different detail tables.
       /// </summary>
       public void SaveDeteil(dynamic detail, int billNo, int billType)
        {
           
            foreach (var item in detail)
            {
                item.BillNo = billNo;
                Type detailType = item.GetType();
                string detailTableName = sqlContext.db.EntityMaintenance.GetTableName(detailType);
                // The column check runs per item against the live schema, so tables without
                // DeputyUnitQty skip the extra update.
                bool isDeputyUnitQty = sqlContext.db.DbMaintenance.IsAnyColumn(detailTableName, "DeputyUnitQty", true);
                int detailID = sqlContext.db.Insertable(item).ExecuteReturnIdentity();
                if (isDeputyUnitQty) {
                    //修改辅助数量
                    string sqlStr = $@"UPDATE {detailTableName} SET DeputyUnitQty=@DeputyUnitQty WHERE DID=@DID";
                    // DeputyUnitQty is written by an explicit UPDATE keyed on the DID identity the
                    // insert just returned, not through the insert itself.
                    sqlContext.db.Ado.ExecuteCommand(sqlStr, new { DeputyUnitQty = item.DeputyUnitQty, DID = detailID });
                };
                // The optional custom-field record is tied back to its detail by the new identity,
                // with DetailType fixed at 0 plus the bill type and number.
                if (item.DetailDefined != null)
                {
                    item.DetailDefined.DetailID = detailID;
                    item.DetailDefined.DetailType = 0;
                    item.DetailDefined.BillType = billType;
                    item.DetailDefined.BillNo = billNo;
                    sqlContext.db.Insertable(item.DetailDefined).ExecuteReturnIdentity();
                }
            }
        }
       // 明细及序列号保存 分片保存
       public  void SaveDeteilAndSerial<T>(dynamic detail, int billNo, int billType,string serialName) where T : class, new()
        {
            // Same flow as SaveDeteil, but each detail also carries a collection of serial or
            // batch rows. serialName is the name of the property that holds that collection, and T
            // is the entity type those rows are saved as.
            foreach (var item in detail)
            {
                item.BillNo = billNo;
                Type detailType = item.GetType();
                // 获取表名;
                string detailTableName = sqlContext.db.EntityMaintenance.GetTableName(detailType);
                // 当表包含辅助数量时进入;
                bool isDeputyUnitQty = sqlContext.db.DbMaintenance.IsAnyColumn(detailTableName, "DeputyUnitQty", true);
                int detailID = sqlContext.db.Insertable(item).ExecuteReturnIdentity();
                if (isDeputyUnitQty)
                {
                    //修改辅助数量
                    string sqlStr = $@"UPDATE {detailTableName} SET DeputyUnitQty=@DeputyUnitQty WHERE DID=@DID";
                    sqlContext.db.Ado.ExecuteCommand(sqlStr, new { DeputyUnitQty = item.DeputyUnitQty, DID = detailID });
                };
                // 将json字符串序列化;
                var jsonObj = JsonConvert.DeserializeObject<dynamic>(JsonConvert.SerializeObject(item));
                var backSerialNoStr = jsonObj[serialName];
                foreach (var backItem in backSerialNoStr)
                {
                    // Each serial row gets the new detail identity as BillDID before it is
                    // converted, so all rows of this detail point at it.
                    backItem.BillDID = detailID;
                }
                // 将json字符串序列化;
                var backSerialNo = JsonConvert.DeserializeObject<List<T>>(JsonConvert.SerializeObject(backSerialNoStr));
                //批号保存 分片保存数据插入
                sqlContext.db.Insertable<T>(backSerialNo).ExecuteCommand();
                if (item.DetailDefined != null)
                {
                    item.DetailDefined.DetailID = detailID;
                    item.DetailDefined.DetailType = 0;
                    item.DetailDefined.BillType = billType;
                    item.DetailDefined.BillNo = billNo;
                    sqlContext.db.Insertable(item.DetailDefined).ExecuteReturnIdentity();
                }
            }
        }

        /// <summary>
        /// Posts one bill by calling UP_PD_BatchPassBill with the operator, bill number and bill
        /// type. The procedure's return value decides whether the transaction is committed or
        /// rolled back.
        /// </summary>
        public ResultMsg SavePostMsg(int creator, int billNo,int voucherType)
        {   ResultMsg resultMsg = new ResultMsg();   
            SugarParameter p2 = new SugarParameter("@OperatorId", creator);
            SugarParameter p3 = new SugarParameter("@BillNo", billNo);
            SugarParameter p4 = new SugarParameter("@BillType", voucherType);
            // The return value is read through this ReturnValue parameter after the call; the
            // scalar result is ignored.
            SugarParameter p5 = new SugarParameter("@return_value", null);
            p5.Direction = ParameterDirection.ReturnValue; // 返回值
            sqlContext.db.BeginTran();
            sqlContext.db.Ado.UseStoredProcedure().GetScalar("UP_PD_BatchPassBill", p2, p3, p4, p5);
            int returnValue = (int)p5.Value;
            // A non-zero code is cast to PostingEnum, and the enum member's name becomes the
            // failure text. For example, code 3 yields the name of PostingEnum value 3.
            if (returnValue != 0)
            {
                // 如果等于返回有错误信息抛出异常回滚
                var status = (PostingEnum)returnValue;
                var postMsg = status.ToString();
                resultMsg = ToolHelper.GetResultMsg("过账失败:" + postMsg, none);
                sqlContext.db.RollbackTran();

            }
            else
            {
                // 如果等于0说明没错误提交
                sqlContext.db.CommitTran();
                resultMsg = ToolHelper.GetResultMsg("", postSuccess);
            }
            return resultMsg;
        }


        /// <summary>
        /// 附件验证
        /// </summary>
        /// <param name="attachment"></param>
        /// <returns></returns>
        public ResultMsg IsAttachment(List<AttachmentModel> attachment)
        {
            // Success starts as true, so a null list passes with no checks and no config lookups.
            ResultMsg resultMsg = new ResultMsg();
            resultMsg.Success = true;
            if (attachment != null)
            {
                int AttachmentSizeCount = sqlContext.db.Queryable<OtherCfgModel>().With(SqlWith.NoLock).Where(a => a.CfgName == "IsAttachmentSize").Select(o => o.CfgValue).First();
                int AttachmentCount = sqlContext.db.Queryable<OtherCfgModel>().With(SqlWith.NoLock).Where(a => a.CfgName == "IsAttachmentCount").Select(o => o.CfgValue).First();
                // A stored 0 falls back to defaults: 2 for size and 3 for count. With the default,
                // maxSize is 2 * 1024 = 2048, and an AttachmentSize of "3000" is rejected with a
                // 2M message.
                AttachmentSizeCount = AttachmentSizeCount == 0 ? 2 : AttachmentSizeCount;
                AttachmentCount = AttachmentCount == 0 ? 3 : AttachmentCount;
                double maxSize = AttachmentSizeCount * 1024;
                // The count limit is checked before any single attachment, so too many files fail
                // even when each one is valid.
                if (attachment.Count > AttachmentCount)
                {
                    resultMsg = ToolHelper.GetResultMsg("单据附件:超出最大可允许上传数" + AttachmentCount, none);
                    return resultMsg;
                }
                // Checks run in a fixed order, and break keeps only the first failing message for
                // the first bad attachment.
                foreach (var item in attachment)
                {
                    if (string.IsNullOrEmpty(item.AttachmentName))
                    {
                        resultMsg = ToolHelper.GetResultMsg("单据附件:附件名称不能为空", none);
                        break;
                    }
                    if (string.IsNullOrEmpty(item.AttachmentSize))
                    {
                        resultMsg = ToolHelper.GetResultMsg("单据附件:附件大小不能为空", none);
                        break;
                    }
                    if (double.Parse(item.AttachmentSize) > maxSize)
                    {
                        resultMsg = ToolHelper.GetResultMsg("单据附件:超出最大可允许上传大小" + AttachmentSizeCount + "M", none);
                        break;
                    }
                    // An uploader id of 0 is treated the same as a missing one.
                    if (item.AttachmentUser == 0 || item.AttachmentUser == null)
                    {
                        resultMsg = ToolHelper.GetResultMsg("单据附件:上传人不能为空", none);
                        break;
                    }
                    if (string.IsNullOrEmpty(item.AttachmentBase))
                    {
                        resultMsg = ToolHelper.GetResultMsg("单据附件:附件数据不能为空", none);
                        break;
                    }
                    if (string.IsNullOrEmpty(item.AttachmentType))
                    {
                        resultMsg = ToolHelper.GetResultMsg("单据附件:附件类型不能为空", none);
                        break;
                    }
                }
            }
            return resultMsg;
        }
    
        public bool GetMustRecordedSubUnit()
        {
            bool isDelete=false;
            return isDelete;
        }

        /// <summary>
        /// Reports whether the table mapped to the item's runtime type has the named column. The
        /// check is made against the database, not the class.
        /// </summary>
        public bool GetIsAnyColumn(dynamic item, string columnName)
        {
            Type detailType = item.GetType();
            string detailTableName = sqlContext.db.EntityMaintenance.GetTableName(detailType);
            return sqlContext.db.DbMaintenance.IsAnyColumn(detailTableName, columnName, true);
        }

        public string GetOrderWay(string SortingWay)
        {
            // An empty or null input falls back to "BillCode DESC".
            string OrderWay = string.IsNullOrEmpty(SortingWay) ? "BillCode DESC" : SortingWay;
            // 排序方式只能是列名和排序方向
            foreach (string part in OrderWay.Split(','))
            {
                // Each comma-separated part must be one identifier (letters, digits, underscore,
                // dots or brackets), with an optional ASC or DESC. For example, "a.BillDate desc,
                // [No]" passes, while "BillCode; DELETE" throws ArgumentException.
                if (!Regex.IsMatch(part, @"^\s*[\w\.\[\]]+(\s+(asc|desc))?\s*$", RegexOptions.IgnoreCase))
                {
                    throw new ArgumentException("SortingWay");
                }
            }
            SortingWay = OrderWay;
            return OrderWay;
        }


    }
}
