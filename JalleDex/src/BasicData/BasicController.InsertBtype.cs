/*
 * Creates one trading-unit record (BtypeModel) from a POSTed JSON payload. The payload's
 * data.Btype object is turned into the model and checked field by field against the database.
 * Every problem is appended to one semicolon-separated message, lookup codes are resolved to
 * numeric IDs, and missing or out-of-range values are reset to defaults. Only when no message was
 * collected are the unit and its custom-value row inserted, in one transaction on the shared
 * sqlContext.db. The new ID, the collected message or the exception text is returned in a
 * ResultMsg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using Newtonsoft.Json;
using JalleDex.Model.Token;
using JalleDex.Data;
using JalleDex.Log;
using System.Transactions;
using JalleDex.Model.BD.BD_BasicData;
using System.Data;
using Newtonsoft.Json.Linq;

namespace JalleDex.Controllers.BasicData
{
    public partial class BasicController : MasterController
    {
        #region ===========往来单位===========

        [HttpPost]
        public ResultMsg InsertBtype(dynamic data)
        {
            // Collects every validation error so the caller sees all problems at once; any
            // non-empty value here blocks the insert at the end.
            string msg = "";
            ResultMsg msgg = new ResultMsg();
            try
            {
                LogHelper.Default.WriteInfo("开始执行保存往来单位信息");
                LogHelper.Default.WriteInfo("接收参数:" + JsonConvert.SerializeObject(data.data));

                // Round-tripping through JSON turns the dynamic payload node into a typed
                // BtypeModel; properties absent from the payload keep their defaults.
                BtypeModel btype = JsonConvert.DeserializeObject<BtypeModel>(JsonConvert.SerializeObject(data.data.Btype));

                if (btype != null)
                {
                    #region ////验证往来单位编号

                    if (!string.IsNullOrEmpty(btype.BTypeCode))
                    {
                        LogHelper.Default.WriteInfo("验证单位编号");
                        // The WITH(NOLOCK) hint reads the table without taking shared locks, and
                        // this uniqueness check runs before the transaction is opened.
                        if (sqlContext.db.Queryable<BtypeModel>().With("WITH(NOLOCK) ").Where(a => a.BTypeCode == btype.BTypeCode).Any())
                        {
                            msg += "往来单位编号【" + btype.BTypeCode + "】已经存在;";
                        }
                    }
                    else
                    {
                        // An empty code is reported and the uniqueness query is skipped.
                        msg += "单位编号不能为空;";
                    }

                    #endregion

                    #region ////验证往来单位名称是否允许重复
                    if (!string.IsNullOrEmpty(btype.BTypeName))
                    {
                        LogHelper.Default.WriteInfo("验证单位名称");
                        //获取系统配置设置的是否允许往来单位名称重复
                        SysCfgModel sys = sqlContext.db.Queryable<SysCfgModel>().With("WITH(NOLOCK) ")
                            .First(a => a.CfgName == "AllowBtypeRepeat");
                        // Names are checked for duplicates only when the AllowBtypeRepeat row
                        // exists and its value is 0; if that row is absent, a duplicate name is
                        // accepted.
                        if (sys != null && sys.CfgValue == 0)
                        {
                            if (sqlContext.db.Queryable<BtypeModel>().With("WITH(NOLOCK) ").Where(a => a.BTypeName == btype.BTypeName).Any())
                            {
                                msg += "单位名称【" + btype.BTypeName + "】已存在;";
                            }
                        }
                    }
                    else
                    {
                        msg += "单位名称不能为空;";
                    }

                    #endregion

                    #region //单位类型ID

                    if (string.IsNullOrEmpty(btype.BtypeTypeCode))
                    {
                        msg += "单位类型ID不能为空;";
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证单位类型ID");

                        // The type code is resolved to its numeric ID; if several rows share the
                        // code, the first one returned is used.
                        List<int> typelist = sqlContext.db.Queryable<Btype_TypeModel>().With("WITH(NOLOCK) ").Where(a => a.TypeCode == btype.BtypeTypeCode).Select(a => a.BtypeTypeID).ToList();//查询单位类型是否存在
                        if (typelist.Count == 0)
                        {
                            btype.BtypeTypeID = 0;
                            msg += "单位类型ID不存在;";
                        }
                        else
                        {
                            btype.BtypeTypeID = typelist[0];
                        }
                    }

                    #endregion

                    #region //区域ID

                    // An empty area code is allowed and stored as AreaID 0. A non-empty code that
                    // matches no area is also stored as 0, but it adds an error.
                    if (string.IsNullOrEmpty(btype.AreaCode))
                    {
                        btype.AreaID = 0;
                    }
                    else
                    {
                        LogHelper.Default.WriteInfo("验证区域ID");

                        List<int> listarea = sqlContext.db.Queryable<AreaModel>().With("WITH(NOLOCK) ").Where(a => a.AreaNO == btype.AreaCode).Select(a => a.AreaID).ToList();
                        if (listarea.Count == 0)
                        {
                            btype.AreaID = 0;
                            msg += "区域ID不存在;";
                        }
                        else
                        {
                            btype.AreaID = listarea[0];
                        }
                    }

                    #endregion

                    #region ////验证价格等级,最大为20

                    // The level is clamped silently rather than reported: null or 25 both become
                    // 1, while any value up to 20, including 0 or a negative, passes unchanged.
                    if (btype.PriceLvl == null)
                    {
                        btype.PriceLvl = 1;
                    }
                    else if (btype.PriceLvl > 20)
                    {
                        btype.PriceLvl = 1;
                    }

                    #endregion

                    #region ////验证付款周期：只能输入0（不统计）或者（按月）3,（按周）4，（按天）5其中一个选填的

                    // This only clamps: null or 6 become 0, while any value up to 5 is kept at
                    // this step.
                    if (btype.PaidCircle == null)
                    {
                        btype.PaidCircle = 0;
                    }
                    else if (btype.PaidCircle > 5)//付款周期超出范围
                    {
                        btype.PaidCircle = 0;
                    }

                    #endregion

                    #region ////验证账单周期：（按月）2,（按季度）3，（按半年度）4，（按年底）5其中一个

                    // Any value outside 2 to 5 is replaced by 0, so 1 or 6 becomes 0 and 3 stays
                    // 3.
                    if (btype.StatementPeriod == null)
                    {
                        btype.StatementPeriod = 0;
                    }
                    else if (Array.IndexOf(new int[] { 2, 3, 4, 5 }, btype.StatementPeriod) == -1)
                    {
                        btype.StatementPeriod = 0;
                    }

                    #endregion

                    #region ////验证付款截止日:最大28

                    // The deadline becomes 0 when it is null or above 28. A deadline of 0 to 28 is
                    // kept, but PaidCircle is then forced to 0 unless it is 3, 4 or 5. For
                    // example, deadline 15 with cycle 1 keeps the deadline at 15 and sets the
                    // cycle to 0.
                    if (btype.PaidDeadline == null)//付款截止日
                    {
                        btype.PaidDeadline = 0;
                    }
                    else if (btype.PaidDeadline > 28)//付款截止日超出月
                    {
                        btype.PaidDeadline = 0;
                    }
                    else if (btype.PaidCircle != 3 && btype.PaidCircle != 4 && btype.PaidCircle != 5)//如果付款周期不是按月、按周或按天
                    {
                        btype.PaidCircle = 0;
                    }

                    #endregion

                    #region ////验证职员ID

                    // An unknown employee code adds an error and leaves ElyID as received; an
                    // empty code stores 0.
                    if (!string.IsNullOrEmpty(btype.ElyCode))
                    {
                        LogHelper.Default.WriteInfo("验证职员ID");
                        List<int> ely = sqlContext.db.Queryable<EmployeeModel>().With("WITH(NOLOCK) ").Where(a => a.ElyCode == btype.ElyCode).Select(a => a.ElyID).ToList();
                        if (ely.Count == 0)
                        {
                            msg += "职员ID不存在;";
                        }
                        else
                        {
                            btype.ElyID = ely[0];
                        }
                    }
                    else
                    {
                        btype.ElyID = 0;
                    }
                    #endregion

                    #region //默认
                    LogHelper.Default.WriteInfo("验证常规字段");

                    // Optional text fields are turned from null into empty strings before the
                    // insert.
                    btype.BtypeAbbName = btype.BtypeAbbName == null ? "" : btype.BtypeAbbName;//缩略名称

                    btype.Spell = btype.Spell == null ? "" : btype.Spell;//拼音助记符

                    btype.LinkMan = btype.LinkMan == null ? "" : btype.LinkMan;//联系人

                    btype.Tel = btype.Tel == null ? "" : btype.Tel;//固定电话

                    btype.MTel = btype.MTel == null ? "" : btype.MTel;//手机号码

                    btype.Email = btype.Email == null ? "" : btype.Email;//邮箱

                    btype.Adress = btype.Adress == null ? "" : btype.Adress;//通讯地址

                    btype.Bank = btype.Bank == null ? "" : btype.Bank;//开户行

                    btype.BankAcntNo = btype.BankAcntNo == null ? "" : btype.BankAcntNo;//银行账号

                    btype.TaxNo = btype.TaxNo == null ? "" : btype.TaxNo;//税号

                    btype.Remark = btype.Remark == null ? "" : btype.Remark;//备注

                    // New units are stored as active, and both timestamps take the server's local
                    // time.
                    btype.Stt = true;//状态    

                    btype.PriceTrack = btype.PriceTrack == null ? 1 : btype.PriceTrack;//价格追踪

                    btype.CreateDate = DateTime.Now;//创建日期

                    btype.UpdateDate = DateTime.Now;//变更日期
                    #endregion
                }

                if (string.IsNullOrEmpty(msg))
                {
                    LogHelper.Default.WriteInfo("保存基础数据");
                    // The main row and its custom-value row are written in one transaction. Either
                    // both are committed, or the catch block rolls back whatever was written.
                    sqlContext.db.BeginTran();
                    // ExecuteReturnIdentity returns the new row's identity value. That value links
                    // the custom-value row and is sent back to the caller.
                    int ile = sqlContext.db.Insertable<BtypeModel>(btype).ExecuteReturnIdentity();
                    if (ile > 0)
                    {
                        LogHelper.Default.WriteInfo("保存往来单位自定义字段信息");

                        // When the payload carries no custom values, a row with five empty strings
                        // is built so the unit still gets a custom-value row.
                        if (btype.CustomVal == null)
                        {
                            btype.CustomVal = new Btype_CustomValModel();
                            btype.CustomVal.CustVal1 = "";
                            btype.CustomVal.CustVal2 = "";
                            btype.CustomVal.CustVal3 = "";
                            btype.CustomVal.CustVal4 = "";
                            btype.CustomVal.CustVal5 = "";
                        }
                        // BaseID ties the custom-value row to the unit just inserted.
                        btype.CustomVal.BaseID = ile;
                        sqlContext.db.Insertable<Btype_CustomValModel>(btype.CustomVal).ExecuteCommand();

                        sqlContext.db.CommitTran();

                        msgg = ToolHelper.GetResultMsg("", saveSuccess);
                        // Callers receive the new unit's ID in Data.
                        msgg.Data = ile;
                        LogHelper.Default.WriteInfo("保存成功");
                    }
                }
                else
                {
                    // The collected validation message is returned and nothing is written.
                    msgg = ToolHelper.GetResultMsg(msg, none);
                }
            }
            catch (Exception e)
            {
                // Any exception, whether during validation or during the inserts, rolls back the
                // transaction and returns the exception text as the message.
                sqlContext.db.RollbackTran();
                msgg = ToolHelper.GetResultMsg(e.Message, none);
            }
            return msgg;
        }

        #endregion
    }
}
