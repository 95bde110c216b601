using System;
using System.Net.Http;
using System.Data.SqlClient;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Web;
using D9App; using D9App.CodeClass;
using System.Security;

namespace D9App.CodeClass.PhoneClass.MethodClass
{
    public partial class D9PhoneRecordClass : PhoneBaseClass
    {
        /// <summary>
        /// DlyAccount请求参数
        /// </summary>
        public class DlyAccountModel
        {
            /// <summary>
            /// 数据库名称
            /// </summary>
            public string DbName { get; set; }
            /// <summary>
            /// D9手机创建的单号
            /// </summary>
            public string D9PhoneCode { get; set; }
            /// <summary>
            /// 登录帐号
            /// </summary>
            public string LoginId { get; set; }
            /// <summary>
            /// 帐号类型
            /// 0、查看自已相关进销存单据和信息
            /// 1、查看全部进销存单据和信息
            /// </summary>
            public string UserTypeID { get; set; }
            /// <summary>
            /// 单据类型
            ///10110-销售订单 10111-促销订单 10210-采购订单 10211-采购入库单 10212-采购退货单 10213-购货退货单 
            ///20110-销售出库单 20111-促销出库 20212-退货入库单 20211-销售退货单 
            ///30110-调拨单 10214-收发货通知单 20113-请求发货单 30711-其它入库单 30712-其它出库单 
            ///40110-报价单 40111-出价单   50810-盘点单
            /// </summary>
            public string BillType { get; set; }
            /// <summary>
            /// 对应已审核的进销存单据ID
            /// </summary>
            public string GraspBillID { get; set; }
        }






        /// <summary>
        /// 商品信息请求参数
        /// </summary>
        public class PTypeInfoModel
        {
            /// <summary>
            /// 数据库名称
            /// </summary>
            public string DbName { get; set; }
            /// <summary>
            /// D9手机创建的单号
            /// </summary>
            public string D9PhoneCode { get; set; }
            /// <summary>
            /// D9手机创建者ID
            /// </summary>
            public string LoginID { get; set; }
            /// <summary>
            /// 帐号类型
            /// </summary>
            public string UserTypeID { get; set; }
            /// <summary>
            /// ID,修改时需传入
            /// </summary>
            public string BillID { get; set; }
            /// <summary>	
            /// 父级ID
            /// </summary>
            public string ParID { get; set; }
            /// <summary>	
            /// 父级编号
            /// </summary>
            public string ParCode { get; set; }
            /// <summary>
            /// 父级名称
            /// </summary>
            public string ParName { get; set; }
            /// <summary>
            /// 品牌
            /// </summary>
            public string Brand { get; set; } = "";
            /// <summary>
            /// 商品编号
            /// </summary>
            public string PTypeCode { get; set; }
            /// <summary>
            /// 商品全名
            /// </summary>
            public string PTypeName { get; set; }
            /// <summary>
            /// 拼音码
            /// </summary>
            public string NamePy { get; set; }
            /// <summary>
            /// 规格
            /// </summary>
            public string Standard { get; set; }
            /// <summary>
            /// 型号
            /// </summary>
            public string Type { get; set; }
            /// <summary>
            /// 产地
            /// </summary>
            public string Area { get; set; }
            /// <summary>
            /// 重量
            /// </summary>
            public string Weight { get; set; }
            /// <summary>
            /// 商品备注
            /// </summary>
            public string Comment { get; set; }
            /// <summary>
            /// 单位列表
            /// </summary>
            public List<UnitList> UnitList { get; set; }
            /// <summary>
            /// 图片列表
            /// </summary>
            public List<ImageList> ImageList { get; set; }
        }
        /// <summary>
        /// 单位信息
        /// </summary>
        public class UnitList
        {
            /// <summary>
            /// 单位ID,修改时有传入
            /// </summary>
            public string UnitID { get; set; }
            /// <summary>
            /// 单位序号
            /// </summary>
            public string UnitNum { get; set; }
            /// <summary>
            /// 单位名称
            /// </summary>
            public string UnitName { get; set; }
            
