using System;
using JalleDex.Model.Common;

namespace JalleDex.Model.Enum
{
    /// <summary>
    /// 校验库存和逻辑条件是否符合
    /// </summary>
    public enum PostingEnum
    {
        #region 具体校验相关
        /// <summary>
        /// 单据已存在
        /// </summary>
        单据已存在或已过账 = -10,

        /// <summary>
        /// 账套未激活
        /// </summary>
        账套未激活 = -11,

        /// <summary>
        /// 录单日期小于本期开始日期
        /// </summary>
        单据录单日期小于本期开始日期 = -12,

        /// <summary>
        /// 库存数量不能为负
        /// </summary>
        库存数量不能为负 = -13,

        /// <summary>
        /// 存在金额为0的项目
        /// </summary>
        存在金额为0的项目 = -14,

        /// <summary>
        /// 借贷不等
        /// </summary>
        借贷不相等 = -15,

        /// <summary>
        /// 单据数据超过订单
        /// </summary>
        单据数据超过订单数量 = -16,

        /// <summary>
        /// 退货数量超过原单
        /// </summary>
        退货数据超过原单数量 = -17,

        /// <summary>
        /// 关联单据并未过账
        /// </summary>
        关联单据未归档 = -102,
        #endregion
        #region 错误类型
        /// <summary>
        /// 改变单据状态失败
        /// </summary>
        改变单据状态失败 = 9,

        /// <summary>
        /// 库存金额不能为负
        /// </summary>
        库存金额不能为负 = -1,

        /// <summary>
        /// 商品的序列号已经在库
        /// </summary>
        商品的序列号已经在库 = -4,

        /// <summary>
        /// 请录入成本单价
        /// </summary>
        请录入成本单价 = -5,

        /// <summary>
        /// 商品的序列号数量不等于商品数量
        /// </summary>
        商品的序列号数量不等于商品数量 = -6,

        /// <summary>
        /// 未录入批次或批次已存在
        /// </summary>
        未录入批次或批次已存在 = -7,
        #endregion
    }
    /// <summary>
    /// 包含单据过账消息提示
    /// </summary>
    public enum MessageEnum
    {
        /// <summary>
        /// 保存成功
        /// </summary>
        保存成功 = 0,

        /// <summary>
        /// 过账成功
        /// </summary>
        过账成功 = 1,

        /// <summary>
        /// 提交审核成功
        /// </summary>
        提交审核成功 = 2,

        /// <summary>
        /// 无含义
        /// </summary>
        无 = 3
    }

    /// <summary>
    /// Lists every bill type, with its numeric value set explicitly, so moving members around keeps
    /// their values. Casting a stored number back to BillType depends on those values staying as
    /// they are.
    /// </summary>
    public enum BillType
    {
        /// <summary>
        /// 无
        /// </summary>
        [EnumDescription("", "无", 0)]
        None = 0,

        #region 采购部分
        ///<summary>
        ///采购订单
        ///</summary>
        [EnumDescription("CD", "采购订单", 100)]
        BuyOrderBill = 100,

        ///<summary>
        ///采购入库单
        ///</summary>
        [EnumDescription("CR", "采购入库单", 101)]
        BuyBill = 101,

        ///<summary>
        ///采购退货单
        ///</summary>
        [EnumDescription("CT", "采购退货单", 102)]
        BuyBackBill = 102,
        #endregion

        #region 销售部分
        ///<summary>
        ///销售订单
        ///</summary>
        [EnumDescription("XD", "销售订单", 200)]
        SaleOrderBill = 200,

        ///<summary>
        ///销售出库单
        ///</summary>
        [EnumDescription("XC", "销售出库单", 201)]
        SaleBill = 201,

        ///<summary>
        ///销售退货单
        ///</summary>
        [EnumDescription("XT", "销售退货单", 202)]
        SaleBackBill = 202,
        #endregion

        #region 库存部分
        /// <summary>
        /// 调拨单
        /// </summary>
        [EnumDescription("DB", "同价调拨单", 301)]
        AllotBill = 301,

        /// <summary>
        /// 调价单
        /// </summary>
        [EnumDescription("TJ", "调价单", 302)]
        AdjustPriceBill = 302,

        /// <summary>
        /// 其他入库单
        /// </summary>
        [EnumDescription("QR", "其他入库单", 303)]
        OtherInBill = 303,

