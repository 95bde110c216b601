namespace JalleDex.Model.Token
{
    /// <summary>
    /// 单据类型（PD_BillType.BillTypeID）
    /// </summary>
    public enum BillTypeEnum
    {
        ElyLossSpill = 305,
        代付费用单 = 407,
        代收费用单 = 408,
        协议费用单 = 409
    }

    /// <summary>
    /// 保存方式（请求参数 IsPosting）
    /// </summary>
    public enum SaveStateEnum
    {
        Posting = 1,
        SubmitAudit = 2
    }

    /// <summary>
    /// 成本价输入方式（明细 InPutPrice）
    /// </summary>
    public enum InPutPriceEnum
    {
        DefaultPricel = 1
    }

    /// <summary>
    /// 提交审核时的确认状态
    /// </summary>
    public enum StockAuditStatus
    {
        NotAudit = 1
    }

    /// <summary>
    /// 序列号状态（BD_Goods_Serial.Flag）
    /// </summary>
    public enum SerialFlagEnum
    {
        In = 1
    }
}