            /// <summary>
            /// 默认为1，导出时已转为最小辅单位停用的情况
            /// </summary>
            public string UnitRate { get; set; } = "1";

            /// <summary>
            /// 单位条码
            /// </summary>
            public string BarCode { get; set; }
            /// <summary>
            /// 价格列表
            /// </summary>
            public List<PriceData> PriceData { get; set; }
        }
        /// <summary>
        /// 价格信息列表
        /// </summary>
        public class PriceData
        {
            /// <summary>
            /// 价格类型：1采购价，2成本价，3批发价，4会员价，5零售价，6最低价,7促销价，8建议售价
            /// </summary>
            public string PriceType { get; set; }
            /// <summary>
            /// 价格值
            /// </summary>
            public string PriceValue { get; set; }
        }
        /// <summary>
        /// 图片路径
        /// </summary>
        public class ImageList
        {
            /// <summary>
            /// 图片序号
            /// </summary>
            public string ImageNum { get; set; }
            /// <summary>
            /// 传入图片路径
            ///修改商品传入
            ///${D9PathConfig.GoodsImg}+"PTypeCode"+"_"+"ImageNum".jpg
            ///如：http://localhost/data/goods/NB001_0.jpg
            ///传入图片编码串，通过serviceCode来动态接收
            ///如：&Image={编码串}
            ///programCode
            /// </summary>
            public string Image { get; set; }
        }
        /// <summary>
        /// 保存添加单位请求参数
        /// </summary>
        public class SubmitAddUnitModel
        {
            /// <summary>
            /// 数据库名称
            /// </summary>
            public string DbName { get; set; }
            /// <summary>
            /// D9手机创建的单号
            /// </summary>
            public string D9PhoneCode { get; set; }
            /// <summary>
            /// 登录帐号
            /// </summary>
            public string LoginID { get; set; }
            /// <summary>
            /// D9手机创建者ID
            /// </summary>
            public string D9UserID { get; set; }
            /// <summary>
            /// 单位名称
            /// </summary>
            public string UnitName { get; set; }
        }
        /// <summary>
        /// 往来单位信息请求参数
        /// </summary>
        public class BTypeInfoModel
        {
            /// <summary>
            /// 数据库名称
            /// </summary>
            public string DbName { get; set; }
            /// <summary>
            /// D9手机创建的单号
            /// </summary>
            public string D9PhoneCode { get; set; }
            /// <summary>
            /// D9手机创建者ID
            /// </summary>
            public string LoginID { get; set; }
            /// <summary>
            /// 帐号类型
            /// </summary>
            public string UserTypeID { get; set; }
            /// <summary>
            /// ID,修改时需传入
            /// </summary>
            public string BillID { get; set; }
            /// <summary>	
            /// 默认为0
            ///1：员工
            ///2：供应商
            ///3：客户
            ///4：承运商
            ///5：部门
            ///6：银行
            /// </summary>
            public string BTypeTypeId { get; set; }
            /// <summary>	
            /// 父级ID
            /// </summary>
            public string ParID { get; set; }
            /// <summary>	
            /// 父级编号
            /// </summary>
            public string ParCode { get; set; }
            /// <summary>
            /// 父级名称
            /// </summary>
            public string ParName { get; set; }
            /// <summary>
            /// 往来单位编号
            /// </summary>
            public string BTypeCode { get; set; }
            /// <summary>
            /// 往来单位全名
            /// </summary>
            public string BTypeName { get; set; }
            /// <summary>
            /// 拼音码
            /// </summary>
            public string NamePy { get; set; }
            /// <summary>
            /// 销售价格类型
            ///1批充、2会员价、3零售价,默认3
            /// 
            /// </summary>
            public string PriceType { get; set; }
            /// <summary>
            /// 联系人
            /// </summary>
            public string Person { get; set; }
            /// <summary>
            /// 手机
            /// </summary>
            public string Mobile { get; set; }
            /// <summary>
            /// 开户银行
            /// </summary>
            public string BankName { get; set; }
            /// <summary>
            /// 地址
            /// </summary>
            public string Address { get; set; }
            /// <summary>
            /// 经度
            /// </summary>
            public string Longitude { get; set; }
            /// <summary>
            /// 纬度
            /// </summary>
            public string Latitude { get; set; }
            /// <summary>
            /// 备注
            /// </summary>
            public string Comment { get; set; }
            /// <summary>
            /// 区域ID
            /// </summary>
            public string AreaID { get; set; }
            /// <summary>
            /// 固定电话
            /// </summary>
            public string Tel { get; set; }
            /// <summary>
            /// 银行账户
            /// </summary>
            public string BankAcntNo { get; set; }
            /// <summary>
            /// 纳税登记号
            /// </summary>
            public string TaxNo { get; set; }
            /// <summary>
            /// EMAIL
            /// </summary>
            public string Email { get; set; }
            /// <summary>
            /// 回款周期
            /// </summary>
            public string PaidCircle { get; set; } = "0";
            /// <summary>
            /// 付款周期
            /// </summary>
            public string StatementPeriod { get; set; } = "0";
            /// <summary>
            /// 返价期
            /// </summary>
            public string PriceTrack { get; set; } = "0";
            /// <summary>
            /// 最后回款期限
            /// </summary>
            public string PaidDeadline { get; set; } = "0";

        }
        /// <summary>
        /// Request shape for a serial-number product lookup. Being protected, it can only be named
        /// inside D9PhoneRecordClass, its other partial parts and derived classes. No property has
        /// a default, so any field missing from the posted JSON stays null.
        /// </summary>
        protected class BillHeadGetPTypeBySerialRootObject
        {
            /// <summary>
            /// Every member is a string, so numbers and IDs arrive as the text the phone sent. Any
            /// range or format check has to happen where the value is used.
            /// </summary>
            public string DbName { get; set; }
            /// <summary>
            /// Newtonsoft.Json matches incoming keys to property names without regard to case.
            /// Renaming a property therefore changes the key the phone must send, and changing only
            /// its case does not.
            /// </summary>
            public string CodeWord { get; set; }
            public string KTypeID { get; set; }
            /// <summary>
            /// Kept as text like DlyAccountModel.BillType. A numeric code sent without quotes in
            /// the JSON still binds here as its string form.
            /// </summary>
            public string BillType { get; set; }
            /// <summary>
            /// A null or empty value is passed on as it stands, since this shape does no checking
            /// of its own.
            /// </summary>
            public string Serial { get; set; }
        }

