/*
 * Validates and normalizes a posted Btype record, then saves it, and deletes a Btype record when
 * nothing still uses it. UpdateBtype turns data.data.Btype into a BtypeModel and checks it against
 * the database. It looks up unit-type, area and employee codes to get their IDs, resets
 * out-of-range numeric settings to defaults, and replaces empty text with "". Every problem found
 * is added to one message string. Only when that string stays empty are the main row and its
 * custom-value row updated, both inside one transaction. DeleteBtype asks a stored procedure
 * whether the ID is referenced elsewhere, and if not, removes the row and its BD_Goods_NO rows
 * together.
 */
using JalleDex.Data;
using JalleDex.Log;
using JalleDex.Model.BD.BD_BasicData;
using JalleDex.Model.Token;
using Newtonsoft.Json;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Http;

namespace JalleDex.Controllers.BasicData
{
    public partial class BasicController : MasterController
    {
        /// <summary>
        /// 往来单位保存
        /// </summary>
        [HttpPost]
        public ResultMsg UpdateBtype(dynamic data)
        {
            // Errors are collected here rather than returned at once, so the caller gets every
            // problem in one reply. Whether this builder is empty later decides if anything is
            // saved.
            StringBuilder sbMsg = new StringBuilder();
            ResultMsg result = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行修改往来单位信息");
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));
                // Serializing the dynamic subtree and deserializing it yields a typed model.
                // Properties absent from the request keep their default values, which for the
                // nullable fields checked below is null.
                BtypeModel btype = JsonConvert.DeserializeObject<BtypeModel>(JsonConvert.SerializeObject(data.data.Btype));
                if(btype != null)
                {
                    #region 往来单位信息
                    // A value of 0 counts as missing. The existence query still runs afterwards,
                    // so an ID of 0 normally adds the "not found" message as well.
                    if (btype.BTypeID == null || btype.BTypeID == 0)
                    {
                        sbMsg.Append("往来单位ID不能为空;");
                    }
                    //验证往来单位信息是否存在
                    if(sqlContext.db.Queryable<BtypeModel>().With(SqlWith.NoLock).First(a=>a.BTypeID== btype.BTypeID)==null)
                    {
                        // When the record does not exist, all field checks in the else branch are
                        // skipped, so only the ID messages are reported.
                        sbMsg.Append("未获取到往来单位信息");
                    }
                    else
                    {
                        #region 单位编号
                        if (!string.IsNullOrEmpty(btype.BTypeCode))
                        {
                            LogHelper.Default.WriteInfo("验证单位编号");
                            // The record's own ID is excluded from the search, so resubmitting its
                            // unchanged code is not a conflict.
                            if (sqlContext.db.Queryable<BtypeModel>().With(SqlWith.NoLock).Where(a => a.BTypeID != btype.BTypeID && a.BTypeCode == btype.BTypeCode).Any())
                            {
                                sbMsg.Append("往来单位编号【" + btype.BTypeCode + "】已经存在;");
                            }
                        }
                        else
                        {
                            sbMsg.Append("单位编号不能为空;");
                        }
                        #endregion
                        #region 单位名称
                        if (!string.IsNullOrEmpty(btype.BTypeName))
                        {
                            LogHelper.Default.WriteInfo("验证单位名称");
                            // Duplicate names are rejected only when the AllowBtypeRepeat config
                            // row exists and its value is 0. If the row is missing or holds any
                            // other value, duplicate names are allowed.
                            SysCfgModel sysCfg = sqlContext.db.Queryable<SysCfgModel>().With(SqlWith.NoLock).First(a => a.CfgName == "AllowBtypeRepeat");
                            if (sysCfg != null && sysCfg.CfgValue == 0)
                            {
                                if (sqlContext.db.Queryable<BtypeModel>().With(SqlWith.NoLock).Where(a => a.BTypeID != btype.BTypeID && a.BTypeName == btype.BTypeName).Any())
                                {
                                    sbMsg.Append("单位名称【" + btype.BTypeName + "】已存在;");
                                }
                            }
                        }
                        else
                        {
                            sbMsg.Append("单位名称不能为空;");
                        }
                        #endregion
                        #region 单位类型
                        if (string.IsNullOrEmpty(btype.BtypeTypeCode))
                        {
                            sbMsg.Append("单位类型ID不能为空;");
                        }
                        else
                        {
                            LogHelper.Default.WriteInfo("验证单位类型ID");
                            // When several unit types share the code, the first ID returned is
                            // used.
                            List<int> idList = sqlContext.db.Queryable<Btype_TypeModel>().With(SqlWith.NoLock).Where(a => a.TypeCode == btype.BtypeTypeCode).Select(a => a.BtypeTypeID).ToList();
                            if (idList.Count == 0)
                            {
                                // An unknown code zeroes the ID and also adds an error, so this
                                // value is never saved.
                                btype.BtypeTypeID = 0;
                                sbMsg.Append("单位类型ID不存在;");
                            }
                            else
                            {
                                btype.BtypeTypeID = idList[0];
                            }
                        }
                        #endregion
                        #region 区域编号
                        // Area is optional. An empty code clears AreaID to 0 without an error,
                        // while a non-empty code that matches no area is an error.
                        if (string.IsNullOrEmpty(btype.AreaCode))
                        {
                            btype.AreaID = 0;
                        }
                        else
                        {
                            LogHelper.Default.WriteInfo("验证区域ID");
                            List<int> idList = sqlContext.db.Queryable<AreaModel>().With(SqlWith.NoLock).Where(a => a.AreaNO == btype.AreaCode).Select(a => a.AreaID).ToList();
                            if (idList.Count == 0)
                            {
                                btype.AreaID = 0;
                                sbMsg.Append("区域ID不存在;");
                            }
                            else
                            {
                                btype.AreaID = idList[0];
                            }
                        }
                        #endregion
                        #region 价格
                        // A null level or one above 20 becomes 1. For example, 25 becomes 1, while
                        // 20 or 0 pass through unchanged.
                        if (btype.PriceLvl == null)
                        {
                            btype.PriceLvl = 1;
                        }
                        else if (btype.PriceLvl > 20)
                        {
                            btype.PriceLvl = 1;
                        }
                        #endregion
                        #region 结算日
                        // A null PaidCircle or one above 5 becomes 0. Values from 0 to 5 are kept.
                        if (btype.PaidCircle == null)
                        {
                            btype.PaidCircle = 0;
                        }
                        else if (btype.PaidCircle > 5)
                        {
                            btype.PaidCircle = 0;
                        }
                        #endregion
                        // StatementPeriod is kept only if it is 2, 3, 4 or 5. Anything else,
                        // including 1, is silently reset to 0.
                        if (btype.StatementPeriod == null)
                        {
                            btype.StatementPeriod = 0;
                        }
                        else if (Array.IndexOf(new[] { 2, 3, 4, 5 }, btype.StatementPeriod.Value) == -1)
                        {
                            btype.StatementPeriod = 0;
                        }
                        #region 是否启用价格跟踪
                        // Unlike the settings above, an out-of-range PriceTrack is reported as an
                        // error rather than reset. A null value defaults to 1.
                        if (btype.PriceTrack == null)
                        {
                            btype.PriceTrack = 1;
                        }
                        else if (Array.IndexOf(new[] { 0, 1 }, btype.PriceTrack.Value) == -1)
                        {
                            sbMsg.Append("是否启用价格跟踪只能传入0或1;");
                        }
                        #endregion
                        #region 最迟收付款日
                        // A null deadline or one above 28 becomes 0. When the deadline is kept,
                        // PaidCircle is reset to 0 unless it is 3, 4 or 5. For example, a deadline
                        // of 15 with PaidCircle 2 keeps 15 and sets PaidCircle to 0.
                        if (btype.PaidDeadline == null)
                        {
                            btype.PaidDeadline = 0;
                        }
                        else if (btype.PaidDeadline > 28)
                        {
                            btype.PaidDeadline = 0;
                        }
                        else if (btype.PaidCircle != 3 && btype.PaidCircle != 4 && btype.PaidCircle != 5)
                        {
                            btype.PaidCircle = 0;
                        }
                        #endregion
                        #region 职员编号
                        // The employee is optional and an empty code clears ElyID to 0. An unknown
                        // code adds an error and leaves ElyID as it was sent.
                        if (!string.IsNullOrEmpty(btype.ElyCode))
                        {
                            LogHelper.Default.WriteInfo("验证职员编号");
                            List<int> elyList = sqlContext.db.Queryable<EmployeeModel>().With(SqlWith.NoLock).Where(a => a.ElyCode == btype.ElyCode).Select(a => a.ElyID).ToList();
                            if (elyList.Count == 0)
                            {
                                sbMsg.Append("职员编号不存在;");
                            }
                            else
                            {
                                btype.ElyID = elyList[0];
                            } 
                        }
                        else
                        {
                            btype.ElyID = 0;
                        }
                        #endregion
                        #region 其他字段(传入为空则置为空字符串)
                        // Null or empty text fields are written as "" rather than NULL.
                        btype.BtypeAbbName = string.IsNullOrEmpty(btype.BtypeAbbName) ? "" : btype.BtypeAbbName;
                        btype.Spell = string.IsNullOrEmpty(btype.Spell) ? "" : btype.Spell;
                        btype.LinkMan = string.IsNullOrEmpty(btype.LinkMan) ? "" : btype.LinkMan;
                        btype.Tel = string.IsNullOrEmpty(btype.Tel) ? "" : btype.Tel;
                        btype.MTel = string.IsNullOrEmpty(btype.MTel) ? "" : btype.MTel;
                        btype.Email = string.IsNullOrEmpty(btype.Email) ? "" : btype.Email;
                        btype.Adress = string.IsNullOrEmpty(btype.Adress) ? "" : btype.Adress;
                        btype.Bank = string.IsNullOrEmpty(btype.Bank) ? "" : btype.Bank;
                        btype.BankAcntNo = string.IsNullOrEmpty(btype.BankAcntNo) ? "" : btype.BankAcntNo;
                        btype.TaxNo = string.IsNullOrEmpty(btype.TaxNo) ? "" : btype.TaxNo;
                        // Every save forces Stt to true and stamps UpdateDate with the server's
                        // local time.
                        btype.Stt = true;
                        btype.Remark = string.IsNullOrEmpty(btype.Remark) ? "" : btype.Remark;
                        btype.LinkMan = string.IsNullOrEmpty(btype.LinkMan) ? "" : btype.LinkMan;
                        btype.LinkMan = string.IsNullOrEmpty(btype.LinkMan) ? "" : btype.LinkMan;
                        btype.UpdateDate = DateTime.Now;
                        #endregion
                    }
                    #endregion
                }

