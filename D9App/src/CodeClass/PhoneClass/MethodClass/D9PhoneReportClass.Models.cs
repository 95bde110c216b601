/*
 * Declares nested parameter models for the phone report queries of D9PhoneReportClass: ledger and
 * reconciliation lists, bill heads, bodies and serial lines, serial and batch stock, sales and
 * order statistics, dashboards, category lists and bill edit checks. Each model is a plain bag of
 * string auto-properties with no constructor, default or check, so dates, row counts, IDs and
 * flags are all held as text. Any parsing or validation therefore belongs to whatever reads the
 * objects. When Newtonsoft.Json fills them with default settings, a property binds to the JSON key
 * of the same name, matched without regard to case, and stays null when the key is missing.
 * Renaming a property therefore changes what a client has to send.
 */
using D9App.CodeClass.PhoneClass.MethodClass;
using D9App.Controllers;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Net.Http;
using System.Net.Sockets;
using System.Web;
using System.Web.Http;
using System.Web.Http.Results;
using System.Web.Security;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    /// <summary>
    /// 报表基础统计类
    /// </summary>
    public partial class D9PhoneReportClass : PhoneBaseClass
    {
         #region 获取业务总账查询列表数据源(线性模式)
        protected partial class GetBTypeAPTotalReportRootObject
        {
            /// <summary>
            /// GetBTypeAPTotalReportRootObject is declared partial, so another declaration of the
            /// same nested type inside D9PhoneReportClass can add properties to it. Unlike most
            /// models here, it carries no DbName or LoginID. CodeWord, like every field, is plain
            /// text, so an empty string and a null reach the reader as two different values.
            /// </summary>
            public string CodeWord { get; set; }                     //编号
            public string ReportType { get; set; }                 //汇总类型
            public string Condition { get; set; }                   //搜索条件
            /// <summary>
            /// BalanceFilterType is a string rather than an enum, so nothing at this level limits
            /// it to a known set of values.
            /// </summary>
            public string BalanceFilterType { get; set; }       //余额过滤类型
        }
        #endregion
        #region 获取往来统计汇总表明细列表数据源
        /// <summary>
        /// Carries DbName, LoginID, D9UserID and D9PhoneCode beside the query filters.
        /// GetBTypeBillGatherListObject below has these same ten properties plus BillCode, but the
        /// two are separate types, so a property added to one does not appear in the other.
        /// </summary>
        protected class GetAPARTotalDetailReportObject
        {
            public string DbName { get; set; }                          //数据库名称
            public string LoginID { get; set; }                         //当前登陆人员ID
            public string D9UserID { get; set; }                        //当前登陆人员用户表ID
            public string BTypeID { get; set; }                         //往来单位ID
            public string D9PhoneCode { get; set; }                  //D9助手识别密钥
            /// <summary>
            /// BeginDate and EndDate are free-form strings. No format, order or range is enforced
            /// here, so an object whose EndDate comes before its BeginDate is still a valid
            /// instance.
            /// </summary>
            public string BeginDate { get; set; }                       //查询起始时间
            public string EndDate { get; set; }                        //查询结束时间
            public string GatherType { get; set; }                     //查询类型
            public string GatherState { get; set; }                    //查询状态
            /// <summary>
            /// CountNub is text too. A value such as "20" has to be parsed into a number before
            /// use, and a non-numeric value is not rejected by this model.
            /// </summary>
            public string CountNub { get; set; }                       //查询条数
        }
        #endregion

        #region 获取单据明细列表(明细列表)
        protected class GetBTypeBillGatherListObject
        {
            public string DbName { get; set; }             //数据库名称
            public string LoginID { get; set; }            //当前登陆人员ID
            public string D9UserID { get; set; }           //当前登陆人员用户表ID
            public string BTypeID { get; set; }            //往来单位ID
            public string D9PhoneCode { get; set; }          //D9助手识别密钥
            public string BeginDate { get; set; }          //查询起始时间
            public string EndDate { get; set; }         //查询结束时间
            public string GatherType { get; set; }         //查询类型
            public string GatherState { get; set; }        //查询状态
            public string CountNub { get; set; }           //查询条数
            /// <summary>
            /// BillCode is the only property that sets this model apart from
            /// GetAPARTotalDetailReportObject. When the JSON has no BillCode key, it stays null.
            /// </summary>
            public string BillCode { get; set; }           //单据编号
        }
        #endregion

        #region 获取往来对账明细表明细列表数据源
        /// <summary>
        /// The entity and partner IDs here end in an underscore (STypeID_, BTypeID_). Under default
        /// Newtonsoft.Json name matching, a client key STypeID does not bind to STypeID_, so the
        /// exact spelling matters. This model adds EditionName and SortID and has no date range.
        /// </summary>
        protected class GetBTypeAPTotalLinearReportRootObject
        {
            public string DbName { get; set; }                  //数据库名称
            public string EditionName { get; set; }             //版本名称
            public string STypeID_ { get; set; }                //实体ID
            public string BTypeID_ { get; set; }                //往来单位ID
            public string CountNub { get; set; }                //查询条数
            public string LoginID { get; set; }                 //当前登陆人员ID 
            public string CodeWord { get; set; }                //查询关键字
            public string SortID { get; set; }                  //排序号
        }
        #endregion

        #region 获取往来分析明细报表明细列表数据源
        /// <summary>
        /// Shares DbName, EditionName, SortID, STypeID_, LoginID and CountNub with the linear
        /// reconciliation model above, and has ATypeID_ in place of BTypeID_. It has no date range
        /// and no keyword field.
        /// </summary>
        protected class GetATypeTotalReportRootObject
        {
            public string DbName { get; set; }                  //数据库名称
            public string EditionName { get; set; }             //版本名称
            public string SortID { get; set; }                  //排序号
            public string STypeID_ { get; set; }                //实体ID
            public string ATypeID_ { get; set; }                //账户类别ID
            public string LoginID { get; set; }                 //当前登陆人员ID 
            public string CountNub { get; set; }                //查询条数
        }
        #endregion

        #region 获取单据账表查询列表数据源
        /// <summary>
        /// The widest model in this file, with 26 string properties for entity, purchase or sale
        /// kind, user type, partner, handler, warehouse, department, product, bill code and state,
        /// comment, two date ranges, tag, prepayment state, sorting and gross-profit options. None
        /// has a default, so a filter the sender leaves out is null rather than an empty string.
        /// </summary>
        protected class GetBillReportOfBillListRootObject
        {
            public string DbName { get; set; }                           //数据库名称
            public string LoginID { get; set; }                          //当前登陆人员ID 
            public string CountNub { get; set; }                         //查询条数
            public string STypeID_ { get; set; }                       //实体ID
            /// <summary>
            /// Because IsBusiness is a string, a JSON number such as 1 is still accepted:
            /// Newtonsoft.Json turns a primitive number into its text form when the target property
            /// is a string.
            /// </summary>
            public string IsBusiness { get; set; }                       //单据类型：进货、销售
            public string UserTypeID { get; set; }                       //当前用户类型
            public string BTypeID_ { get; set; }                         //往来单位ID
            public string ETypeID_ { get; set; }                        //经手人ID
            public string KTypeID_ { get; set; }                         //仓库ID
            public string DTypeID_ { get; set; }                         //部门ID
            public string PTypeID_ { get; set; }                         //商品ID
            public string BillCode { get; set; }                         //单据编号
            public string BillType { get; set; }                      //单据状态ID
            public string Comment { get; set; }                 //备注
            /// <summary>
            /// The two date ranges are independent. BeginDate/EndDate and JHBeginDate/JHEndDate can
            /// each be set without the other, since nothing here links them.
            /// </summary>
            public string BeginDate { get; set; }                 //开单时间过滤开始时间
            public string EndDate { get; set; }                 //开单时间过滤结束时间
            public string JHBeginDate { get; set; }                 //计划交货时间过滤开始时间
            public string JHEndDate { get; set; }                 //计划交货时间过滤结束时间
            public string ZT { get; set; }                 //整单标签
            public string OrderAccountState { get; set; }                     //预收预付ID
            /// <summary>
            /// SortParam and SortType are separate raw strings. Nothing here pairs them, so a
            /// SortType with no SortParam still forms a valid object.
            /// </summary>
            public string SortParam { get; set; }                     //排序列
            public string SortType { get; set; }                      //排序方式
            public string BTypeSearchValue { get; set; }     //往来开启的高级过滤条件 
            public string HasGrossProfit { get; set; }       //往来账有无毛利
            /// <summary>
            /// The lower-case "include" in GrossProfitincludePreferential does not matter for
            /// case-insensitive JSON binding. The word order does matter, and C# code must use this
            /// exact spelling.
            /// </summary>
            public string GrossProfitincludePreferential { get; set; }       //往来账毛利是否含优惠
            public string BackCall { get; set; }       //回调函数，范围后直接执行
        }
        #endregion

        #region 获取单据账表查询列表单据头数据源
        /// <summary>
        /// Names one bill by IsBusiness, BillType and BillNumberID, together with SortID. It has no
        /// LoginID or D9UserID, so nothing in this model says which user is asking.
        /// </summary>
        protected class GetBillReportOfBillHeadRootObject
        {
            public string DbName { get; set; }           //数据库名称
            public string SortID { get; set; }           //排序号
            public string IsBusiness { get; set; }       //单据类型：进货、销售
            public string BillNumberID { get; set; }               //单据号
            public string BillType { get; set; }                //业务类别
        }
        #endregion

        #region 获取单据账表查询列表单据体数据源
        /// <summary>
        /// Has the same four bill key properties as the head model (IsBusiness, SortID, BillType,
        /// BillNumberID), so a head request and a body request for one bill carry the same four
        /// values. It adds CodeWord, CountNub and OrderAccountState.
        /// </summary>
        protected class GetBillReportOfBillBodyRootObject
        {
            public string DbName { get; set; }                    //数据库名称
            public string CodeWord { get; set; }                  //编码ID
            public string IsBusiness { get; set; }                //单据类型：进货、销售
            public string SortID { get; set; }                    //排序号
            public string BillType { get; set; }                  //业务类别
            public string BillNumberID { get; set; }                        //单据号
            public string CountNub { get; set; }                             //查询条数
            public string OrderAccountState { get; set; }          //预收预付ID
        }
        #endregion

        #region 获取序列号单据明细表数据源
        /// <summary>
        /// Extends the same bill key (IsBusiness, BillType, BillNumberID) with DetailID, which
        /// points at a single line within the bill. Like the head and body models, it has no user
        /// field.
        /// </summary>
        protected class GetSerialBillRootObject
        {
            public string DbName { get; set; }                  //数据库名称
            public string CodeWord { get; set; }                //编码ID
            public string IsBusiness { get; set; }              //单据类型：进货、销售
            public string DetailID { get; set; }                //明细ID
            public string BillType { get; set; }                //业务类别
            public string BillNumberID { get; set; }                      //单据号
        }
        #endregion

        #region 获取报价时价追踪表数据源
        /// <summary>
        /// The entity ID keeps its trailing underscore while the product and partner IDs do not. A
        /// client must therefore send STypeID_, but PTypeID and BTypeID without one.
        /// </summary>
        protected class GetPriceTrackOnLineRootObject
        {
            public string DbName { get; set; }                 //数据库名称
            public string PTypeID { get; set; }                //商品ID
            public string BTypeID { get; set; }              //往来单位ID
            public string STypeID_ { get; set; }                //实体ID
            public string CodeWord { get; set; }                //编号或名称
        }
        #endregion

        #region 获取业务人员业绩看板月销售数据
        /// <summary>
        /// Holds only DbName, LoginID and D9UserID. No month or date is part of the model, so a
        /// month cannot be chosen through this object.
        /// </summary>
        protected class GetUserMonthSaleMainDataRootObject
        {
            public string DbName { get; set; } // 数据库名称
            public string LoginID { get; set; } // 当前登陆人员登陆ID
            public string D9UserID { get; set; } // 当前登陆人员用户表ID
        }
        #endregion

        #region 获取往来看板金额统计
        protected class GetBTypeARAPTotalBalanceRootObject
        {
            public string DbName { get; set; } // 数据库名称
            public string LoginID { get; set; } // 当前登陆人员登陆ID
            /// <summary>
            /// BTypeIDs holds several partner IDs in one string. This type does not fix a
            /// separator, and an empty string is a different value from null.
            /// </summary>
            public string BTypeIDs { get; set; } // 往来ID
        }
        #endregion

        #region 商品销售统计报表(线性模式)
        /// <summary>
        /// GetPTypeSaleReportRootObject, GetBTypeSaleReportRootObject and
        /// GetEmployeeSaleReportRootObject have identical property sets: entity, warehouse,
        /// product, partner, handler, date range, sort and count. They are separate types, so a
        /// field added to one has to be added to the others by hand if their inputs are to stay
        /// alike.
        /// </summary>
        protected class GetPTypeSaleReportRootObject
        {
            public string DbName { get; set; }               //数据库名称
            public string LoginID { get; set; }              //当前用户

            public string STypeID { get; set; }              //实体
            public string KTypeID { get; set; }              //仓库
            public string PTypeID { get; set; }              //商品
            public string BTypeID { get; set; }              //往来
            public string ETypeID { get; set; }              //经手人
            public string BeginDate { get; set; }            //开始时间
            public string EndDate { get; set; }              //截至时间
            public string SortParam { get; set; }            //排序方式
            /// <summary>
            /// SortType is free text. Nothing here limits it to the DESC and ASC named in its
            /// comment, and an unset value is null.
            /// </summary>
            public string SortType { get; set; }             //排序(DESC,ASC)
            public string CountNub { get; set; }             //记录条数   

        }
        #endregion
        #region 往来单位销售统计报表(线性模式)
        /// <summary>
        /// Same twelve properties as GetPTypeSaleReportRootObject, in the same order.
        /// </summary>
        protected class GetBTypeSaleReportRootObject
        {
            public string DbName { get; set; }               //数据库名称
            public string LoginID { get; set; }              //当前用户

            public string STypeID { get; set; }              //实体
            public string KTypeID { get; set; }              //仓库
            public string PTypeID { get; set; }              //商品
            public string BTypeID { get; set; }              //往来
            public string ETypeID { get; set; }              //经手人
            public string BeginDate { get; set; }            //开始时间
            public string EndDate { get; set; }              //截至时间
            public string SortParam { get; set; }            //排序方式
            public string SortType { get; set; }             //排序(DESC,ASC)
            public string CountNub { get; set; }             //记录条数   
        }
        #endregion
        #region 业务员销售统计报表(线性模式)
        /// <summary>
        /// Third copy of the same twelve-property sales filter shape.
        /// </summary>
        protected class GetEmployeeSaleReportRootObject
        {
            public string DbName { get; set; }               //数据库名称
            public string LoginID { get; set; }              //当前用户

            public string STypeID { get; set; }              //实体
            public string KTypeID { get; set; }              //仓库
            public string PTypeID { get; set; }              //商品
            public string BTypeID { get; set; }              //往来
            public string ETypeID { get; set; }              //经手人
            public string BeginDate { get; set; }            //开始时间
            public string EndDate { get; set; }              //截至时间
            public string SortParam { get; set; }            //排序方式
            public string SortType { get; set; }             //排序(DESC,ASC)
            public string CountNub { get; set; }             //记录条数   

        }
        #endregion
        #region 获取列表销售明细报表
        /// <summary>
        /// Same filters as the three sales summary models but without SortParam and SortType, so
        /// this model carries no ordering request.
        /// </summary>
        protected class GetSaleDetailReportRootObject
        {
            public string DbName { get; set; }               //数据库名称
            public string LoginID { get; set; }              //当前用户
            public string STypeID { get; set; }              //实体
            public string KTypeID { get; set; }              //仓库
            public string PTypeID { get; set; }              //商品
            public string BTypeID { get; set; }              //往来
            public string ETypeID { get; set; }              //经手人
            public string BeginDate { get; set; }            //开始时间
            public string EndDate { get; set; }              //截至时间
            public string CountNub { get; set; }             //记录条数   
        }
        #endregion
        #region 获取序列号库存报表
        /// <summary>
        /// Adds lot filters to the entity, warehouse and product trio: batch GoodsNumber,
        /// ProduceDate, ValidDate and location CargoID. ProduceDate and ValidDate are strings like
        /// every other date here, so their format is set by the sender, not by this type.
        /// </summary>
        protected class GetSerialStockRootObject
        {
            public string DbName { get; set; }               //数据库名称
            public string LoginID { get; set; }              //当前用户
            public string STypeID { get; set; }              //实体
            public string KTypeID { get; set; }              //仓库
            public string PTypeID { get; set; }              //商品
            public string GoodsNumber { get; set; }         //输入批次
            public string ProduceDate { get; set; }         //生产日期
            public string ValidDate { get; set; }           //输入有效期
            public string CargoID { get; set; }             //输入货位
            public string CountNub { get; set; }            //记录条数
        }
        #endregion

        #region 获取批次号为空报表
        /// <summary>
        /// The serial stock model above without GoodsNumber, ProduceDate and ValidDate. It keeps
        /// CargoID as the only location filter.
        /// </summary>
        protected class GetGoodsNumberRootObject
        {
            public string DbName { get; set; }               //数据库名称
            public string LoginID { get; set; }              //当前用户
            public string STypeID { get; set; }              //实体
            public string KTypeID { get; set; }              //仓库
            public string PTypeID { get; set; }              //商品
            public string CargoID { get; set; }             //输入货位
            public string CountNub { get; set; }            //记录条数
        }
        #endregion

        #region 获取序列号追踪报表
        /// <summary>
        /// Shares its region title with GetSerialTrackReportRootObject below, but not its fields.
        /// This one filters by CargoID and GoodsNumber, the other by a BeginDate/EndDate range.
        /// Both take a Serial, and neither has the other's filters.
        /// </summary>
        protected class GetSerialStockReportRootObject
        {
            public string DbName { get; set; }      //数据库名称
            public string LoginID { get; set; }     //当前用户
            public string STypeID { get; set; }     //实体
            public string KTypeID { get; set; }     //仓库
            public string PTypeID { get; set; }     //商品
            public string CargoID { get; set; }     //输入货位
            public string GoodsNumber { get; set; } //批次号
            public string Serial { get; set; }      //序列号
            public string CountNub { get; set; }    //记录条数
        }
        #endregion
        #region 获取序列号追踪报表
        protected class GetSerialTrackReportRootObject
        {
            public string DbName { get; set; }      //数据库名称
            public string LoginID { get; set; }     //当前用户
            public string STypeID { get; set; }     //实体
            public string BeginDate { get; set; }   //开始日期
            public string EndDate { get; set; }     //截至日期
            public string KTypeID { get; set; }     //仓库
            public string PTypeID { get; set; }     //商品
            /// <summary>
            /// Serial is plain text. No length or pattern is checked at this level.
            /// </summary>
            public string Serial { get; set; }      //序列号
            public string CountNub { get; set; }    //记录条数
        }
        #endregion


        #region 单据汇总[开单页查收退款预收预付余](具备动态单据的功能)
        /// <summary>
        /// Public, unlike most models here, so code outside D9PhoneReportClass can name it as
        /// D9PhoneReportClass.GetBillGatherDataRootObject. It names a bill by IsBusiness, BillType
        /// and BillNumberID and adds IfEditBill. LoginID and D9UserID have the same comment but are
        /// distinct properties that can hold different values.
        /// </summary>
        public class GetBillGatherDataRootObject
        {
            public string DbName { get; set; }      //数据库名称
            public string LoginID { get; set; }     //当前用户
            public string D9UserID { get; set; }     //当前用户
           
            public string IsBusiness { get; set; }     //进货1 销售2
            public string BillType { get; set; }      //业务类别
            public string BillNumberID { get; set; }      //单据号
            /// <summary>
            /// IfEditBill is a string flag, so values such as "1", "true" and "True" are all
            /// distinct strings. This type does not say which of them means set.
            /// </summary>
            public string IfEditBill { get; set; }    //是否编辑单据
        }
        #endregion

        #region 进销存看板(我的销售)接口
        /// <summary>
        /// GetMainBoardOfMySaleReportObject and GetMainBoardOfSaleTrendReportObject have the same
        /// four properties. DateType is their only filter and is free text.
        /// </summary>
        protected class GetMainBoardOfMySaleReportObject
        {
            public string DbName { get; set; }      //数据库名称
            public string LoginID { get; set; }     //当前用户
            public string D9UserID { get; set; }     //当前用户
            public string DateType { get; set; }    //日期类型
        }
        #endregion
        #region 进销存看板(销售趋势)接口
        protected class GetMainBoardOfSaleTrendReportObject
        {
            public string DbName { get; set; }      //数据库名称
            public string LoginID { get; set; }     //当前用户
            public string D9UserID { get; set; }     //当前用户
            public string DateType { get; set; }    //日期类型
        }
        #endregion

        #region 往来应收应付余合计
        /// <summary>
        /// Carries only DbName, LoginID and D9UserID. No partner, date or entity filter is part of
        /// it.
        /// </summary>
        protected class GetMainBoardOfARAPTotalReportObject
        {
            public string DbName { get; set; }      //数据库名称
            public string LoginID { get; set; }     //当前用户
            public string D9UserID { get; set; }     //当前用户
        }
        #endregion

        /// <summary>
        /// 获取营业日报表
        /// </summary>
        protected class GetBusinessDayReportObject
        {
            /// <summary>
            /// Carries D9PhoneCode with the identity fields and one BeginDate/EndDate pair. It has
            /// no CountNub, so nothing in this model bounds the number of rows.
            /// </summary>
            public string DbName { get; set; }      //数据库名称
            public string D9PhoneCode { get; set; } //D9助手识别密钥
            public string LoginID { get; set; }     //当前用户
            public string D9UserID { get; set; }     //当前用户

            public string BeginDate { get; set; }   //开始时间
            public string EndDate { get; set; }   //结束时间
        }


        #region 往来类别查询列表数据源
        /// <summary>
        /// GetBTypeClassListModel and GetPTypeClassListModel have the same seven properties. ParID,
        /// Condition and CountNub are their only query inputs beyond identity.
        /// </summary>
        protected class GetBTypeClassListModel
        {
            public string DbName { get; set; }           //数据库名称
            public string D9PhoneCode { get; set; }      //D9助手识别密钥
            public string LoginID { get; set; }          //当前登陆人员ID 
            public string D9UserID { get; set; }         //当前登陆人员ID 
            public string ParID { get; set; }            //父级ID
            public string Condition { get; set; }       //搜索条件
            public string CountNub { get; set; }         //单次获取记录条数
        }
        #endregion

        #region 商品类别查询列表数据源
        protected class GetPTypeClassListModel
        {
            public string DbName { get; set; }           //数据库名称
            public string D9PhoneCode { get; set; }      //D9助手识别密钥
            public string LoginID { get; set; }          //当前登陆人员ID 
            public string D9UserID { get; set; }         //当前登陆人员ID 
            public string ParID { get; set; }            //父级ID
            public string Condition { get; set; }       //搜索条件
            public string CountNub { get; set; }         //单次获取记录条数
        }
        #endregion

        #region 订单商品统计
        /// <summary>
        /// GetOrderReportOfPTypeObject, GetOrderReportOfBTypeObject and GetOrderReportOfETypeObject
        /// are public and share the same fourteen properties. HasUserOver appears in these three
        /// models only.
        /// </summary>
        public class GetOrderReportOfPTypeObject
        {
            public string DbName { get; set; }               //数据库名称
            public string LoginID { get; set; }              //当前用户
            public string STypeID { get; set; }              //实体

            public string D9UserID { get; set; }              //当前用户
            public string BeginDate { get; set; }            //开始时间
            public string EndDate { get; set; }              //截至时间
            public string BTypeID { get; set; }              //往来
            public string KTypeID { get; set; }              //仓库

            public string ETypeID { get; set; }              //经手人
            public string PTypeID { get; set; }              //商品
            public string HasUserOver { get; set; }
            public string SortParam { get; set; }            //排序方式
            public string SortType { get; set; }             //排序(DESC,ASC)
            public string CountNub { get; set; }             //记录条数
        }
        #endregion

        #region 订单往来统计
        /// <summary>
        /// Same fourteen-property shape as GetOrderReportOfPTypeObject. As a separate type, it does
        /// not change when that one changes.
        /// </summary>
        public class GetOrderReportOfBTypeObject
        {
            public string DbName { get; set; }               //数据库名称
            public string LoginID { get; set; }              //当前用户
            public string STypeID { get; set; }              //实体

            public string D9UserID { get; set; }              //当前用户
            public string BeginDate { get; set; }            //开始时间
            public string EndDate { get; set; }              //截至时间
            public string BTypeID { get; set; }              //往来
            public string KTypeID { get; set; }              //仓库

            public string ETypeID { get; set; }              //经手人
            public string PTypeID { get; set; }              //商品
            public string HasUserOver { get; set; }
            public string SortParam { get; set; }            //排序方式
            public string SortType { get; set; }             //排序(DESC,ASC)
            public string CountNub { get; set; }             //记录条数
        }
        #endregion

        #region 订单经手人统计
        /// <summary>
        /// Third copy of the order statistics shape, again with HasUserOver and the same sort and
        /// count fields.
        /// </summary>
        public class GetOrderReportOfETypeObject
        {
            public string DbName { get; set; }               //数据库名称
            public string LoginID { get; set; }              //当前用户
            public string STypeID { get; set; }              //实体

            public string D9UserID { get; set; }              //当前用户
            public string BeginDate { get; set; }            //开始时间
            public string EndDate { get; set; }              //截至时间
            public string BTypeID { get; set; }              //往来
            public string KTypeID { get; set; }              //仓库

            public string ETypeID { get; set; }              //经手人
            public string PTypeID { get; set; }              //商品
            public string HasUserOver { get; set; }
            public string SortParam { get; set; }            //排序方式
            public string SortType { get; set; }             //排序(DESC,ASC)
            public string CountNub { get; set; }             //记录条数
        }
        #endregion

        #region 抓取单据列表基本信息并获取编辑权限
        /// <summary>
        /// Combines D9PhoneCode and the identity fields with the bill key IsBusiness, BillType and
        /// BillNumberID. One request therefore carries both the current user and the bill, and the
        /// key matches the one used by the bill head and body models.
        /// </summary>
        protected class GetGraspBillBaseInfoPermissionModel
        {
            public string DbName { get; set; }           //数据库名称
            public string D9PhoneCode { get; set; }      //D9助手识别密钥
            public string LoginID { get; set; }          //当前登陆人员ID 
            public string D9UserID { get; set; }         //当前登陆人员ID 
            public string IsBusiness { get; set; }
            public string BillType { get; set; }
            public string BillNumberID { get; set; }
        }
        #endregion

        #region 订单来电核销列表
        /// <summary>
        /// Identifies bills by BillID and BillCode rather than BillNumberID. Like
        /// GetBillReportOfBillListRootObject, it keeps both a bill-date and a delivery-date range.
        /// BTypeCondition is a text filter kept separately from the BTypeID key.
        /// </summary>
        protected class GetOrderCallListModel
        {
            public string DbName { get; set; }           //数据库名称
            public string LoginID { get; set; }          //当前登陆人员ID 
            public string STypeID { get; set; }   //实体ID
            public string D9UserID { get; set; }         //当前登陆人员ID 
            public string BillType { get; set; }

            public string BeginDate { get; set; }         //开单开始时间
            public string EndDate { get; set; }         //开单结束时间
            public string JHBeginDate { get; set; }         //交货开始时间
            public string JHEndDate { get; set; }         //交货结束时间
            public string BTypeID { get; set; }
            public string DTypeID { get; set; }

            public string ETypeID { get; set; }
            public string PTypeID { get; set; }
            public string BillCode { get; set; }
            public string BillID { get; set; }
            public string BTypeCondition { get; set; }
            public string Comment { get; set; }

            public string CountNub { get; set; }         //单次获取记录条数
        }
        #endregion

        #region 订单来电核销单据子体信息
        /// <summary>
        /// Narrows the order call list to one bill through BillType and BillID, with no date
        /// filters and no row count.
        /// </summary>
        protected class GetOrderCallBodyListModel
        {
            public string DbName { get; set; }           //数据库名称
            public string LoginID { get; set; }          //当前登陆人员ID 
            public string STypeID { get; set; }   //实体ID
            public string D9UserID { get; set; }         //当前登陆人员ID 
            public string BillType { get; set; }
            public string BillID { get; set; }
        }
        #endregion


        #region 单据修改前校验
        /// <summary>
        /// Same bill key as GetOrderCallBodyListModel (BillType, BillID) plus D9PhoneCode, but
        /// without STypeID.
        /// </summary>
        protected class BillVerifyEditableModel
        {
            public string DbName { get; set; }           //数据库名称
            public string D9PhoneCode { get; set; }      //D9助手识别密钥
            public string LoginID { get; set; }          //当前登陆人员ID 
            public string D9UserID { get; set; }         //当前登陆人员ID 
            public string BillType { get; set; }
            public string BillID { get; set; }
        }
        #endregion

        /// <summary>
        /// Public model holding both sides of an edit, BillIDBeforeEdit and BillIDAfterEdit, with
        /// BillType and BillCode. It has no LoginID, D9UserID or D9PhoneCode.
        /// </summary>
        public class PubEditCheck
        {
            public string DbName { get; set; }
            public string BillIDBeforeEdit { get; set; }
            public string BillIDAfterEdit { get; set; }     //编辑完成的新增单据

            public string BillType { get; set; }
            public string BillCode { get; set; }
            /// <summary>
            /// checktype is the only lower-case property name in this file. With case-insensitive
            /// JSON binding, a CheckType key still fills it, but C# code must use this exact
            /// spelling. Its values are compared as strings, so "1" and " 1" differ.
            /// </summary>
            public string checktype { get; set; }                                                       //1编辑继续2编辑传颠
        }

        #region 新增单据成功后删除原单据
        /// <summary>
        /// Carries the same BillType, BillCode, BillIDBeforeEdit and BillIDAfterEdit as
        /// PubEditCheck, plus the identity fields and D9PhoneCode. With default Newtonsoft.Json
        /// settings, which skip unmatched keys, one JSON body with all these keys can fill either
        /// type.
        /// </summary>
        protected class BillDeleteByAfterEditModel
        {
            public string DbName { get; set; }//数据库名称
            public string D9PhoneCode { get; set; }//D9助手识别密钥
            public string LoginID { get; set; }//当前登陆人员ID 
            public string D9UserID { get; set; }//当前登陆人员ID 
            public string BillType { get; set; }
            public string BillCode { get; set; }
            public string BillIDBeforeEdit { get; set; }
            public string BillIDAfterEdit { get; set; }
        }
        #endregion
        #region 获取商品历史销售报表
        /// <summary>
        /// Filters by partner BTypeID and date range only, with sort and count. No product or
        /// entity ID is part of this model.
        /// </summary>
        protected class GetPTypeHistorySaleReportObject
        {
            public string DbName { get; set; }               //数据库名称
            public string D9PhoneCode { get; set; }          //D9助手识别密钥
            public string LoginID { get; set; }              //当前用户
            public string D9UserID { get; set; }              //当前用户
            public string BTypeID { get; set; }              //往来
            public string BeginDate { get; set; }            //开始时间
            public string EndDate { get; set; }              //截至时间
            public string SortParam { get; set; }            //排序方式
            public string SortType { get; set; }             //排序(DESC,ASC)
            public string CountNub { get; set; }             //记录条数
        }
        #endregion

        #region 获取商品成本价并返回给手机端商品详情页赋值
        /// <summary>
        /// The list property PTypeList has the same name as its element type, which C# allows. The
        /// name PTypeList can therefore mean the property or the nested class depending on where it
        /// is used. The list is null when not supplied, and an empty list is a separate case.
        /// </summary>
        protected class GetGetPTypeStockCostPriceObject
        {
            public string DbName { get; set; }               //数据库名称
            public string D9PhoneCode { get; set; }          //D9助手识别密钥
            public string LoginID { get; set; }              //当前用户
            public string D9UserID { get; set; }              //当前用户
            public List<PTypeList> PTypeList { set; get; }   //商品列表
        }

        /// <summary>
        /// Public element type for that list, with one warehouse and product pair per entry. The
        /// same product can appear under several warehouses, and nothing here removes duplicate
        /// pairs.
        /// </summary>
        public class PTypeList
        {
            public string KTypeID { get; set; }      //仓库ID
            public string PTypeID { get; set; }      //商品ID
        }
        #endregion

        #region 获取单据自定义下拉框窗体数据源
        /// <summary>
        /// Selects a bill type, a custom drop-down category (DefinedType) and a field code
        /// (DefinedDataField). All three are strings, so a missing one is null.
        /// </summary>
        protected class GetBillDefinedConfigDropDownItemsObject
        {
            public string DbName { get; set; }           //数据库名称
            public string D9PhoneCode { get; set; }      //D9助手识别密钥
            public string LoginID { get; set; }          //当前登陆人员ID 
            public string D9UserID { get; set; }         //当前登陆人员ID 
            public string BillType { get; set; }     //单据类别
            public string DefinedType { get; set; }        //自定义下拉类别
            public string DefinedDataField { get; set; }   //自定义下拉的代码ID
        }
        #endregion

        #region 获取商品最后一次采价
        /// <summary>
        /// Holds identity, D9PhoneCode and a single PTypeID, with no partner, entity or date
        /// filter.
        /// </summary>
        protected class GetPTypeLastPriceTrackModel
        {
            public string DbName { get; set; }           //数据库名称
            public string D9PhoneCode { get; set; }      //D9助手识别密钥
            public string LoginID { get; set; }          //当前登陆人员ID 
            public string D9UserID { get; set; }         //当前登陆人员ID 
            public string PTypeID { get; set; }  //商品Id
        }
        #endregion

        #region 获取账户类别明细报表数据源
        /// <summary>
        /// Pairs one ATypeID with a date range, sort and count. SortType is declared before
        /// SortParam here. This has no effect on JSON binding, since Newtonsoft.Json matches
        /// properties by name, not by position.
        /// </summary>
        protected class GetATypeDetailReportModel
        {
            public string DbName { get; set; }           //数据库名称
            public string D9PhoneCode { get; set; }      //D9助手识别密钥
            public string LoginID { get; set; }          //当前登陆人员ID 
            public string D9UserID { get; set; }         //当前登陆人员ID 
            public string ATypeID { get; set; }  //账户类别ID
            public string BeginDate { get; set; }         //开始时间
            public string EndDate { get; set; }          //结束时间
            public string SortType { get; set; }         //排序方式
            public string SortParam { get; set; }         //排序参数
            public string CountNub { get; set; }         //单次获取记录条数
        }
        #endregion

        #region 获取资金类单据账表查询列表数据源
        /// <summary>
        /// Same fields as GetATypeDetailReportModel without ATypeID. It keeps the same date range,
        /// sort and count inputs.
        /// </summary>
        protected class GetExpenseReportModel
        {
            public string DbName { get; set; }           //数据库名称
            public string D9PhoneCode { get; set; }      //D9助手识别密钥
            public string LoginID { get; set; }          //当前登陆人员ID 
            public string D9UserID { get; set; }         //当前登陆人员ID 
            public string BeginDate { get; set; }         //开始时间
            public string EndDate { get; set; }          //结束时间
            public string SortType { get; set; }         //排序方式
            public string SortParam { get; set; }         //排序参数
            public string CountNub { get; set; }         //单次获取记录条数
        }
        #endregion

        #region 获取虚拟库存数量
        /// <summary>
        /// Entity, warehouse and product filters with NotZero, sort and count. It has no D9UserID
        /// or D9PhoneCode.
        /// </summary>
        protected class GetVirtualStockReportModel
        {
            public string DbName { get; set; }           //数据库名称
            public string LoginID { get; set; }          //当前登陆人员ID 
            public string STypeID { get; set; }          //实体ID
            public string KTypeID { get; set; }          //仓库ID
            public string PTypeID { get; set; }          //商品ID
            /// <summary>
            /// NotZero is a text flag, so any string is accepted here. A missing value stays null
            /// rather than meaning no.
            /// </summary>
            public string NotZero { get; set; }         //是否检测批次大于0
            public string SortType { get; set; }         //排序方式
            public string SortParam { get; set; }         //排序参数
            public string CountNub { get; set; }         //单次获取记录条数
        }
        #endregion
    }
}
