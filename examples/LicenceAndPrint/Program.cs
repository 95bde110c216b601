using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text;
using DogUtils;
using DRAMEVO.Model.Print;
using DRAMEVO.Model.Print.Print;
using GarveVio;
using Newtonsoft.Json;

namespace LicenceAndPrint
{
    /// <summary>
    /// 示例：用 GarveVio 对账套 D9Account001 做软件狗验证（系统库 SysDataDB + 在线验证服务），显示返回结果；
    /// 再把一张销售单的明细填入 PrintRootDto 并输出其 JSON。
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            // Output uses UTF-8 without a byte-order mark, so the Chinese text prints correctly
            // and the output has no leading BOM.
            Console.OutputEncoding = new UTF8Encoding(false);
            // A missing connection string name makes the indexer return null, so reading
            // ConnectionString throws.
            string sysDb = ConfigurationManager.ConnectionStrings["SysDataDB"].ConnectionString;
            string accountDb = ConfigurationManager.ConnectionStrings["AccountDB"].ConnectionString;

            Dictionary<string, object> reHash = new Dictionary<string, object>();
            WebDogMsg msg = WebDog.validateDogRule("D9", sysDb, accountDb, AppUtils.getFlag(), ref reHash, "0", "");
            // Only these three codes count as passed. Every other code, including any not named
            // here, is treated as refused.
            bool passed = msg == WebDogMsg.WEB_READ_OK || msg == WebDogMsg.LOCAL_READ_OK || msg == WebDogMsg.LOCAL_WRITE_OK;
            Console.WriteLine("key type: {0}", KeyType.FXERPCloudKey);
            Console.WriteLine("licence: {0} code={1} {2}", passed ? "passed" : "refused", (int)msg, msg);
            Console.WriteLine("message: {0}", WebDog.GetWebDogMsg((int)msg));
            Console.WriteLine("log: {0}", WebDog.logString);

            PrintRootDto<SalePrintDetailModel> print = new PrintRootDto<SalePrintDetailModel>
            {
                detailFields = new List<PrintFieldDto>
                {
                    new PrintFieldDto { name = "商品名称", dataField = "GoodsName" },
                    new PrintFieldDto { name = "数量", dataField = "Qty" }
                },
                detailData = new PrintDataDto<SalePrintDetailModel>
                {
                    itemList = new List<SalePrintDetailModel>
                    {
                        new SalePrintDetailModel { IBillNo = 1, DId = 1, GoodsNo = "G001", GoodsName = "螺丝 M6", WhsName = "主仓库", Qty = 10 },
                        new SalePrintDetailModel { IBillNo = 1, DId = 2, GoodsNo = "G002", GoodsName = "螺母 M6", WhsName = "主仓库", Qty = 12.5m }
                    }
                }
            };
            // The count is not derived from the list, so it is set by hand. It is 2 here.
            print.detailData.itemCount = print.detailData.itemList.Count;
            Console.WriteLine(JsonConvert.SerializeObject(print, Formatting.Indented));
            // The exit code is 0 when the licence passed and 1 when it was refused, so a calling
            // script can test it.
            return passed ? 0 : 1;
        }
    }
}