                    #region 往来单位自定义字段保存
                    // Custom values are optional. When present, their CustValID must match an
                    // existing Btype_CustomValModel row, and their five values are normalized to
                    // "" like the main fields.
                    if(btype.CustomVal!=null)
                    {
                        if(btype.CustomVal.CustValID==null || btype.CustomVal.CustValID == 0)
                        { 
                            sbMsg.Append("往来单位自定义ID不能为空;");
                        }
                        //验证往来单位自定义ID是否存在
                        if (sqlContext.db.Queryable<Btype_CustomValModel>().With(SqlWith.NoLock).First(a => a.CustValID == btype.CustomVal.CustValID) == null)
                        {
                            sbMsg.Append("未获取到往来单位自定义字段信息");
                        }
                        else
                        {
                            btype.CustomVal.CustVal1 = string.IsNullOrEmpty(btype.CustomVal.CustVal1) ? "" : btype.CustomVal.CustVal1;
                            btype.CustomVal.CustVal2 = string.IsNullOrEmpty(btype.CustomVal.CustVal2) ? "" : btype.CustomVal.CustVal2;
                            btype.CustomVal.CustVal3 = string.IsNullOrEmpty(btype.CustomVal.CustVal3) ? "" : btype.CustomVal.CustVal3;
                            btype.CustomVal.CustVal4 = string.IsNullOrEmpty(btype.CustomVal.CustVal4) ? "" : btype.CustomVal.CustVal4;
                            btype.CustomVal.CustVal5 = string.IsNullOrEmpty(btype.CustomVal.CustVal5) ? "" : btype.CustomVal.CustVal5;
                        }
                    }
                    #endregion