        /// <summary>
        /// Request shape for a stock-quantity query over several products. It is protected like the
        /// serial lookup shape. Its item type PTypeList is public, so callers outside the class can
        /// build the list items.
        /// </summary>
        protected class GetPTypeStockQtyRootObject
        {
            public string DbName { get; set; }
            public string LoginID { get; set; }
            /// <summary>
            /// Sits beside KTypeID at the root; neither has a default value.
            /// </summary>
            public string STypeID { get; set; }
            /// <summary>
            /// KTypeID appears both here and on each PTypeList item. Whichever one a caller reads,
            /// the other is still bound from the JSON and is not reconciled with it.
            /// </summary>
            public string KTypeID { get; set; }
            /// <summary>
            /// The property has the same name as its element type, which C# allows. Inside this
            /// class, PTypeList can therefore mean either the list or the type, depending on
            /// context. When the key is absent from the JSON the list stays null rather than empty,
            /// so callers must handle null and a zero-length list separately.
            /// </summary>
            public List<PTypeList> PTypeList { get; set; }
        }
        /// <summary>
        /// One product entry in a GetPTypeStockQtyRootObject list. Nothing in this shape stops
        /// duplicate entries, so the same product ID can appear more than once.
        /// </summary>
        public class PTypeList
        {
            /// <summary>
            /// Per-item value beside the root KTypeID. An item may leave it out, and then it is
            /// null.
            /// </summary>
            public string KTypeID { get; set; }
            public string PTypeID { get; set; }
            /// <summary>
            /// Kept as text like the other IDs. An empty string and a missing key bind differently:
            /// "" versus null.
            /// </summary>
            public string CargoID { get; set; }
        }