        /// <summary>
        /// 其他出库单
        /// </summary>
        [EnumDescription("QC", "其他出库单", 304)]
        OtherOutBill = 304,

        /// <summary>
        /// 生产拆装单
        /// </summary>
        [EnumDescription("CZ", "生产拆装单", 310)]
        AssemblyBill = 310,

        /// <summary>
        /// 报损单
        /// </summary>
        [EnumDescription("BS", "报损单", 305)]
        MinusStockBill = 305,

        /// <summary>
        /// 报溢单
        /// </summary>
        [EnumDescription("BY", "报溢单", 306)]
        PlusStockBill = 306,

        /// <summary>
        /// 盘点单
        /// </summary>
        [EnumDescription("PD", "库存盘点", 307)]
        StockCheckBill = 307,

        /// <summary>
        /// 调拨申请单
        /// </summary>
        [EnumDescription("DS", "调拨申请单", 308)]
        AllotReqBill = 308,

        /// <summary>
        /// 变价调拨单
        /// </summary>
        [EnumDescription("CB", "变价调拨单", 309)]
        AllotDifBill = 309,

        /// <summary>
        /// 生产模版
        /// </summary>
        [EnumDescription("CM", "生产模板", 311)]
        ProduceModelBill = 311,
        #endregion

        #region 财务部分
        /// <summary>
        /// 付款单
        /// </summary>
        [EnumDescription("FK", "付款单", 401)]
        PaymentBill = 401,

        /// <summary>
        /// 收款单
        /// </summary>
        [EnumDescription("SK", "收款单", 402)]
        GatheringBill = 402,

        /// <summary>
        /// 现金费用单
        /// </summary>
        [EnumDescription("XF", "现金费用单", 403)]
        CashBill = 403,

        /// <summary>
        /// 一般费用单
        /// </summary>
        [EnumDescription("FY", "一般费用单", 404)]
        GeneralBill = 404,

        /// <summary>
        /// 其他收入单
        /// </summary>
        [EnumDescription("QS", "其它收入", 405)]
        OtherMoneyBill = 405,

        /// <summary>
        /// 转款单
        /// </summary>
        [EnumDescription("ZK", "转款单", 406)]
        TransfersBill = 406,

        /// <summary>
        /// 应收增加单
        /// </summary>
        [EnumDescription("RZ", "应收增加", 501)]
        ARAddBill = 501,

        /// <summary>
        /// 应收减少单
        /// </summary>
        [EnumDescription("RJ", "应收减少", 502)]
        ARMinusBill = 502,

        /// <summary>
        /// 应付增加单
        /// </summary>
        [EnumDescription("PZ", "应付增加", 503)]
        APAddBill = 503,

        /// <summary>
        /// 应付减少单
        /// </summary>
        [EnumDescription("PJ", "应付减少", 504)]
        APMinusBill = 504,

        /// <summary>
        /// 资金增加单
        /// </summary>
        [EnumDescription("ZZ", "资金增加", 505)]
        InFundsBill = 505,

        /// <summary>
        /// 资金减少单
        /// </summary>
        [EnumDescription("ZJ", "资金减少", 506)]
        OutFundsBill = 506,

        /// <summary>
        /// 采购发票
        /// </summary>
        [EnumDescription("CP", "采购发票", 507)]
        PchInvoiceBill = 507,

        /// <summary>
        /// 销售发票
        /// </summary>
        [EnumDescription("XP", "销售发票", 508)]
        SellInvoiceBill = 508,
        #endregion

        #region 会员
        /// <summary>
        /// 积分兑换单
        /// </summary>
        [EnumDescription("EC", "积分兑换单", 600)]
        ExchangeBill = 600,

        /// <summary>
        /// 积分调整单
        /// </summary>
        [EnumDescription("AD", "积分调整单", 601)]
        AdjustBill = 601,

        /// <summary>
        /// 会员充值单
        /// </summary>
        [EnumDescription("HC", "会员充值单", 602)]
        VipChargeBill = 602,
        #endregion

        #region 其他
        /// <summary>
        /// 期初应付
        /// </summary>
        [EnumDescription("", "期初应付", 999)]
        InitAPBill = 999,

        /// <summary>
        /// 期初应收
        /// </summary>
        [EnumDescription("", "期初应收", 998)]
        InitARBill = 998,
        #endregion

        /// <summary>
        /// 扩展单据
        /// </summary>
        [EnumDescription("", "扩展单据", 1000)]
        ExtBill = 1000
    }
}
