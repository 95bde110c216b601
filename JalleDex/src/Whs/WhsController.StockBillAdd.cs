/*
 * Validates and saves a stock-check bill sent as dynamic JSON: the header and each detail line are
 * checked against the database, and their IDs and defaults are filled in. Every problem found is
 * added to one message buffer, and the bill is written only when that buffer stays empty. Detail
 * checking stops at the first line that has errors. The header, an optional index record and the
 * detail lines with their serials are then written in one SqlSugar transaction. The inserted bill
 * number is always returned in the result's Data, and it stays 0 when nothing was inserted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Http;
using JalleDex.Log;
using JalleDex.Model.Token;
using JalleDex.Data;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.BD.BD_Good;
using JalleDex.Model.BD.BD_Whs;
using JalleDex.Model.SS;
using JalleDex.Model.AllotBill;
using SqlSugar;
using Newtonsoft.Json;
using StockBill = JalleDex.Model.BD.BD_Whs.StockBillModel;
using System.Data;

namespace JalleDex.Controllers.Whs
{
    /// <summary>
    /// 仓库库存管理
    /// </summary>
    public partial class WhsController : MasterController
    {
        /// <summary>
        /// 盘点表插入
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public ResultMsg StockBillAdd(dynamic data)
        {
            // Starts as a default result and is returned unchanged when the payload yields no
            // bill.
            ResultMsg result = new ResultMsg();
            // Collects every validation message for the header, the detail lines and the serials;
            // an empty buffer at the end is the only condition that allows the insert.
            StringBuilder memo = new StringBuilder();
            // Holds the identity of the inserted header, so it stays 0 on validation failure or
            // when an exception occurs before the insert.
            int BillNo = 0;
            try
            {
                LogHelper.Default.WriteInfo("开始执行盘点单插入");
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));
                // Serializing the dynamic node and deserializing it again turns the loosely typed
                // payload into the typed bill model, including its nested detail and serial lists.
                StockBill StockBill = JsonConvert.DeserializeObject<StockBill>(JsonConvert.SerializeObject(data.data.StockBill));
                // A payload without a bill skips all checks and returns the default result with
                // Data set to 0.
                if (StockBill != null)
                {
                    LogHelper.Default.WriteInfo("验证单据编号");
                    if (string.IsNullOrEmpty(StockBill.BillCode))
                    {
                        memo.Append("单据编号不能为空;");
                    }
                    else
                    {
                        // A bill code that already exists in the bill table counts as an error, so
                        // codes stay unique.
                        if (sqlContext.db.Queryable<StockBill>().With("WITH(NOLOCK) ").Where(a => a.BillCode == StockBill.BillCode).Any())
                        {
                            memo.Append("单据编号已存在;");
                        }
                    }
                    LogHelper.Default.WriteInfo("验证单据日期");
                    DateTime BillDate = StockBill.BillDate;

                    LogHelper.Default.WriteInfo("验证盘点仓库");
                    if (string.IsNullOrEmpty(StockBill.WhsNO))
                    {
                        memo.Append("盘点仓库不能为空;");
                    }
                    else
                    {
                        // A matched warehouse supplies the header's WhsID, which later checks on
                        // each detail line compare against.
                        WhsModel whsModel = sqlContext.db.Queryable<WhsModel>().With("WITH(NOLOCK) ").First(a => a.WhsNO == StockBill.WhsNO);
                        if (whsModel == null)
                        {
                            memo.Append("盘点仓库不存在;");
                        }
                        else
                        {
                            StockBill.WhsID = whsModel.WhsID;
                        }
                    }

                    LogHelper.Default.WriteInfo("验证部门");
                    EmployeeModel employeeModel;
                    // Without a department code, the department is taken from the employee whose
                    // code equals the handler code.
                    if (string.IsNullOrEmpty(StockBill.DeptCode))
                    {
                        employeeModel = sqlContext.db.Queryable<EmployeeModel>().With("WITH(NOLOCK) ").First(a => a.ElyCode == StockBill.ElyCode);
                        if (employeeModel == null)
                        {
                            memo.Append("未获取到部门;");
                        }
                        else
                        {
                            StockBill.DeptID = employeeModel.DeptId;
                        }
                    }
                    else
                    {
                        // The department code is trimmed before lookup, so surrounding spaces in
                        // the payload do not cause a miss.
                        DeptModel deptModel = sqlContext.db.Queryable<DeptModel>().With("WITH(NOLOCK) ").First(a => a.DeptCode == StockBill.DeptCode.Trim());
                        if (deptModel == null)
                        {
                            memo.Append("部门不存在;");
                        }
                        else
                        {
                            StockBill.DeptID = deptModel.DeptID;
                        }
                    }

                    LogHelper.Default.WriteInfo("验证经手人");
                    // The handler is looked up only when a code is given; the branches below tell
                    // an empty code apart from a code with no matching employee.
                    EmployeeModel ElyID = string.IsNullOrEmpty(StockBill.ElyCode) ? null : sqlContext.db.Queryable<EmployeeModel>().With("WITH(NOLOCK) ").First(a => a.ElyCode == StockBill.ElyCode.Trim());
                    if (string.IsNullOrEmpty(StockBill.ElyCode))
                    {
                        memo.Append("经手人不能为空;");
                    }
                    else if (ElyID == null)
                    {
                        memo.Append("经手人不存在;");
                    }
                    else
                    {
                        StockBill.ElyID = ElyID.ElyID;
                    }

                    LogHelper.Default.WriteInfo("验证制单人");
                    if (string.IsNullOrEmpty(StockBill.CreatorNo))
                    {
                        memo.Append("制单人不能为空;");
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证制单人");
                        // The inner join means the creator must be an employee who also has an
                        // operator record, and the first match supplies the creator ID.
                        List<EmployeeModel> empList = sqlContext.db.Queryable<EmployeeModel, OperatorModel>((em, om) => new JoinQueryInfos(JoinType.Inner, em.ElyID == om.ElyID)).With("WITH(NOLOCK) ")
                            .Where((em, om) => em.ElyCode == StockBill.CreatorNo).ToList();
                        if (empList.Count <= 0)
                        {
                            memo.Append("制单人不存在;");
                        }
                        else
                        {
                            StockBill.Creator = empList[0].ElyID;
                        }
                    }
                    // Header totals start at zero, and the bill is stored as a draft with status
                    // 0, whatever the payload sent.
                    StockBill.BillQty = 0;
                    StockBill.Total = 0;
                    StockBill.CreateTime = DateTime.Now;
                    StockBill.Summary = string.IsNullOrEmpty(StockBill.Summary) ? "" : StockBill.Summary;
                    StockBill.Description = string.IsNullOrEmpty(StockBill.Description) ? "" : StockBill.Description;
                    StockBill.Stt = 0;
                    StockBill.IsDraft = true;
                    LogHelper.Default.WriteInfo("验证盘点单明细");
                    // With an empty detail list, no line checks run and the header alone can be
                    // saved.
                    if (StockBill.StockDetail.Count > 0)
                    {
                        foreach (var item in StockBill.StockDetail)
                        {
                            // Each line gets its own message buffer, so its errors can be reported
                            // together under its goods number.
                            StringBuilder StockDetailmemo = new StringBuilder();
                            LogHelper.Default.WriteInfo("验证商品ID");
                            if (string.IsNullOrEmpty(item.GoodsNo))
                            {
                                StockDetailmemo.Append("商品不能为空;");
                            }
                            else
                            {
                                // The goods ID found here is used by the later cost-method,
                                // date-type, valid-days and barcode lookups on this line.
                                GoodsModel good = sqlContext.db.Queryable<GoodsModel>().First(a => a.GoodsNo == item.GoodsNo);
                                if (good == null)
                                {
                                    StockDetailmemo.Append("商品不存在;");
                                }
                                else
                                {
                                    item.GoodsID = good.GoodsID;
                                }
                            }

                            LogHelper.Default.WriteInfo("验证属性");
                            // Missing property IDs default to 0 before the configuration decides
                            // whether properties are used at all.
                            if (item.Ppt1ID == null)
                            {
                                item.Ppt1ID = 0;
                            }
                            if (item.Ppt2ID == null)
                            {
                                item.Ppt2ID = 0;
                            }
        
                            // The PropertyM setting is read again for each line; when it is absent
                            // or 0, both property IDs are forced to 0 and no property check runs.
                            SysCfgModel isPptM = sqlContext.db.Queryable<SysCfgModel>().With("WITH(NOLOCK) ").First(a => a.CfgName == "PropertyM");
                            
                            if (isPptM == null || isPptM.CfgValue == 0)
                            {
                                item.Ppt1ID = 0;
                                item.Ppt2ID = 0;
                            }
                            else if (isPptM.CfgValue == 1) //商品多属性
                            {
                                // The goods is matched either by its ID written as text or by its
                                // goods number, and its property-group ID decides which branch
                                // applies.
                                int ppt = Convert.ToInt32(sqlContext.db.Queryable<GoodsModel>().With("WITH(NOLOCK) ").Where(a => a.GoodsID.ToString() == item.GoodsNo || a.GoodsNo == item.GoodsNo).Select(a => a.PptGroupID).First());
                                if (ppt == 0)
                                {
                                    // A goods with group 0 has no properties, so any non-zero
                                    // property ID on the line is an error.
                                    if (item.Ppt1ID > 0 || item.Ppt2ID > 0)
                                    {
                                        StockDetailmemo.Append("当前商品未启用属性管理;");
                                    }
                                }
                                else
                                {
                                    var pptGroup = sqlContext.db.Queryable<GoodsPptGroupModel, GoodsModel>((gp, gm) => new JoinQueryInfos(JoinType.Inner, gp.PptGroupID == gm.PptGroupID)).With("WITH(NOLOCK) ").Where((gp, gm) => gm.GoodsID.ToString() == item.GoodsNo || gm.GoodsNo == item.GoodsNo).Select((gp, gm) => new { Ppt1ID = gp.Ppt1ID, Ppt2ID = gp.Ppt2ID }).First();
                                    if (pptGroup != null)
                                    {
                                        // A line is rejected when either property ID differs
                                        // from the group's pair. Both must match to pass.
                                        if (item.Ppt1ID != pptGroup.Ppt1ID || item.Ppt2ID != pptGroup.Ppt2ID)
                                        {
                                            StockDetailmemo.Append("属性值不存在;");
                                        }
                                    }
                                    else
                                    {
                                        StockDetailmemo.Append("属性值不存在;");
                                    }
                                }
                            }

                            LogHelper.Default.WriteInfo("验证仓库");
                            // A line without a warehouse number gets WhsID 0, and the comparison
                            // with the header warehouse is skipped.
                            if (string.IsNullOrEmpty(item.WhsNO))
                            {
                                item.WhsID = 0;
                            }
                            else
                            {
                                // The line's warehouse must resolve to the same ID as the header's
                                // warehouse, otherwise the line is rejected.
                                int WhsID = sqlContext.db.Queryable<WhsModel>().With("WITH(NOLOCK) ").Where(a => a.WhsNO == item.WhsNO).Select(a =>a.WhsID).First();
                                if (WhsID != StockBill.WhsID)
                                {
                                    StockDetailmemo.Append("盘点单明细仓库必须与主表仓库一致;");
                                }
                                else
                                {
                                    item.WhsID = WhsID;
                                }
                            }

                            LogHelper.Default.WriteInfo("验证货位");
                            // Each line first gets the ID of its warehouse's position of type 1;
                            // when no such position exists, this converts to 0.
                            var WhsPtID = sqlContext.db.Queryable<WhsPositionModel>().With("WITH(NOLOCK) ").Where(a => a.WhsPtType == 1 && a.WhsID == item.WhsID).Select(a => a.WhsPtID).First();
                            item.WhsPtID = Convert.ToInt32(WhsPtID);
                            SysCfgModel Whspt = sqlContext.db.Queryable<SysCfgModel>().With("WITH(NOLOCK) ").First(a => a.CfgName == "HasWhsPt");
                            // An explicit position number is checked only when HasWhsPt is 1; a
                            // result of 0 means no position with that number exists in the line's
                            // warehouse.
                            if (Whspt != null && Whspt.CfgValue == 1 && !string.IsNullOrEmpty(item.WhsPtNO))
                            {
                                var WhsPtNO = sqlContext.db.Queryable<WhsPositionModel>().With("WITH(NOLOCK) ").Where(a => a.WhsPtNO == item.WhsPtNO && a.WhsID == item.WhsID).Select(a => a.WhsPtID).First();
                                if (Convert.ToInt32(WhsPtNO) == 0)
                                {
                                    StockDetailmemo.Append("货位与仓库不匹配;");
                                }
                                else
                                {
                                    item.WhsPtID = Convert.ToInt32(WhsPtNO);
                                }
                            }

                            LogHelper.Default.WriteInfo("验证库存数量");
                            // Both stock and counted quantities are required, because the
                            // gain-or-loss quantity below is their difference.
                            if (item.StockQty == null)
                            {
                                StockDetailmemo.Append("库存数量不能为空;");
                            }

                            LogHelper.Default.WriteInfo("验证盘点数量");
                            if (item.CheckQty == null)
                            {
                                StockDetailmemo.Append("盘点数量不能为空;");
                            }

                            // Goods with cost method 1 always get cost price 0 on the line and on
                            // its serials; other goods keep the given price, and a missing price
                            // becomes 0.
                            int? CostMethod = sqlContext.db.Queryable<GoodsModel>().With("WITH(NOLOCK) ").Where(a => a.GoodsID == item.GoodsID).Select(a => a.CostMethod).First();
                            
                            if (CostMethod == 1)
                            {
                                item.CostPrice=0;
                            }
                            else if (item.CostPrice == null)
                            {
                                item.CostPrice = 0;
                            }
                            LogHelper.Default.WriteInfo("验证批号、生产日期、到期日期");
                            // A missing batch number is stored as an empty string.
                            item.BatchNumber = string.IsNullOrEmpty(item.BatchNumber) ? "" : item.BatchNumber;

                            int? dateType = sqlContext.db.Queryable<GoodsModel>().Where(a => a.GoodsID == item.GoodsID).Select(a => a.DateType).First();
                            // With date type 1, both dates are cleared. With types 2 and 3, a
                            // missing production date becomes today. A missing end date becomes
                            // the production date plus the goods' valid days; for example, 30 valid
                            // days counted from it give a date 30 days after it, as yyyy-MM-dd.
                            if (dateType != 0)
                            {
                                if (dateType == 1)
                                {
                                    item.ProductDate = "";
                                    item.EndDate = "";
                                }
                                if (dateType == 2 || dateType == 3)
                                {
                                    // A given production date is parsed and rewritten as
                                    // yyyy-MM-dd, so the end-date arithmetic below parses a known
                                    // format.
                                    item.ProductDate = !string.IsNullOrEmpty(item.ProductDate) ? DateTime.Parse(item.ProductDate).ToString("yyyy-MM-dd") : DateTime.Now.ToString("yyyy-MM-dd");
                                    if (string.IsNullOrEmpty(item.EndDate))
                                    {
                                        int? ValidDays = sqlContext.db.Queryable<GoodsModel>().Where(a => a.GoodsID == item.GoodsID).Select(a => a.ValidDays).First();
                                        item.EndDate = DateTime.Parse(item.ProductDate).AddDays(Convert.ToInt32(ValidDays)).ToString("yyyy-MM-dd");
                                    }
                                }
                            }
                            // The barcode comes from the goods' price row with unit ID 1.
                            item.BarCode = sqlContext.db.Queryable<GoodsPriceModel>().Where(a => a.GoodsID == item.GoodsID && a.UnitID == 1).Select(b => b.BarCode).First();
                            // The gain or loss is counted minus stock quantity; for example, 8
                            // counted against 10 in stock gives -2. It is computed before the
                            // rounding below.
                            item.PLQty = item.CheckQty - item.StockQty;
                            item.Remark = string.IsNullOrEmpty(item.Remark) ? "" : item.Remark;
                            item.IsSelectBatch = true;
                            // Formatting with N4 and parsing the text back rounds to four
                            // decimals; for example, 1234.56789 becomes "1,234.5679" and then
                            // 1234.5679.
                            item.StockQty = decimal.Parse(string.Format("{0:N4}", item.StockQty));
                            item.CheckQty = decimal.Parse(string.Format("{0:N4}", item.CheckQty));
                            item.PLQty = decimal.Parse(string.Format("{0:N4}", item.PLQty));
                            // Cost price keeps eight decimals, unlike the four kept for
                            // quantities.
                            item.CostPrice = decimal.Parse(string.Format("{0:N8}", item.CostPrice));
                            // The first line that has errors adds its messages under its goods
                            // number and ends the loop, so later lines are not checked and its
                            // serials are skipped.
                            if (StockDetailmemo.ToString() != "")
                            {
                                memo.Append("明细表商品编号【" + item.GoodsNo + "】:" + StockDetailmemo.ToString());
                                break;
                            }

                            LogHelper.Default.WriteInfo("验证采购退货单序列号");
                            // Serials are checked only after the line has passed; their errors go
                            // into the shared buffer and also block the save.
                            if (item.StockSerial.Count > 0)
                            {
                                StockDetailmemo = new StringBuilder();
                                foreach (var ser in item.StockSerial)
                                {
                                    LogHelper.Default.WriteInfo("验证序列号");
                                    if (string.IsNullOrEmpty(ser.Serial))
                                    {
                                        StockDetailmemo.Append("序列号不能为空;");
                                    }

                                    LogHelper.Default.WriteInfo("验证成本单价");
                                    // Serial cost follows the line's cost method, so goods with
                                    // cost method 1 always store serial cost 0.
                                    ser.CostPrice = CostMethod == 1 ? 0 : ser.CostPrice;

                                    LogHelper.Default.WriteInfo("处理备注");
                                    ser.Remark = ser.Remark == null ? "" : ser.Remark;
                                    if (StockDetailmemo.ToString() != "")
                                    {
                                        memo.Append("盘点单序列号【" + ser.Serial + "】:" + StockDetailmemo.ToString());
                                    }
                                }
                            }
                        }
                    }
                    // The insert happens only when no header, line or serial check has added a
                    // message.
                    if (string.IsNullOrEmpty(memo.ToString()))
                    {
                        // Header quantity and total are rounded to four and two decimals before
                        // the insert.
                        StockBill.BillQty = decimal.Parse(string.Format("{0:N4}", StockBill.BillQty));
                        StockBill.Total = decimal.Parse(string.Format("{0:N2}", StockBill.Total));
                        // The header insert, the index record and the details share one
                        // transaction, so a failure at any step rolls back all of them.
                        sqlContext.db.BeginTran();
                        // The returned identity becomes the bill number that links the index
                        // record and the detail lines to this header.
                        BillNo = sqlContext.db.Insertable<StockBill>(StockBill).ExecuteReturnIdentity();
                        if (BillNo > 0)
                        {
                            // The optional index record is tied to the new bill number and to bill
                            // type 307, the same type passed with the details below.
                            if (StockBill.IndexDefined != null)
                            {
                                StockBill.IndexDefined.BillNo = BillNo;
                                StockBill.IndexDefined.BillType = 307;
                                sqlContext.db.Insertable(StockBill.IndexDefined).ExecuteCommand();
                            }

                            //保存附表及附表序列号
                            toolPublic.SaveDeteilAndSerial<StockSerialModel>(StockBill.StockDetail, BillNo, 307, "StockSerial");
                        }
                        // The commit follows the detail and serial save, so those rows become
                        // visible together with the header.
                        sqlContext.db.CommitTran();
                        result = ToolHelper.GetResultMsg("", saveSuccess);
                        LogHelper.Default.WriteInfo("保存成功;");
                    }
                    else
                    {
                        // On failure the combined messages are returned with a header prefix, and
                        // BillNo is still 0.
                        result = ToolHelper.GetResultMsg("主表:", memo);
                        sqlContext.db.RollbackTran();
                        LogHelper.Default.WriteInfo("保存失败;");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one raised during the inserts, rolls back the
                // transaction and puts the exception message into the result.
                sqlContext.db.RollbackTran();
                result.Success = false;
                result.Data = "";
                result.Message = ex.Message;
                LogHelper.Default.WriteInfo("保存异常:" + ex.Message);
            }
            // Data is set to the bill number on every path, so it replaces the empty string set in
            // the exception branch.
            result.Data = BillNo;
            return result;
        }
    }
}
