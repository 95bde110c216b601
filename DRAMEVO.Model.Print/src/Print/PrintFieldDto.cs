namespace DRAMEVO.Model.Print.Print
{
    /// <summary>
    /// 打印自定义列
    /// </summary>
    public class PrintFieldDto
    {
        //列名
        public string name { get; set; }

        //对应单据formulaField
        public string dataField { get; set; }
    }
}
