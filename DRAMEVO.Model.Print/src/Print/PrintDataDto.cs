/*
 * Carries a list of rows to print, with a separate item count.
 */
using System.Collections.Generic;

namespace DRAMEVO.Model.Print.Print
{
    public class PrintDataDto<T>
    {
        /// <summary>
        /// Set independently; this class does not derive it from itemList.
        /// </summary>
        public int itemCount { get; set; }

        //需要打印的行数据
        public List<T> itemList { get; set; }
    }
}
