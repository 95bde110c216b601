/*
 * Decides, while a bill is saved, whether the bill must go through approval, and records the
 * result. Post builds the shared BillModel. CheckNeedAudit reads the approval rules set for the
 * bill type and department, and for each rule reason it reflectively calls a matching Check
 * method. That method compares bill totals or detail lines with the rule value and builds a reason
 * text. Depending on ConfirmAuditStt, triggered reasons become either a saved approval chain
 * (MadeAuditInfo then SaveAuditing) or a numbered prompt text (MadeAuditTip). Finally the chosen
 * AuditStatus is written back to the bill's main table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalleDex.Data;
using JalleDex.Data.Utils;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.Common;
using JalleDex.Model.Enum;
using Carpa.Web.Script;
using System.Reflection;

namespace JalleDex.Common
{
    /// <summary>
    /// The fields bill, auditCheckBill, auditBill, isExistAuditSet and AuditCheckMsg carry state
    /// between the steps of one Post call. They are filled in that order: bill first, then the
    /// check data, then the approval chain or the prompt text.
    /// </summary>
    public class ToolAudit : JalleDex.Controllers.MasterController
    {
        public int ConfirmAuditStt;
        #region -----字段-----

        /// <summary>
        /// Set to true once QueryAuditItems returns any rule for the bill. CheckNeedAuditReturn
        /// then uses it to choose ToBeReviewed over NoVerify when rules exist but none was
        /// triggered.
        /// </summary>
        private bool isExistAuditSet;
        /// <summary>
        /// Collects the numbered prompt lines built by MadeAuditTip. SaveAuditInfo hands this text
        /// back to the caller when no approval chain was saved.
        /// </summary>
        private StringBuilder AuditCheckMsg = new StringBuilder();


        #endregion

        /// <summary>
        /// Holds the bill total, PayRecTotal, partner ID and detail lines that GetCheckDetailList
        /// loads and the Check methods read. It is rebuilt only when approval rules exist for the
        /// bill.
        /// </summary>
        public BillAuditCheck auditCheckBill;
        /// <summary>
        /// Set by Post and read by most methods. CheckNeedAuditReturn writes its AuditStatus, which
        /// UpdateAuditState later stores.
        /// </summary>
        protected BillModel bill;
        /// <summary>
        /// Built by MadeAuditInfo only when ConfirmAuditStt is DEF and at least one rule triggered.
        /// SaveAuditInfo saves it only when it is not null.
        /// </summary>
        private AuditingBill auditBill;

        /// <summary>
        /// 单据保存
        /// </summary>
        /// <param name="billItem">单据base信息项</param>
        public bool Post(dynamic billItem, decimal? PayRecTotal
            , int billType, int ConfirmAuditStt, string MainTable, string DetailTable, ref string auditCheckMsg)
        {
            bool isNeedAudit = false;
            // The order below matters. The status decision needs bill, and SaveAuditInfo needs the
            // auditBill or AuditCheckMsg filled in during the check. The table update comes last
            // so it stores the final AuditStatus.
            bill = ToolHelper.GetBillModel(billItem, PayRecTotal, billType, MainTable, DetailTable);
            bill.ConfirmAuditStt = ConfirmAuditStt;
            // Computes isNeedAudit and may change bill.AuditStatus, which the table update below
            // relies on.
            CheckNeedAuditReturn(ref isNeedAudit);
            // Returns true only when an approval chain was saved. auditCheckMsg then carries
            // either the submit notice or the prompt text.
            var flag=this.SaveAuditInfo(isNeedAudit, ref auditCheckMsg);
            // The status is written whether or not approval was needed, so the main table ends
            // with the value chosen by CheckNeedAuditReturn.
            this.UpdateAuditState(MainTable, bill.BillNo, bill.AuditStatus);
            return flag;
        }
        private void UpdateAuditState(string MainTable,long billNo,int AuditStatus)
        {
            // The table name is placed into the text with string.Format because it cannot be a
            // parameter; the status and bill number go in as parameters.
            var sql = "UPDATE {0} SET AuditStatus=@AuditStatus WHERE BillNo=@BillNo";
            sql = string.Format(sql, MainTable);
            sqlContext.db.Ado.ExecuteCommand(sql, new { AuditStatus, BillNo = billNo });
        }
        /// <summary>
        /// Sets bill.AuditStatus from the check result. It returns true only when approval is
        /// needed and ConfirmAuditStt is 0, and in that case it leaves the status as it was.
        /// </summary>
        public bool CheckNeedAuditReturn(ref bool isNeedAudit)
        {
            bool flag = false;
            isNeedAudit = CheckNeedAudit(bill);
            if (isNeedAudit && bill.ConfirmAuditStt == 0)
            {
                flag = true;
            }
            else if (bill.AuditStatus != (int)EnumBillState.Checked)
            {
                // A caller-confirmed Approved status wins over the rule result, while a bill
                // already Checked keeps its status whatever ConfirmAuditStt says.
                if (bill.ConfirmAuditStt == (int)EnumBillState.Approved)
                {
                    bill.AuditStatus = (int)EnumBillState.Approved;
                }
                else
                {
                    // There are three outcomes. Auditing when a rule triggered, ToBeReviewed when
                    // rules exist for the bill but none triggered, and NoVerify when no rule
                    // matched the bill type and department.
                    bill.AuditStatus = isNeedAudit
                                           ? (int)EnumBillState.Auditing
                                           : isExistAuditSet
                                                 ? (int)EnumBillState.ToBeReviewed
                                                 : (int)EnumBillState.NoVerify;
                }
            }
            return flag;
        }
        /// <summary>
        /// 检查是否需要审核
        /// </summary>
        public bool CheckNeedAudit(BillModel bill)
        {
            // checkCount counts triggered reasons that were actually evaluated, not copies reused
            // through FindItem. The method returns true when it is above zero.
            int checkCount = 0;
            // Evaluation short-circuits. A confirmed Approved bill or a bill type outside the list
            // skips everything. CheckSttChanged, which throws when the stored status conflicts,
            // runs only for bills that passed the first two tests.
            if (bill.ConfirmAuditStt != (int)EnumBillState.Approved
                && IsNeedCheckBillType(bill.BillType)
                && CheckSttChanged(bill, bill.MainTable)
                && bill.AuditStatus != (int)EnumBillState.Checked)
            {
                // Each returned row is one reason of one step, so a step with two reasons appears
                // twice with the same SetDID.
                IHashObjectList listAuditSet = QueryAuditItems(bill.BillType, bill.DeptID);
                if (listAuditSet != null && listAuditSet.Count > 0)
                {
                    isExistAuditSet = true;
                    // Loads the totals and detail lines once, before any Check method runs against
                    // them.
                    GetCheckDetailList();
                    // listAuditStep keeps, in StepID order, only the rows whose reason produced
                    // text, each with an added AuditReason key.
                    IHashObjectList listAuditStep = new HashObjectList();
                    foreach (IHashObject item in listAuditSet)
                    {
                        // A row whose ItemsID and Value equal an earlier stored row reuses that
                        // row's reason instead of running the check again. Rows that did not
                        // trigger never enter listAuditStep, so such a rule is checked again when
                        // it reappears.
                        IHashObject existStep = FindItem(listAuditStep, item);
                        // For a reused row, this text already ends with the separator added when
                        // the first copy was stored. That is why the format below adds no second
                        // separator for it.
                        string auditReason = existStep == null ? string.Empty : existStep["AuditReason"].ToString();
                        if (existStep == null)
                        {
                            AuditItem auditItem = (AuditItem)item["ItemsID"];
                            AuditStepReason reason = new AuditStepReason
                            {
                                AuditItem = auditItem,
                                Value = item["Value"].ToString()
                            };
                            // Only first occurrences are evaluated here. auditReason starts empty
                            // and comes back filled when the check triggers.
                            if (CheckNeedAuditItem(reason, ref auditReason))
                            {
                                checkCount++;
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(auditReason))
                        {
                            IHashObject newStep = new HashObject();
                            // The new step starts from the rule row through CopyTo. Later code
                            // reads SetDID, StepName, ElyID, Level and the set fields from it
                            // under the same keys.
                            item.CopyTo(newStep);

                            // Example: a first-time reason "X" is stored as "X；", and a reused
                            // copy keeps "X；" unchanged.
                            newStep["AuditReason"] = string.Format("{0}{1}",
                                                                   auditReason,
                                                                   existStep == null ? "；" : string.Empty);

                            listAuditStep.Add(newStep);
                        }
                    }
                    // ConfirmAuditStt chooses the outcome. DEF builds the approval chain to save,
                    // NoVerify only builds prompt text, and other values build neither, though the
                    // method still reports true.
                    if (checkCount > 0)
                    {
                        if (bill.ConfirmAuditStt == (int)EnumBillState.DEF)
                        {
                            MadeAuditInfo(listAuditStep, bill);
                        }
                        else if (bill.ConfirmAuditStt == (int)EnumBillState.NoVerify)
                        {
                            MadeAuditTip(listAuditStep);
                        }

                    }
                }
            }
            return checkCount > 0;
        }
        /// <summary>
        /// 查询单据的审核规则
        /// </summary>
        /// <param name="BillType">单据类型</param>
        /// <param name="DeptID">单据部门ID</param>
        public IHashObjectList QueryAuditItems(int BillType, int DeptID)
        {
            // When no rule matches, an empty list is returned rather than null.
            IHashObjectList list = new HashObjectList();
            // Selects rules in use for the bill type. A rule with an empty DeptID applies to every
            // department. Otherwise the bill's department must be a leaf (SonNum = 0) whose Path
            // starts with the Path of one of the comma-separated departments, which means a listed
            // department or any of its descendants. Rows come in StepID order, and this fixes the
            // order of steps and prompt lines.
            string sql = @"SELECT s.ID AS AuditSetID, s.SignElyID, s.SpecElyID, s.Range, sd.ID AS SetDID, sd.StepName, sd.Type, sd.Level, sd.ElyID, sd.StepID, sd.AuditType, r.ItemsID, r.Value FROM dbo.SS_AuditSet s INNER JOIN dbo.SS_AuditSetDetail sd ON s.ID = sd.SetID INNER JOIN
            SS_AuditStepReason r ON sd.ID = r.SetDID WHERE s.IfUse = 1 AND s.BillTypeID = @BillType
            AND (LEN(s.DeptID) = 0  
            OR EXISTS (SELECT 1 FROM dbo.UF_OT_Split_Int(s.DeptID,',') ds INNER JOIN dbo.BD_Dept dept ON ds.typeid = dept.DeptID 
            INNER JOIN dbo.BD_Dept dept_c ON dept_c.Path LIKE dept.Path+'%' WHERE dept_c.DeptID = @DeptID AND dept_c.SonNum = 0))
            ORDER BY sd.StepID";
            // The rows are read as dynamic and copied into hash objects keyed by the selected
            // column names. Later code reads them by exactly these keys.
            List<object> dataList = sqlContext.db.Ado.SqlQuery<object>(sql, new { BillType = BillType, DeptID = DeptID });
            if (dataList.Count > 0)
            {
                foreach (dynamic item in dataList)
                {
                    HashObject hash = new HashObject
                    {
                        ["AuditSetID"] = item.AuditSetID,
                        ["SignElyID"] = item.SignElyID,
                        ["SpecElyID"] = item.SpecElyID,
                        ["Range"] = item.Range,
                        ["SetDID"] = item.SetDID,
                        ["StepName"] = item.StepName,
                        ["Type"] = item.Type,
                        ["Level"] = item.Level,
                        ["ElyID"] = item.ElyID,
                        ["StepID"] = item.StepID,
                        ["AuditType"] = item.AuditType,
                        ["ItemsID"] = item.ItemsID,
                        ["Value"] = item.Value
                    };
                    list.Add(hash);
                }
            }
            return list;
        }

        #region -----审核检查方法-----

        /// <summary>
        /// 判断单据类型是否需要进行审核检查
        /// </summary>
        private bool IsNeedCheckBillType(int billType)
        {
            // Only the bill types listed across these groups take part in approval checks. Any
            // other type returns false, which makes CheckNeedAudit skip the rules and makes
            // CheckSttChanged and QueryBillAuditStt skip the database read.
            bool isNeed = billType == (int)EnumBllTypeKind.ZGSZ
                          || billType == (int)EnumBllTypeKind.XSSZ
                          || billType == (int)EnumBllTypeKind.BJD;
            if (isNeed)
            {
                return isNeed;
            }

            isNeed = billType == (int)EnumBllTypeKind.WCYSRSDZ
                     || billType == (int)EnumBllTypeKind.YSYSRSDZ
                     || billType == (int)EnumBllTypeKind.YSSKD;
            if (isNeed)
            {
                return isNeed;
            }

            isNeed = billType == (int)EnumBllTypeKind.TCFYD
                     || billType == (int)EnumBllTypeKind.DDGZ
                     || billType == (int)EnumBllTypeKind.TTGZ
                     || billType == (int)EnumBllTypeKind.YJGZ
                     || billType == (int)EnumBllTypeKind.XSMD
                     || billType == (int)EnumBllTypeKind.XSTHMD
                     || billType == (int)EnumBllTypeKind.XSCKD
                     || billType == (int)EnumBllTypeKind.JGD
                     || billType == (int)EnumBllTypeKind.CGYD;
            if (isNeed)
            {
                return isNeed;
            }

            isNeed = billType == (int)EnumBllTypeKind.CGJHD
                     || billType == (int)EnumBllTypeKind.CGDD
                     || billType == (int)EnumBllTypeKind.CGRKD
                     || billType == (int)EnumBllTypeKind.CGTHD
                     || billType == (int)EnumBllTypeKind.XSDD
                     || billType == (int)EnumBllTypeKind.PCJHD;
            if (isNeed)
            {
                return isNeed;
            }

            isNeed = billType == (int)EnumBllTypeKind.ZZJG
                     || billType == (int)EnumBllTypeKind.ZZJH
                     || billType == (int)EnumBllTypeKind.ZZRK
                     || billType == (int)EnumBllTypeKind.FLJHD;
            if (isNeed)
            {
                return isNeed;
            }

            isNeed = billType == (int)EnumBllTypeKind.DBD
                     || billType == (int)EnumBllTypeKind.CK;
            return isNeed;
        }
        /// <summary>
        /// Returns false for the listed types and true for every other type. GetCheckDetailList
        /// reads detail lines only when this returns true, so for the listed types no lines are
        /// added to the check object.
        /// </summary>
        private bool IsSearchBillDtlType(int billType)
        {
            if (billType == (int)EnumBllTypeKind.CGJHD
                      || billType == (int)EnumBllTypeKind.CGDD
                      || billType == (int)EnumBllTypeKind.CGRKD
                      || billType == (int)EnumBllTypeKind.CGTHD
                      || billType == (int)EnumBllTypeKind.XSDD
                      || billType == (int)EnumBllTypeKind.PCJHD
                     || billType == (int)EnumBllTypeKind.ZZJG
                     || billType == (int)EnumBllTypeKind.ZZJH
                     || billType == (int)EnumBllTypeKind.ZZRK
                     || billType == (int)EnumBllTypeKind.FLJHD
                      || billType == (int)EnumBllTypeKind.DDGZ
                      || billType == (int)EnumBllTypeKind.TTGZ
                      || billType == (int)EnumBllTypeKind.YJGZ
                      || billType == (int)EnumBllTypeKind.XSMD
                      || billType == (int)EnumBllTypeKind.XSCKD
                      || billType == (int)EnumBllTypeKind.XSTHMD
                      )
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// 检查保存单据状态是否改变
        /// </summary>
        /// <param name="bill">单据对象</param>
        /// <param name="MainTable">单据表名</param>
        private bool CheckSttChanged(BillModel bill, string MainTable)
        {

            // New bills (BillNo 0) skip the comparison because nothing has been stored for them
            // yet.
            if (IsNeedCheckBillType(bill.BillType) && bill.BillNo != 0)
            {

                // Compares the status the client sent with the one in the table, to catch approval
                // changes made since the bill was opened.
                int? dbStt = QueryBillAuditStt(bill.BillType, bill.BillNo, MainTable);
                // Example: the client still holds Unapproved but the table already says Auditing.
                // Another save or submit got there first, so this save is refused.
                if (IsCanModifyStt(bill.AuditStatus) && IsAuditing(dbStt))
                {
                    throw new Exception(string.Format("单据【{0}】正在审核中或审核已完成，请重新打开单据进行操作", bill.BillCode));
                }
                // A bill the client holds as Checked must still be Checked in the table. Any other
                // stored value means it was un-approved in the meantime.
                if (bill.AuditStatus == (int)EnumBillState.Checked)
                {
                    if (bill.AuditStatus != dbStt)
                    {
                        throw new Exception(string.Format("单据【{0}】已被反审核，请重新打开单据进行操作", bill.BillCode));
                    }
                }
            }
            // Reaching this point gives true; the conflict cases leave by exception instead of
            // returning false.
            return true;
        }
        /// <summary>
        /// 查询单据当前审核状态
        /// </summary>
        /// <param name="billType">单据类型</param>
        /// <param name="BillNo">单据编号</param>
        /// <param name="MainTable">单表表名</param>
        private int? QueryBillAuditStt(int billType, long BillNo, string MainTable)
        {
            // Stays null for bill types outside the approval list.
            int? AuditStatus = null;
            if (IsNeedCheckBillType(billType))
            {

                // Calls the overload that takes the table name. It returns the query result list,
                // whose first row holds the stored status.
                dynamic stt = QueryBillAuditStt(MainTable, BillNo);
                if (stt != null)
                {
                    AuditStatus = Convert.ToInt32(stt[0].AuditStatus);
                }
            }
            return AuditStatus;
        }
        private object QueryBillAuditStt(string MainTable, long BillNo)
        {
            // The table name is formatted into the text, and the bill number goes in as a
            // parameter.
            string sql = @"SELECT AuditStatus FROM {0} WHERE BillNo = @BillNo";
            sql = string.Format(sql, MainTable);
            return sqlContext.db.Ado.SqlQuery<dynamic>(sql, new { BillNo = BillNo });
        }
        /// <summary>
        /// 判断单据审核状态是否允许修改
        /// </summary>
        /// <param name="auditStt">单据审核状态</param>
        private bool IsCanModifyStt(int? auditStt)
        {
            // These are the statuses in which a client-held bill may still be edited and re-saved;
            // null counts as not editable.
            return auditStt.HasValue &&
                   (auditStt.Value == (int)EnumBillState.Unapproved ||
                    auditStt.Value == (int)EnumBillState.ToBeReviewed ||
                    auditStt.Value == (int)EnumBillState.Approved ||
                    auditStt.Value == (int)EnumBillState.Rejected);

        }
        private bool IsAuditing(int? auditStt)
        {
            // These statuses mean the bill is in or through approval. Together with
            // IsCanModifyStt, this detects a bill that has moved on in the database.
            return auditStt.HasValue &&
                   (auditStt.Value == (int)EnumBillState.Auditing ||
                    auditStt.Value == (int)EnumBillState.Checked);

        }
        /// <summary>
        /// 获取需要检查的单据明细列表
        /// </summary>
        protected void GetCheckDetailList()
        {
            // A new check object is created on each call, so values from an earlier check do not
            // carry over.
            auditCheckBill = new BillAuditCheck();
            auditCheckBill.Total = bill.Total;
            auditCheckBill.PayRecTotal = bill.PayRecTotal;
            auditCheckBill.BTypeID = bill.BTypeID;
            if (IsSearchBillDtlType(bill.BillType))
            {
                string sql
                    = @"SELECT d.GoodsID,g.GoodsName,d.UnitID,d.TaxPrice,d.BSQty,d.WhsID,d.Gift,d.Price FROM {0} d
                LEFT JOIN dbo.BD_Goods g ON g.GoodsID = d.GoodsID
                WHERE d.BillNo = @BillNo";
                sql = string.Format(sql, bill.DetailTable);

                // Detail lines come from the bill's detail table, left-joined to BD_Goods for the
                // goods name. Each numeric column is converted with Convert, and the name is taken
                // as returned.
                List<dynamic> list = sqlContext.db.Ado.SqlQuery<dynamic>(sql, new { BillNo = bill.BillNo });

                foreach (var l in list)
                {
                    BillAuditCheckDetail detail = new BillAuditCheckDetail();
                    detail.GoodsID = Convert.ToInt32(l.GoodsID);
                    detail.GoodsName = l.GoodsName;
                    detail.UnitID = Convert.ToInt32(l.UnitID);
                    detail.TaxPrice = Convert.ToDecimal(l.TaxPrice);
                    detail.BSQty = Convert.ToDecimal(l.BSQty);
                    detail.WhsID = Convert.ToInt32(l.WhsID);
                    detail.Gift = Convert.ToBoolean(l.Gift);
                    detail.Price = Convert.ToDecimal(l.Price);

                    auditCheckBill.listCheckDetail.Add(detail);
                }
            }
        }
        /// <summary>
        /// Builds a check object that holds only the bill total, with no lines, partner or
        /// PayRecTotal.
        /// </summary>
        protected void GetCheckPayDetailList()
        {
            auditCheckBill = new BillAuditCheck();
            auditCheckBill.Total = bill.Total;
        }
        /// <summary>
        /// 在审核步骤列表中查找审核项和值相同的项
        /// </summary>
        /// <param name="list">审核步骤列表</param>
        /// <param name="item">要查找的审核项</param>
        private IHashObject FindItem(IHashObjectList list, IHashObject item)
        {
            // Returns the first entry with the same ItemsID and Value, both compared as strings,
            // or null when none matches.
            IHashObject found = null;
            IHashObject keys = new HashObject();
            keys["ItemsID"] = item["ItemsID"];
            keys["Value"] = item["Value"];
            foreach (IHashObject obj in list)
            {
                bool isMatch = true;
                // Only these two keys are compared. SetDID and the other fields may differ, so the
                // same rule on two different steps counts as a match.
                foreach (KeyValuePair<string, object> pair in (IDictionary<string, object>)keys)
                {
                    if (obj[pair.Key].ToString() != pair.Value.ToString())
                    {
                        isMatch = false;
                        break;
                    }
                }
                if (isMatch)
                {
                    found = obj;
                    break;
                }
            }
            return found;
        }
        /// <summary>
        /// 判断单据审核项是否需要审核
        /// </summary>
        /// <param name="reason">审核原因</param>
        /// <param name="auditReason">检查后生成的审核原因</param>
        private bool CheckNeedAuditItem(AuditStepReason reason, ref string auditReason)
        {
            bool flag = false;
            // DEF needs no data check. It triggers at once, with its enum description as the
            // reason.
            if (reason.AuditItem == AuditItem.DEF)
            {
                flag = true;
                auditReason = EnumDescription.GetFieldText(AuditItem.DEF);
            }
            else
            {
                Type thisType = this.GetType();
                // The check is found by name: reason AuditItem.TotalLimit resolves to
                // CheckTotalLimit. GetType gives the runtime type, and non-public instance methods
                // are searched, so the protected Check methods and their overrides in a subclass
                // are found. An item with no matching method never triggers.
                string methodName = "Check" + reason.AuditItem.ToString();
                MethodInfo auditItemCheckMethod =
                    thisType.GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Instance);
                if (auditItemCheckMethod != null)
                {
                    // The ref string is passed through the argument array. Invoke writes the
                    // changed value back into pars[1], which is read after the call.
                    object[] pars = new object[] { reason, auditReason };
                    object result = auditItemCheckMethod.Invoke(this, pars);
                    if (result != null)
                    {
                        // pars[1] is copied back whatever the method returns, so any text it wrote
                        // to auditReason is kept.
                        flag = Convert.ToBoolean(result);
                        auditReason = pars[1].ToString();
                    }
                }
            }
            return flag;
        }



        /// <summary>
        /// 按指定价格的比较审核
        /// </summary>
        /// <param name="reason">审核原因</param>
        /// <param name="auditReason">检查后生成的审核原因，需要拼接的信息</param>
        protected virtual bool CheckAbovePrice(AuditStepReason reason, ref string auditReason)
        {
            // reason.Value is a PriceID. BD_PriceName gives the BD_Goods_Price column that holds
            // that price and the display name used in the message. When no price name is found,
            // nothing triggers.
            bool flag = false;
            string sqlPrice = @"SELECT ColName, PriceName FROM dbo.BD_PriceName WHERE PriceID = @ItemValue";
            dynamic dy = sqlContext.db.Ado.SqlQuerySingle<dynamic>(sqlPrice, new { ItemValue = reason.Value });
            if (dy != null)
            {
                // The column name from BD_PriceName is formatted into the query, and the same name
                // is used to read the value from the result row.
                string sql = @"SELECT {0} FROM dbo.BD_Goods_Price WHERE GoodsID = @GoodsID AND UnitID = @UnitID";
                string col = dy.ColName.ToString();
                sql = string.Format(sql, col);
                // One price query runs per detail line; a line with no price row is skipped.
                foreach (BillAuditCheckDetail detail in auditCheckBill.listCheckDetail)
                {
                    var dt = sqlContext.db.Ado.GetDataTable(sql, new
                    {
                        GoodsID = detail.GoodsID,
                        UnitID = detail.UnitID
                    });
                    if (dt.Rows.Count > 0)
                    {
                        decimal price = Convert.ToDecimal(dt.Rows[0][col].ToString());
                        // Only a price strictly above the reference triggers; an equal price does
                        // not. Example: TaxPrice 12.5 against a stored 10.00 triggers, and
                        // ClearEndZero shows the reference as 10.
                        if (detail.TaxPrice > price)
                        {
                            flag = true;
                            string msg =
                                  string.Format(EnumDescription.GetFieldText(AuditItem.AbovePrice),
                                            detail.GoodsName, detail.TaxPrice, dy.PriceName, ClearEndZero(price));
                            // Identical messages from repeated lines are added once. New messages
                            // are joined with a full-width semicolon and a line break.
                            if (!auditReason.Contains(msg))
                            {
                                auditReason =
                                    string.Format("{0}{1}{2}",
                                                  auditReason,
                                                  auditReason.Length > 0 ? "；\r\n" : string.Empty,
                                                  msg);
                            }
                        }
                    }
                }
            }
            return flag;
        }

        /// <summary>
        /// 检查按金额总计
        /// </summary>
        /// <param name="reason">审核原因</param>
        /// <param name="auditReason">检查后生成的审核原因，需要拼接的信息</param>
        protected virtual bool CheckTotalLimit(AuditStepReason reason, ref string auditReason)
        {
            bool flag = false;
            // reason.Value holds "lower,upper", and both bounds are inclusive. "1000,5000"
            // triggers for totals of 1000, 3000 or 5000 but not 5000.01. A value without a comma
            // makes values[1] throw.
            string[] values = reason.Value.Split(new[] { ',' });
            decimal lower = Convert.ToDecimal(values[0]);
            decimal upper = Convert.ToDecimal(values[1]);
            if (auditCheckBill.Total >= lower && auditCheckBill.Total <= upper)
            {
                flag = true;
                string tpl = EnumDescription.GetFieldText(AuditItem.TotalLimit);
                // The reason shows the bill total, not the bounds, with trailing zeros removed:
                // 3000.00 becomes "3000".
                auditReason = string.Format(tpl, ClearEndZero(auditCheckBill.Total));
            }
            return flag;
        }
        /// <summary>
        /// 检查付款额以上
        /// </summary>
        /// <param name="reason">审核原因</param>
        /// <param name="auditReason">检查后生成的审核原因，需要拼接的信息</param>
        protected virtual bool CheckPTotalUBound(AuditStepReason reason, ref string auditReason)
        {
            bool flag = false;
            // reason.Value is a single decimal threshold, and reaching it exactly triggers. The
            // reason shows the threshold, not the bill amount.
            decimal upper = Convert.ToDecimal(reason.Value);
            if (auditCheckBill.PayRecTotal >= upper)
            {
                flag = true;
                string msg = EnumDescription.GetFieldText(AuditItem.PTotalUBound);
                auditReason = string.Format(msg, upper);
            }
            return flag;
        }
        /// <summary>
        /// 检查实收金额以上
        /// </summary>
        /// <param name="reason">审核原因</param>
        /// <param name="auditReason">检查后生成的审核原因，需要拼接的信息</param>
        protected virtual bool CheckGTotalUBound(AuditStepReason reason, ref string auditReason)
        {
            bool flag = false;
            decimal upper = Convert.ToDecimal(reason.Value);
            // Runs the same test on PayRecTotal as CheckPTotalUBound, but the message comes from
            // the GTotalUBound description.
            if (auditCheckBill.PayRecTotal >= upper)
            {
                flag = true;
                string msg = EnumDescription.GetFieldText(AuditItem.GTotalUBound);
                auditReason = string.Format(msg, upper);
            }
            return flag;
        }
        /// <summary>
        /// 检查金额以上
        /// </summary>
        /// <param name="reason">审核原因</param>
        /// <param name="auditReason">检查后生成的审核原因，需要拼接的信息</param>
        protected virtual bool CheckTotalUBound(AuditStepReason reason, ref string auditReason)
        {
            bool flag = false;
            decimal upper = Convert.ToDecimal(reason.Value);
            // Compares the bill Total, not PayRecTotal, with the threshold; reaching it exactly
            // triggers.
            if (this.auditCheckBill.Total >= upper)
            {
                flag = true;
                string msg = EnumDescription.GetFieldText(AuditItem.TotalUBound);
                auditReason = string.Format(msg, upper);
            }
            return flag;
        }
        /// <summary>
        /// 检查赠品
        /// </summary>
        /// <param name="reason">审核原因</param>
        /// <param name="auditReason">检查后生成的审核原因，需要拼接的信息</param>
        protected virtual bool CheckHasGift(AuditStepReason reason, ref string auditReason)
        {
            bool flag = false;
            // Stops at the first gift line. The result is true when any line is a gift and false
            // for an empty line list.
            foreach (BillAuditCheckDetail detail in auditCheckBill.listCheckDetail)
            {
                flag = detail.Gift;
                if (flag)
                {
                    auditReason = EnumDescription.GetFieldText(AuditItem.HasGift);
                    break;
                }
            }
            return flag;
        }
        /// <summary>
        /// 检查是否低于成本价审核
        /// </summary>
        /// <param name="reason">审核原因</param>
        /// <param name="auditReason">检查后生成的审核原因，需要拼接的信息</param>
        protected virtual bool CheckBelowCost(AuditStepReason reason, ref string auditReason)
        {
            bool isNeed = false;
            foreach (BillAuditCheckDetail detail in auditCheckBill.listCheckDetail)
            {

                // The cost is the stock Price for the same goods in the line's own warehouse; a
                // line with no stock row is skipped.
                GoodsStockModel gs = sqlContext.db.Queryable<GoodsStockModel>()
                                                .First(x => x.GoodsID == detail.GoodsID && x.WhsID == detail.WhsID);
                if (gs != null)
                {
                    var cost = Convert.ToDecimal(gs.Price);
                    // Selling at or below cost triggers, so an equal price counts here, unlike the
                    // strict comparisons in the price checks.
                    if (detail.TaxPrice <= cost)
                    {
                        isNeed = true;
                        string msg =
                            string.Format(EnumDescription.GetFieldText(AuditItem.BelowCost)
                                      , detail.GoodsName);
                        // Uses the same dedupe and joining as the price checks, so goods that
                        // appear on several lines are named once.
                        if (!auditReason.Contains(msg))
                        {
                            auditReason = string.Format("{0}{1}{2}",
                                                            auditReason,
                                                            auditReason.Length > 0 ? "；\r\n" : string.Empty,
                                                            msg);
                        }
                    }
                }
            }
            return isNeed;
        }

        /// <summary>
        /// 检查是否未成交审核
        /// </summary>
        /// <param name="reason">审核原因</param>
        /// <param name="auditReason">检查后生成的审核原因，需要拼接的信息</param>
        protected virtual bool CheckNotDeal(AuditStepReason reason, ref string auditReason)
        {
            bool flag = false;
            // A bill with no partner (BTypeID 0) never triggers this check.
            if (auditCheckBill.BTypeID == 0)
            {
                return flag;
            }
            BillUtils bu = new BillUtils(sqlContext);
            // Triggers when BillUtils.BTypeHasDeal reports false for the bill's partner.
            if (!bu.BTypeHasDeal(auditCheckBill.BTypeID))
            {
                flag = true;
                auditReason = EnumDescription.GetFieldText(AuditItem.NotDeal);
            }
            return flag;
        }

        /// <summary>
        /// 检查是否低于指定价格审核
        /// </summary>
        /// <param name="reason">审核原因</param>
        /// <param name="auditReason">检查后生成的审核原因，需要拼接的信息</param>
        protected virtual bool CheckBelowPrice(AuditStepReason reason, ref string auditReason)
        {
            bool isNeed = false;
            // Looks up the price name whose PriceID, as text, equals reason.Value; when there is
            // no match, nothing triggers.
            PriceNameModel priceName = sqlContext.db.Queryable<PriceNameModel>()
                                            .First(x => x.PriceID.ToString() == reason.Value);

            if (priceName != null)
            {
                string sql = @"SELECT {0} FROM dbo.BD_Goods_Price WHERE GoodsID = @GoodsID AND UnitID = @UnitID";
                string col = priceName.ColName.ToString();
                sql = string.Format(sql, col);
                foreach (BillAuditCheckDetail detail in auditCheckBill.listCheckDetail)
                {
                    var dt = sqlContext.db.Ado.GetDataTable(sql, new
                    {
                        GoodsID = detail.GoodsID,
                        UnitID = detail.UnitID
                    });
                    if (dt.Rows.Count > 0)
                    {
                        decimal price = Convert.ToDecimal(dt.Rows[0][col]);
                        // Only a price strictly below the reference triggers. Example: TaxPrice
                        // 9.50 against 10.00 gives a message showing "9.5" and "10".
                        if (detail.TaxPrice < price)
                        {
                            isNeed = true;
                            string msg =
                                string.Format(EnumDescription.GetFieldText(AuditItem.BelowPrice),
                                              detail.GoodsName, ClearEndZero(detail.TaxPrice), priceName.PriceName, ClearEndZero(price));
                            if (!auditReason.Contains(msg))
                            {
                                auditReason = string.Format("{0}{1}{2}",
                                                            auditReason,
                                                            auditReason.Length > 0 ? "；\r\n" : string.Empty,
                                                            msg);
                            }
                        }
                    }
                }
            }
            return isNeed;
        }

        /// <summary>
        /// 检查是否低于往来单位价格策略价
        /// </summary>
        /// <param name="reason">审核原因</param>
        /// <param name="auditReason">检查后生成的审核原因，需要拼接的信息</param>
        protected virtual bool CheckBelowBPrice(AuditStepReason reason, ref string auditReason)
        {
            bool isNeed = false;
            // The reference price is the partner's own PriceLvl, not a value from the rule;
            // reason.Value is not read.
            BtypeModel btype = sqlContext.db.Queryable<BtypeModel>()
                                            .First(x => x.BTypeID == auditCheckBill.BTypeID);
            if (btype != null)
            {
                // A partner with no price level, or with level 0, never triggers.
                if (btype.PriceLvl != null && Convert.ToInt32(btype.PriceLvl) != 0)
                {
                    PriceNameModel priceName = sqlContext.db.Queryable<PriceNameModel>()
                                                       .First(x => x.PriceID == btype.PriceLvl);
                    if (priceName == null)
                    {
                        return isNeed;
                    }
                    string sql = @"SELECT {0} FROM dbo.BD_Goods_Price WHERE GoodsID = @GoodsID AND UnitID = @UnitID";
                    string col = priceName.ColName.ToString();
                    sql = string.Format(sql, col);
                    foreach (BillAuditCheckDetail detail in auditCheckBill.listCheckDetail)
                    {
                        var dt = sqlContext.db.Ado.GetDataTable(sql, new
                        {
                            GoodsID = detail.GoodsID,
                            UnitID = detail.UnitID
                        });
                        if (dt.Rows.Count > 0)
                        {
                            decimal price = Convert.ToDecimal(dt.Rows[0][col]);
                            if (detail.TaxPrice < price)
                            {
                                isNeed = true;
                                string msg =
                                    string.Format(EnumDescription.GetFieldText(AuditItem.BelowBPrice), detail.GoodsName);
                                if (!auditReason.Contains(msg))
                                {
                                    auditReason = string.Format("{0}{1}{2}",
                                                                auditReason,
                                                                auditReason.Length > 0 ? "；\r\n" : string.Empty,
                                                                msg);
                                }
                            }
                        }
                    }
                }

            }

            return isNeed;
        }
        #endregion

        #region -----生成审核信息-----

        /// <summary>
        /// 生成审核信息
        /// </summary>
        /// <param name="listAuditStep">产生的审核信息</param>
        /// <param name="bill">单据</param>
        private void MadeAuditInfo(IHashObjectList listAuditStep, BillModel bill)
        {
            // maxLevel ends as the highest Level among the template steps created here, and it
            // sets the length of AuditingLevels.
            int maxLevel = 0;
            // The set-level fields (SignElyID, SpecElyID, AuditSetID) are taken from the first
            // entry for the whole chain, so the list must not be empty.
            int SignElyID = Convert.ToInt32(((IDictionary<string, dynamic>)listAuditStep[0])["SignElyID"]);

            // SignStatus is 2 when the rule has no sign approver (SignElyID 0) and 0 otherwise;
            // IfAudit starts at 0.
            auditBill = new AuditingBill
            {
                BillNo = bill.BillNo,
                BillTypeID = bill.BillType,
                IfAudit = 0,
                SignElyID = SignElyID,
                SignStatus = SignElyID == 0 ? 2 : 0,
                SpecElyID = Convert.ToInt32(((IDictionary<string, dynamic>)listAuditStep[0])["SpecElyID"]),
                AuditSetID = Convert.ToInt32(((IDictionary<string, dynamic>)listAuditStep[0])["AuditSetID"]),
            };

            foreach (IHashObject step in listAuditStep)
            {
                int SetDID = Convert.ToInt32(((IDictionary<string, dynamic>)step)["SetDID"]);
                List<BillAuditStep> listStepInfo =
                    auditBill.listStep.FindAll(c => c.SetDID == SetDID);
                string reason = ((IDictionary<string, dynamic>)step)["AuditReason"].ToString();
                // A later entry whose SetDID already has steps only extends the reason of each of
                // those steps, joined by a line break. This merges a step's several reasons into
                // one step.
                if (listStepInfo != null && listStepInfo.Count > 0)
                {
                    foreach (BillAuditStep channelStep in listStepInfo)
                    {
                        channelStep.StepReason = string.Format("{0}\r\n{1}",
                                                  channelStep.StepReason,
                                                  reason);
                    }
                }
                else
                {
                    // A new SetDID creates its step or steps from this entry, which supplies the
                    // reason text, level and type.
                    BillAuditStep auditStep = CreateNewStept(step);
                    if (auditStep.Level > maxLevel)
                    {
                        maxLevel = auditStep.Level;
                    }
                    // ElyID holds a comma-separated list of approver IDs, kept as strings and
                    // converted to int only when saved.
                    string[] elyIDs = ((IDictionary<string, dynamic>)step)["ElyID"].ToString().Split(',');
                    bool isSingle = Convert.ToInt32(((IDictionary<string, dynamic>)step)["AuditType"]) == (int)EnumAuditType.CS;


                    // Example: ElyID "3,7" with AuditType CS gives two steps with one approver
                    // each. With any other type it gives one step listing both approvers.
                    foreach (string elyID in elyIDs)
                    {
                        BillAuditEly audittEly = new BillAuditEly
                        {
                            ElyID = elyID
                        };
                        if (!isSingle)
                        {
                            auditStep.listEly.Add(audittEly);
                        }
                        else
                        {
                            BillAuditStep channelAudit = CreateNewStept(step);
                            channelAudit.listEly.Add(audittEly);
                            auditBill.listStep.Add(channelAudit);
                        }
                    }
                    // The template step is added only when the type is not CS. In the CS case it
                    // serves only to update maxLevel.
                    if (!isSingle)
                    {
                        auditBill.listStep.Add(auditStep);
                    }
                }
            }
            // Builds a string of maxLevel zeros that is at least one character long: maxLevel 3
            // gives "000", and 0 or 1 gives "0".
            auditBill.AuditingLevels = "0".PadLeft(maxLevel, '0');

            // Marks the bill as a draft once an approval chain has been built.
            bill.IsDraft = 1;
        }
        private BillAuditStep CreateNewStept(IHashObject obj)
        {
            // Each new step starts as Unapproved and takes its reason from the entry's AuditReason
            // key.
            return new BillAuditStep
            {
                SetDID = Convert.ToInt32(((IDictionary<string, dynamic>)obj)["SetDID"]),
                SetpName = ((IDictionary<string, dynamic>)obj)["StepName"].ToString(),
                Status = (int)EnumBillState.Unapproved,
                StepID = Convert.ToInt32(((IDictionary<string, dynamic>)obj)["StepID"]),
                StepReason = ((IDictionary<string, dynamic>)obj)["AuditReason"].ToString(),
                Type = Convert.ToInt32(((IDictionary<string, dynamic>)obj)["Type"]),
                Level = Convert.ToInt32(((IDictionary<string, dynamic>)obj)["Level"]),
                AuditType = Convert.ToInt32(((IDictionary<string, dynamic>)obj)["AuditType"]),
            };
        }
        /// <summary>
        /// 生成审核提示信息
        /// </summary>
        /// <param name="listAuditStep">审核步骤对象列表</param>
        private void MadeAuditTip(IHashObjectList listAuditStep)
        {
            // Merges entries by SetDID as MadeAuditInfo does, but builds only reason text, with no
            // approvers.
            List<BillAuditStep> listMade = new List<BillAuditStep>();
            foreach (IHashObject obj in listAuditStep)
            {
                int SetDID = Convert.ToInt32(((IDictionary<string, dynamic>)obj)["SetDID"]);
                BillAuditStep step = listMade.Find(c => c.SetDID == SetDID);
                string reason = ((IDictionary<string, dynamic>)obj)["AuditReason"].ToString();
                if (step != null)
                {
                    step.StepReason = string.Format("{0}\r\n{1}",
                                                   step.StepReason,
                                                   reason);
                }
                else
                {
                    listMade.Add(new BillAuditStep
                    {
                        SetDID = SetDID,
                        StepReason = reason
                    });
                }
            }
            // Numbering starts at 1 and advances only for the entries that are shown.
            int index = 1;
            List<string> msgList = new List<string>();
            foreach (BillAuditStep step in listMade)
            {
                // Skips a step whose reason equals one already shown. Each line break inside a
                // reason is followed by five &nbsp; so that continuation lines indent under the
                // number. Each entry appears as "（n）reason", with a line break before every entry
                // after the first.
                if (!msgList.Contains(step.StepReason))
                {
                    step.StepReason = step.StepReason.Replace("\r\n", "\r\n" + GetSpaceStr(5));
                    AuditCheckMsg.AppendFormat("{0}（{1}）{2}",
                                             AuditCheckMsg.Length > 0 ? "\r\n" : string.Empty,
                                             index++,
                                             step.StepReason);
                    msgList.Add(step.StepReason);
                }
            }
        }
        /// <summary>
        /// 获取对应的多个空字符串
        /// </summary>
        /// <param name="count">空字符串个数</param>
        private string GetSpaceStr(int count)
        {
            // Returns count copies of "&nbsp;"; a count of zero gives an empty string.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                sb.Append("&nbsp;");
            }
            return sb.ToString();
        }
        /// <summary>
        ///清除结尾的所有0
        /// </summary>
        /// <param name="value">原始值</param>
        private string ClearEndZero(object value)
        {
            // Only text that contains a decimal point is trimmed, so "100" keeps its zeros.
            // Example: "12.500" becomes "12.5", and "12.000" becomes "12." and then "12".
            string str = value.ToString();
            if (str.IndexOf('.') >= 0)
            {
                str = str.TrimEnd('0');
                int pos = str.Length - 1;
                if (pos > 0 && str.IndexOf('.') == pos)
                {
                    str = str.Substring(0, pos);
                }

            }
            return str;
        }
        /// <summary>
        /// 保存审核信息
        /// </summary>
        /// <param name="isNeedAudit">是否需要审核</param>
        private bool SaveAuditInfo(bool isNeedAudit, ref string msg)
        {
            // Saves only when a rule triggered and MadeAuditInfo ran, after first refreshing the
            // bill number from bill. A failed save throws with the bill code instead of returning
            // false.
            if (isNeedAudit && auditBill != null)
            {
                auditBill.BillNo = bill.BillNo;
                if (!SaveAuditing(auditBill))
                {
                    throw new Exception(string.Format("单据【{0}】审核信息保存失败", bill.BillCode));
                }
                msg = "\r\n单据已经提交审核";
                return true;
            }
            // With no saved chain, the prompt text, if there is any, is returned through msg;
            // otherwise msg keeps the value it came in with.
            if (AuditCheckMsg.Length > 0)
            {
                msg = AuditCheckMsg.ToString();
            }
            return false;
        }

        /// <summary>
        /// 保存单据的审核信息
        /// </summary>
        /// <param name="auditBill">单据审核信息</param>
        public bool SaveAuditing(AuditingBill auditBill)
        {
            try
            {

                // The old chain is deleted and the new one inserted in one transaction, so a
                // failure rolls back both.
                sqlContext.db.BeginTran();

                // Removes any earlier chain for the same bill number and type, children first:
                // approvers, then steps, then the header. A re-saved bill therefore ends up with a
                // single chain.
                string auditSql = @"IF EXISTS (SELECT 1 FROM dbo.PD_AuditingBill WHERE BillNo = @BillNo AND BillTypeID = @BillTypeID)
                                     BEGIN
                                         DELETE e FROM dbo.PD_BillAuditEly e INNER JOIN dbo.PD_BillAuditStep s ON e.AuditStepID = s.ID INNER JOIN dbo.PD_AuditingBill b ON s.AuditingID = b.ID WHERE b.BillNo = @BillNo AND b.BillTypeID = @BillTypeID
                                         DELETE s FROM dbo.PD_BillAuditStep s INNER JOIN dbo.PD_AuditingBill b ON s.AuditingID = b.ID WHERE b.BillNo = @BillNo AND b.BillTypeID = @BillTypeID
                                         DELETE b FROM dbo.PD_AuditingBill b WHERE b.BillNo = @BillNo AND b.BillTypeID = @BillTypeID
                                     END";
                sqlContext.db.Ado.ExecuteCommand(auditSql, new { BillNo = auditBill.BillNo, BillTypeID = auditBill.BillTypeID });

                AuditingBillModel newAudit = new AuditingBillModel();
                newAudit.BillNo = auditBill.BillNo;
                newAudit.BillTypeID = auditBill.BillTypeID;
                newAudit.AuditingLevels = auditBill.AuditingLevels;
                newAudit.IfAudit = auditBill.IfAudit;
                newAudit.SignElyID = auditBill.SignElyID;
                newAudit.SpecElyID = auditBill.SpecElyID;
                newAudit.AuditSetID = auditBill.AuditSetID;
                newAudit.SignStatus = auditBill.SignStatus;
                // The header's identity becomes auditBill.ID and is used as the AuditingID of
                // every step.
                auditBill.ID = sqlContext.db.Insertable(newAudit).ExecuteReturnIdentity();

                // Approver rows are collected across all steps and inserted in one batch after the
                // steps.
                List<BillAuditElyModel> listEly = new List<BillAuditElyModel>();
                foreach (BillAuditStep step in auditBill.listStep)
                {
                    BillAuditStepModel newStep = new BillAuditStepModel();
                    newStep.AuditingID = auditBill.ID;
                    newStep.StepID = step.StepID;
                    newStep.SetpName = step.SetpName;
                    newStep.Type = step.Type;
                    newStep.Level = step.Level;
                    // Line breaks in the reason are stored as <br/>.
                    newStep.StepReason = step.StepReason.Replace("\r\n", "<br/>");
                    newStep.Status = step.Status;
                    newStep.AuditType = step.AuditType;
                    // Each step is inserted on its own to get its identity, which its approver
                    // rows need as AuditStepID.
                    step.ID = sqlContext.db.Insertable(newStep).ExecuteReturnIdentity();

                    foreach (BillAuditEly ely in step.listEly)
                    {
                        BillAuditElyModel newEly = new BillAuditElyModel();
                        newEly.AuditStepID = step.ID;
                        newEly.ElyID = Convert.ToInt32(ely.ElyID);
                        listEly.Add(newEly);
                    }
                }

                //批量插入授权的角色
                sqlContext.db.Insertable(listEly).ExecuteCommand();
                sqlContext.db.CommitTran();

            }
            catch (Exception)
            {
                // Any exception rolls back the transaction and is reported as false, which
                // SaveAuditInfo turns into an exception naming the bill code.
                sqlContext.db.RollbackTran();
                return false;

            }
            return true;
        }
        #endregion


    }
}