                    // No database writes happen unless every check above passed.
                    if (string.IsNullOrEmpty(sbMsg.ToString()))
                    {
                        LogHelper.Default.WriteInfo("保存基础数据");
                        // The main row and the custom-value row are committed together. The custom
                        // row is updated only when the main update affected at least one row.
                        sqlContext.db.BeginTran();
                        // Boss and CreateDate are left out of the UPDATE so their stored values
                        // are kept.
                        if (sqlContext.db.Updateable(btype).IgnoreColumns(it => new { it.Boss, it.CreateDate }).ExecuteCommand() > 0)
                        {
                            LogHelper.Default.WriteInfo("保存往来单位自定义字段信息");
                            if (btype.CustomVal != null)
                            {
                                // BaseID is left out so this update does not change which main
                                // record the custom row belongs to.
                                sqlContext.db.Updateable(btype.CustomVal).IgnoreColumns(it => new { it.BaseID }).ExecuteCommand();
                            }
                            result = ToolHelper.GetResultMsg("",saveSuccess);
                            sqlContext.db.CommitTran();
                            LogHelper.Default.WriteInfo("保存成功");
                        }
                    }
                    else
                    {
                        result = ToolHelper.GetResultMsg(sbMsg.ToString(), none);
                    }
              
            }
            catch (Exception ex)
            {
                // Any exception, including one from a check, rolls back an open transaction. Its
                // message is returned as the result.
                sqlContext.db.RollbackTran();
                result = ToolHelper.GetResultMsg(ex.Message, none);
            }
            return result;
        }
            /// <summary>
            /// 往来单位删除
            /// </summary>
        [HttpPost]
        public ResultMsg DeleteBtype(dynamic data)
        {
            ResultMsg result = new ResultMsg();
            try
            {
                // The ID is kept as a string and passed as a parameter both to the usage check and
                // to the deletes.
                string BTypeid = data.data.bTypeID.ToString();
                if (string.IsNullOrEmpty(BTypeid))
                {
                    result = JalleDex.Data.ToolHelper.GetResultMsg("往来单位ID不能为空", none);
                    return result;
                }

                // UP_BD_CheckUsed is called with prefix "B" to ask where this ID is referenced.
                // The scalar it returns is inserted into the refusal message.
                var b = sqlContext.db.Ado.UseStoredProcedure().GetScalar("UP_BD_CheckUsed", new { BillID = BTypeid, BillPreFix = "B" });
                // Any non-empty result blocks deletion, and the message names the places that
                // still use the record.
                if (!string.IsNullOrEmpty(b.ToString()))
                {
                    result.Success = false;
                    result.Message = "往来单位在【" + b + "】中被使用，不能删除！";
                    return result;
                }

                    // Both DELETE statements run in one command inside one transaction. The record
                    // and its BD_Goods_NO rows are therefore removed together or not at all.
                    sqlContext.db.BeginTran();
                    sqlContext.db.Ado.ExecuteCommand(@"
                    DELETE FROM BD_Btype WHERE Btypeid=@BTypeID;
                    DELETE FROM BD_Goods_NO WHERE BTypeID=@BTypeID ", new { BTypeID = BTypeid });
                    result.Success = true;
                    result.Message = "删除成功";
                    sqlContext.db.CommitTran();
              
            }
            catch (Exception ex)
            {
                // This path rolls back the open transaction and reports the error text.
                sqlContext.db.RollbackTran();
                result.Success = false;
                result.Message = ex.Message;
            }
            return result;
        }
    }
}
