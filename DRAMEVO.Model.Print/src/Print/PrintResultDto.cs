namespace DRAMEVO.Model.Print.Print
{
    /// <summary>
    /// 打印入口Dto
    /// </summary>
    public class PrintResultDto
    {
        //模板名称  如STK_自制出库单
        public string templateName { get; set; }

        //参与拆分的关键字
        public string keyFields { get; set; }
        
        //单据主表数据
        public object data { get; set; }
    }
}
