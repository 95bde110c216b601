using JalleDex.Model.Common;

namespace JalleDex.Model.Enum
{
    /// <summary>
    /// 审核规则项（SS_AuditStepReason.ItemsID）；说明文字为审核原因模板
    /// </summary>
    public enum AuditItem
    {
        /// <summary>
        /// Code is empty on every item, and Value repeats the enum value.
        /// </summary>
        [EnumDescription("", "单据需要审核", 0)]
        DEF = 0,

        /// <summary>
        /// Text is a string.Format template. AbovePrice and BelowPrice take four arguments, and the
        /// other items take at most one.
        /// </summary>
        [EnumDescription("", "商品【{0}】单价{1}高于{2}{3}", 1)]
        AbovePrice = 1,

        [EnumDescription("", "单据金额{0}在审核金额范围内", 2)]
        TotalLimit = 2,

        [EnumDescription("", "付款金额达到{0}", 3)]
        PTotalUBound = 3,

        [EnumDescription("", "收款金额达到{0}", 4)]
        GTotalUBound = 4,

        [EnumDescription("", "单据金额达到{0}", 5)]
        TotalUBound = 5,

        [EnumDescription("", "单据含有赠品", 6)]
        HasGift = 6,

        [EnumDescription("", "商品【{0}】售价不高于成本价", 7)]
        BelowCost = 7,

        [EnumDescription("", "往来单位没有交易记录", 8)]
        NotDeal = 8,

        [EnumDescription("", "商品【{0}】单价{1}低于{2}{3}", 9)]
        BelowPrice = 9,

        [EnumDescription("", "商品【{0}】单价低于往来单位价格等级", 10)]
        BelowBPrice = 10
    }

    /// <summary>
    /// 单据审核状态（单据表 AuditStatus，审核步骤 Status）；DEF 为保存时生成审核步骤（调用方传 1）
    /// </summary>
    public enum EnumBillState
    {
        /// <summary>
        /// These numbers are stored in AuditStatus and step Status columns, so renumbering them
        /// misreads existing rows.
        /// </summary>
        Unapproved = 0,
        DEF = 1,
        ToBeReviewed = 2,
        Auditing = 3,
        Checked = 4,
        Rejected = 5,
        Approved = 6,
        NoVerify = 7
    }

    /// <summary>
    /// 审核方式（SS_AuditSetDetail.AuditType）
    /// </summary>
    public enum EnumAuditType
    {
        /// <summary>
        /// 每位审核人单独一步
        /// </summary>
        CS = 1
    }

    /// <summary>
    /// 需要审核检查的单据种类；本系统有的单据取其单据类型值（见 BillType），其余为本系统没有的单据
    /// </summary>
    public enum EnumBllTypeKind
    {
        /// <summary>
        /// The values below 9000 match bill type values. The 9001 and higher entries have no bill
        /// type here.
        /// </summary>
        CGDD = 100,
        CGRKD = 101,
        CGTHD = 102,
        XSDD = 200,
        XSCKD = 201,
        DBD = 301,
        ZGSZ = 9001,
        XSSZ = 9002,
        BJD = 9003,
        WCYSRSDZ = 9004,
        YSYSRSDZ = 9005,
        YSSKD = 9006,
        TCFYD = 9007,
        DDGZ = 9008,
        TTGZ = 9009,
        YJGZ = 9010,
        XSMD = 9011,
        XSTHMD = 9012,
        JGD = 9013,
        CGYD = 9014,
        CGJHD = 9015,
        PCJHD = 9016,
        ZZJG = 9017,
        ZZJH = 9018,
        ZZRK = 9019,
        FLJHD = 9020,
        CK = 9021
    }
}