        public partial class BillList
        {
            /// <summary>
            /// 部门ID
            /// </summary>
            public string KTypeID_ { get; set; }
            /// <summary>
            /// 单价折扣
            /// </summary>
            public string PDADiscount { get; set; }
            /// <summary>
            /// 金额=单价*数量*单价折扣
            /// </summary>
            public string PDADiscountPrice { get; set; }
            /// <summary>
            /// Lower-case unlike its neighbours. Reading JSON still binds any casing of the key,
            /// but serializing this class writes the key exactly as "stockuniqueid". Whatever
            /// parses the output must expect that spelling.
            /// </summary>
            public string stockuniqueid { get; set; }
            /// <summary>
            /// 不含税单价
            /// </summary>
            public string PDAPrice { get; set; }
            /// <summary>
            /// 辅单位数量
            /// </summary>
            public string PDAQty { get; set; }
            /// <summary>
            /// 商品ID
            /// </summary>
            public string PTypeID_ { get; set; }
            /// <summary>
            /// 商品名称
            /// </summary>
            public string PTypeName { get; set; }
            /// <summary>
            /// 辅单位名称
            /// </summary>
            public string UnitName { get; set; }
            /// <summary>
            /// 辅单位换算率
            /// </summary>
            public string UnitRate { get; set; }
            /// <summary>
            /// 辅单位ID
            /// </summary>
            public string UnitID_ { get; set; }
            /// <summary>
            /// 主单位数量
            /// </summary>
            public string UnitNum { get; set; }
            /// <summary>
            /// 明细类型
            /// 1 - 普通明细 ，
            /// 2 - 组合拆分明细，
            /// 3 - 配件入明细，
            /// 4 - 组合拆分配件明细，
            /// 5 - 产品入明细，
            /// 6 - 商品拆分配件明细
            /// </summary>
            public string DetailType { get; set; }
            /// <summary>
            /// 使用类型
            /// 1-商品，
            /// 2-费用(支出/收入).
            /// 3-固定资产(卡片).
            /// 4-无形资产(卡片).
            /// 5-组合特性类商品.
            /// 6-修理项目类别
            /// </summary>
            public string UsedType { get; set; }
            /// <summary>
            /// 串号/批次
            /// </summary>
            public string Serial { get; set; }
            /// <summary>
            /// 物料定制单号
            /// </summary>
            public string Goodsorder { get; set; }
            /// <summary>
            /// 物料条码
            /// </summary>
            public string Goodsnumber { get; set; }
            /// <summary>
            /// 生产日期
            /// </summary>
            public string Producedate { get; set; }
            /// <summary>
            /// 有效期
            /// </summary>
            public string Validdate { get; set; }
            /// <summary>
            /// 援引单据id
            /// </summary>
            public string OrderID { get; set; }
            /// <summary>
            /// 援引单据code
            /// </summary>
            public string OrderCode { get; set; }
            /// <summary>
            /// 成本单价，辅单位成本价格
            /// </summary>
            public string CostPrice { get; set; }
            /// <summary>
            /// 父商品条码
            /// </summary>
            public string ParBarcode { get; set; }
            /// <summary>
            /// 数量合计，大单位数量+小单位数量*大小单位换算率= 数量总额
            /// </summary>
            public string DistTotal { get; set; }            
            /// <summary>
            /// 库存数
            /// </summary>
            public string StockQty { get; set; }
        }
    }
}
