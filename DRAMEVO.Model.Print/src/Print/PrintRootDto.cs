using System.Collections.Generic;

namespace DRAMEVO.Model.Print.Print
{
    /// <summary>
    /// 打印自定义
    /// </summary>
    public class PrintRootDto<T>
    {
        //自定义列数组
        public List<PrintFieldDto> detailFields { get; set; }

        //明细数据
        public PrintDataDto<T> detailData { get; set; }
    }
}
