using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static Enterprise.Tests.JalleDexJobs;

namespace Enterprise.Tests;

/// <summary>
/// JalleDex Web API goods jobs (api/Good): goods types, goods (add, update, update all, prices and custom values by
/// field, delete while used), pictures and goods files, and the signed-in saves SaveGoodsInfo and
/// SaveGoodsInfoInCfgPrice (which reads the goods from the ERP web-service stand-in, whose account set is the
/// stand-in's catalog ErpAccountSet).
/// </summary>
[Collection("apps")]
public class JalleDexGoodsJobsTests
{
    /// <summary>
    /// Catalog the ERP web service reads. Goods for the CfgPrice saves are put in here, not in the
    /// session's account set.
    /// </summary>
    private const string ErpCatalog = "ErpAccountSet";
    private readonly AppHost app;

    public JalleDexGoodsJobsTests(AppHost app) => this.app = app;

    /// <summary>
    /// Nulls read as "null". Decimals are not formatted, so queries cast prices themselves.
    /// </summary>
    private static string Row(JalleDexSession s, string sql, params (string, object)[] ps) =>
        string.Join("|", s.Sql(sql, ps).Rows[0].ItemArray.Select(v => v is DBNull ? "null" : v.ToString()));

    private static long Count(JalleDexSession s, string sql) => Convert.ToInt64(s.Scalar(sql));

    /// <summary>
    /// GetGraph returns these bytes as base64.
    /// </summary>
    private static readonly byte[] Picture1 = { 1, 2, 3 }, Picture2 = { 4, 5 };

    /// <summary>
    /// Types 00 (1, root) and 01 (2, under 00), units pc/box/case, AllowPtypeRepeat 0, and goods G01 'Bolt' (GoodsID 1) added
    /// through GoodsAdd with units pc (1) and box (2, the sale unit), two pictures and a custom value.
    /// </summary>
    private async Task<JalleDexSession> GoodsSet()
    {
        var s = await JalleDexSession.Open(app, "JG");
        // Type 00 (id 1) already has one child, 01 (id 2), which has none. Goods may only be added
        // under a type without children.
        s.Sql(@"INSERT INTO BD_Goods_Type (TypeCode, TypeName, ParID, Path, Lvl, SonNum, Stt) VALUES ('00', 'All', 0, '00001', 1, 1, 1);
                INSERT INTO BD_Goods_Type (TypeCode, TypeName, ParID, Path, Lvl, SonNum, Stt) VALUES ('01', 'Tools', 1, '0000100001', 2, 0, 1);
                INSERT INTO BD_Goods_Units (CvtRate, Unit) VALUES (1, 'pc');
                INSERT INTO BD_Goods_Units (CvtRate, Unit) VALUES (10, 'box');
                INSERT INTO BD_Goods_Units (CvtRate, Unit) VALUES (100, 'case');
                INSERT INTO SS_SysCfg (CfgName, CfgValue) VALUES ('AllowPtypeRepeat', 0)");
        // Units are sent with their UnitID; box is flagged as the sale unit.
        var added = await s.PostExact("api/Good/GoodsAdd", new { data = new { Goods = new {
            GoodsNo = "G01", GoodsName = "Bolt", GoodsTypeCode = "01", Spec = "M6", DeputyUnit = "box", GoodCustom = new { CustVal1 = "steel" },
            GoodGraph = new[] { new { GraphName = "front.png", Graph = Picture1 }, new { GraphName = "side.png", Graph = Picture2 } },
            GoodsPrice = new object[] { new { UnitID = 1, Unit = "pc", Convfactor = 1, BarCode = "690", Price1 = 2 },
                                        new { UnitID = 2, Unit = "box", Convfactor = 10, BarCode = "691", Price1 = 18, IsSaleDefaultUnit = 1 } } } } });
        Ok(added);
        // Data carries the new GoodsID.
        Assert.Equal(1, added.GetProperty("Data").GetInt32());
        return s;
    }

    [Fact]
    public async Task InsertGoodType_NumbersThePathUnderItsParent_AndGetGoodTypePages()
    {
        var s = await GoodsSet();
        object Type(string code, string name, int parent) => new { data = new { GoodType = new { TypeCode = code, TypeName = name, ParID = parent } } };

        // Type 01 already takes the root's first child number, so 02 gets '0000100002' and the
        // root's SonNum goes to 2.
        Ok(await s.PostExact("api/Good/InsertGoodType", Type("02", "Paint", 1)));
        Assert.Equal("0000100002|2|0|True", Row(s, "SELECT Path, Lvl, SonNum, Stt FROM BD_Goods_Type WHERE TypeCode = '02'"));
        Assert.Equal(2L, Count(s, "SELECT SonNum FROM BD_Goods_Type WHERE GoodsTypeID = 1"));

        // Type 2 holds goods G01, so it may not get child types.
        Refused(await s.PostExact("api/Good/InsertGoodType", Type("0101", "Screws", 2)), "当前商品类别下已经存在商品数据，不允许插入商品类别;");
        Refused(await s.PostExact("api/Good/InsertGoodType", Type("02", "", 0)), "该商品类别编号已存在!商品类型名称不能为空!商品父类不能为空!");
        // Neither refused insert added a type.
        Assert.Equal(3L, Count(s, "SELECT COUNT(*) FROM BD_Goods_Type"));

        // Three types with page size 2: page 2 holds only the third, so pages count from 1.
        Assert.Equal(new[] { "02" }, Column(await s.Get("api/Good/GetGoodType?pageIndex=2&pageSize=2"), "TypeCode"));
        Refused(await s.Get("api/Good/GetGoodType?pageIndex=3&pageSize=2"), "查询失败");
    }

    [Fact]
    public async Task GoodsAdd_StoresGoodsUnitsPicturesAndCustomValues_AndRefusesBadGoodsWritingNothing()
    {
        var s = await GoodsSet();
        // Graph1 and Graph2 hold GraphIDs 1 and 2, in the order the pictures were sent.
        Assert.Equal("G01|Bolt|2|M6|box|True|1|2", Row(s, "SELECT GoodsNo, GoodsName, GoodsTypeID, Spec, DeputyUnit, Stt, Graph1, Graph2 FROM BD_Goods"));
        Assert.Equal("front.png|side.png", string.Join("|", s.Sql("SELECT GraphName FROM BD_Goods_Graph ORDER BY GraphID").Rows.Cast<System.Data.DataRow>().Select(r => r[0])));
        // pc is the base unit and becomes the purchase and stock unit; box was sent as the sale unit.
        Assert.Equal("1|pc|1|0|1;2|box|0|1|0", string.Join(";", s.Sql("SELECT UnitID, Unit, ISNULL(IsBuyDefaultUnit, 0), ISNULL(IsSaleDefaultUnit, 0), ISNULL(IsStockDefaultUnit, 0) FROM BD_Goods_Price WHERE GoodsID = 1 ORDER BY UnitID")
            .Rows.Cast<System.Data.DataRow>().Select(r => string.Join("|", r.ItemArray))));
        // The custom value row is tied to the goods through BaseID 1.
        Assert.Equal("steel|1", Row(s, "SELECT CustVal1, BaseID FROM BD_Goods_CustomVal"));

        // This goods breaks several rules: duplicate number and name, a type with children, a base
        // unit whose rate is not 1, and unit 3 without unit 2.
        var bad = await s.PostExact("api/Good/GoodsAdd", new { data = new { Goods = new { GoodsNo = "G01", GoodsName = "Bolt", GoodsTypeCode = "00",
            GoodGraph = new[] { new { GraphName = "x.png", Graph = Picture1 } },
            GoodsPrice = new object[] { new { UnitID = 1, Unit = "pc", Convfactor = 2 }, new { UnitID = 3, Unit = "case", Convfactor = 100 } } } } });
        Refused(bad, "商品编号【G01】重复;当前商品类别下存在子级;商品名称【Bolt】已存在;商品价格第【1】行:商品计量单位ID=1时，表示为基本计量单位，此时换算率也必须为1;"
            + "商品价格第【2】行:商品传入辅助单位2时，必须要有基本单位和辅助单位1;");
        // At least one price row is required.
        Refused(await s.PostExact("api/Good/GoodsAdd", new { data = new { Goods = new { GoodsNo = "G02", GoodsName = "Nut", GoodsTypeCode = "01" } } }), "商品价格信息不能为空;");
        // Unit 1 is required, and every price row needs a conversion rate.
        Refused(await s.PostExact("api/Good/GoodsAdd", new { data = new { Goods = new { GoodsNo = "G02", GoodsName = "Nut", GoodsTypeCode = "01",
            GoodsPrice = new object[] { new { UnitID = 2, Unit = "box" } } } } }), "商品必须要有一个基本计量单位，即unitid=1的计量单位;商品价格第【1】行:商品计量单位间换算率不能为空;");
        // No refused add wrote goods, pictures or prices; the counts are those of G01 alone.
        Assert.Equal("1|2|2", Row(s, "SELECT (SELECT COUNT(*) FROM BD_Goods), (SELECT COUNT(*) FROM BD_Goods_Graph), (SELECT COUNT(*) FROM BD_Goods_Price)"));
    }

    [Fact]
    public async Task UpdateGoods_RewritesTheGoodsAndCustomValues_AndRefusesADuplicateNumber()
    {
        var s = await GoodsSet();
        // CreateDate is read first to show that the update keeps it.
        var created = Row(s, "SELECT CreateDate FROM BD_Goods WHERE GoodsID = 1");
        Ok(await s.PostExact("api/Good/UpdateGoods", new { data = new { Goods = new { GoodsID = 1, GoodsNo = "G01A", GoodsName = "Hex bolt", GoodsTypeCode = "01",
            Model = "HX", Brand = "Acme", GoodCustom = new { CustValID = 1, CustVal2 = "zinc" } } } }));
        // Spec was not sent and is cleared, while CreateDate is unchanged.
        Assert.Equal("G01A|Hex bolt|HX||Acme|" + created, Row(s, "SELECT GoodsNo, GoodsName, Model, Spec, Brand, CreateDate FROM BD_Goods WHERE GoodsID = 1"));
        // The custom value row is rewritten whole, so CustVal1 'steel' is cleared.
        Assert.Equal("|zinc|1", Row(s, "SELECT CustVal1, CustVal2, BaseID FROM BD_Goods_CustomVal WHERE CustValID = 1"));

        s.Sql("INSERT INTO BD_Goods (GoodsNo, GoodsName, GoodsTypeID, Stt) VALUES ('G02', 'Nut', 2, 1)");
        // Type 09 does not exist; it is reported with the duplicate number and name.
        Refused(await s.PostExact("api/Good/UpdateGoods", new { data = new { Goods = new { GoodsID = 1, GoodsNo = "G02", GoodsName = "Nut", GoodsTypeCode = "09" } } }),
            "主表:商品编号【G02】重复;商品类别不存在;商品名称【Nut】已存在;");
        Refused(await s.PostExact("api/Good/UpdateGoods", new { data = new { Goods = new { GoodsID = 9, GoodsNo = "G09" } } }), "主表:未获取到商品信息");
        // The refusals left the goods number as set by the first update.
        Assert.Equal("G01A", Row(s, "SELECT GoodsNo FROM BD_Goods WHERE GoodsID = 1"));
    }

    [Fact]
    public async Task UpdateGoodsAll_UpdatesUnitPricesAndMakesTheBaseUnitTheDefaultWhenNoneIsFlagged()
    {
        var s = await GoodsSet();
        // The price row of goods 2 gets GoodsPriceID 3, after the two rows of G01.
        s.Sql("INSERT INTO BD_Goods (GoodsNo, GoodsName, GoodsTypeID, Stt) VALUES ('G02', 'Nut', 2, 1); INSERT INTO BD_Goods_Price (GoodsID, UnitID, Unit, Convfactor, Stt) VALUES (2, 1, 'pc', 1, 1)");
        object Goods(params object[] prices) => new { data = new { Goods = new { GoodsID = 1, GoodsNo = "G01", GoodsName = "Bolt", GoodsTypeCode = "01", GoodsPrice = prices } } };

        // No row is flagged as a default, so the base unit takes the buy, sale and stock flags and
        // box loses its sale flag.
        Ok(await s.PostExact("api/Good/UpdateGoodsAll", Goods(new { GoodsPriceID = 1, UnitID = 1, Unit = "piece", BarCode = "690", Price1 = 3, Stt = true },
            new { GoodsPriceID = 2, UnitID = 2, Unit = "box", BarCode = "691", Price1 = 20, Stt = true })));
        Assert.Equal("1|piece|3|1|1|1;2|box|20|0|0|0", string.Join(";", s.Sql(@"SELECT UnitID, Unit, Price1, ISNULL(IsBuyDefaultUnit, 0), ISNULL(IsSaleDefaultUnit, 0), ISNULL(IsStockDefaultUnit, 0)
            FROM BD_Goods_Price WHERE GoodsID = 1 ORDER BY UnitID").Rows.Cast<System.Data.DataRow>().Select(r => string.Join("|", r.ItemArray.Select(v => v is decimal d ? d.ToString("0.##") : v)))));
        // Spec was not sent and becomes empty.
        Assert.Equal("", Row(s, "SELECT Spec FROM BD_Goods WHERE GoodsID = 1"));

        // Price row 3 belongs to goods 2; two rows flagged as the sale unit.
        Refused(await s.PostExact("api/Good/UpdateGoodsAll", Goods(new { GoodsPriceID = 3, UnitID = 1, Unit = "pc", IsSaleDefaultUnit = 1 },
            new { GoodsPriceID = 2, UnitID = 2, Unit = "box", IsSaleDefaultUnit = 1 })), "主表:商品价格存在多个默认销售单位;未获取到商品价格信息;");
        // After the refusal, Price1 of row 1 still holds 3 from the accepted update.
        Assert.Equal("3", Row(s, "SELECT CAST(Price1 AS int) FROM BD_Goods_Price WHERE GoodsPriceID = 1"));
    }

    [Fact]
    public async Task UpdateGoodsPriceNeeded_UpdatesAUnitInPlace_AddsANewOne_AndRefusesAFourthOrAnUnknownField()
    {
        var s = await GoodsSet();
        object Needed(int unit, string columns) => new { data = new { GoodsID = 1, UnitID = unit, needColumns = columns } };

        // Only the named fields change: Price1 18 and Convfactor 10 stay.
        Ok(await s.PostExact("api/Good/UpdateGoodsPriceNeeded", Needed(2, "price2=25,barcode=777")));
        Assert.Equal("box|777|18|25|10", Row(s, "SELECT Unit, BarCode, CAST(Price1 AS int), CAST(Price2 AS int), CAST(Convfactor AS int) FROM BD_Goods_Price WHERE GoodsID = 1 AND UnitID = 2"));
        // An existing unit is updated in place, not added again.
        Assert.Equal(2L, Count(s, "SELECT COUNT(*) FROM BD_Goods_Price WHERE GoodsID = 1"));

        // A new unit flagged as the purchase unit takes that flag from the base unit.
        Ok(await s.PostExact("api/Good/UpdateGoodsPriceNeeded", Needed(3, "unit=case,convfactor=100,price1=150,isbuydefaultunit=1")));
        // The base unit no longer holds the purchase flag.
        Assert.Equal("1|0;2|0;3|1", string.Join(";", s.Sql("SELECT UnitID, IsBuyDefaultUnit FROM BD_Goods_Price WHERE GoodsID = 1 ORDER BY UnitID")
            .Rows.Cast<System.Data.DataRow>().Select(r => string.Join("|", r.ItemArray))));
        // The new unit row is enabled.
        Assert.Equal("case|150|True", Row(s, "SELECT Unit, CAST(Price1 AS int), Stt FROM BD_Goods_Price WHERE GoodsID = 1 AND UnitID = 3"));

        // A goods may have at most three units.
        Refused(await s.PostExact("api/Good/UpdateGoodsPriceNeeded", Needed(4, "unit=pallet")), "商品计量单位最多只能存在三条;");
        // An unknown field name refuses the whole list, so price1=1 is not written.
        Refused(await s.PostExact("api/Good/UpdateGoodsPriceNeeded", Needed(2, "price1=1,colour=red")), "字段名称【colour】错误;");
        Assert.Equal("3|18", Row(s, "SELECT (SELECT COUNT(*) FROM BD_Goods_Price), (SELECT CAST(Price1 AS int) FROM BD_Goods_Price WHERE UnitID = 2)"));
    }

    [Fact]
    public async Task UpdateCustomNeeded_WritesTheNamedCustomFieldsAndStampsTheGoods()
    {
        var s = await GoodsSet();
        // UpdateDate is moved back so that the new stamp is visible.
        s.Sql("UPDATE BD_Goods SET UpdateDate = '2020-01-01' WHERE GoodsID = 1");
        // Only the named custom fields change; CustVal1 keeps 'steel'.
        Ok(await s.PostExact("api/Good/UpdateCustomNeeded", new { custValID = 1, needColumns = "custval2=zinc,custval5=x" }));
        Assert.Equal("steel|zinc|x", Row(s, "SELECT CustVal1, CustVal2, CustVal5 FROM BD_Goods_CustomVal WHERE CustValID = 1"));
        Assert.Equal(DateTime.Now.Year.ToString(), Row(s, "SELECT YEAR(UpdateDate) FROM BD_Goods WHERE GoodsID = 1"));

        // One unknown field refuses the whole list; custval1 stays 'steel'.
        Refused(await s.PostExact("api/Good/UpdateCustomNeeded", new { custValID = 1, needColumns = "custval1=iron,colour=red" }), "字段名称【colour】错误;");
        Assert.Equal("steel", Row(s, "SELECT CustVal1 FROM BD_Goods_CustomVal WHERE CustValID = 1"));
    }

    [Fact]
    public async Task UpdateGoodsNeeded_WritesAFalseStatus()
    {
        var s = await GoodsSet();
        // The text "false" is written to the bit column Stt.
        Ok(await s.PostExact("api/Good/UpdateGoodsNeeded", new { data = new { goodsID = 1, needColumns = "stt=false" } }));
        Assert.Equal("False|Bolt", Row(s, "SELECT Stt, GoodsName FROM BD_Goods WHERE GoodsID = 1"));
    }

    [Fact]
    public async Task DeleteGoods_RefusedWhileABillLineOrStockNamesIt_ElseDeletesItsRows()
    {
        var s = await GoodsSet();
        // A sell bill line names goods 1, and stock of 3 names goods 2. Goods 3 has stock of 0
        // plus price, custom value, default warehouse and picture rows.
        s.Sql(@"INSERT INTO BD_Goods (GoodsNo, GoodsName, GoodsTypeID, Stt) VALUES ('G02', 'Nut', 2, 1);
                INSERT INTO BD_Goods (GoodsNo, GoodsName, GoodsTypeID, Stt) VALUES ('G03', 'Washer', 2, 1);
                INSERT INTO PD_BillType (BillTypeID, BillName, BillTable, BillDetail) VALUES (11, '销售单', 'PD_SellBill', 'PD_SellDetail');
                INSERT INTO PD_SellDetail (BillNo, GoodsID) VALUES (1, 1);
                INSERT INTO PD_GoodsStock (WhsID, GoodsID, Qty) VALUES (1, 2, 3);
                INSERT INTO PD_GoodsStock (WhsID, GoodsID, Qty) VALUES (1, 3, 0);
                INSERT INTO BD_Goods_Price (GoodsID, UnitID, Unit, Convfactor, Stt) VALUES (3, 1, 'pc', 1, 1);
                INSERT INTO BD_Goods_CustomVal (BaseID, CustVal1) VALUES (3, 'x');
                INSERT INTO BD_Goods_DftWhs (GoodsID, WhsID) VALUES (3, 1);
                INSERT INTO BD_Goods_Graph (GraphName) VALUES ('washer.png');
                UPDATE BD_Goods SET Graph1 = (SELECT MAX(GraphID) FROM BD_Goods_Graph) WHERE GoodsID = 3");

        Refused(await s.PostExact("api/Good/DeleteGoods", new { data = new { GoodsID = 1 } }), "商品在【销售单】中被使用，不能删除！");
        // Any stock row with a quantity blocks the delete.
        Refused(await s.PostExact("api/Good/DeleteGoods", new { data = new { GoodsID = 2 } }), "商品在【库存】中被使用，不能删除！");
        // A stock row with quantity 0 does not block the delete.
        Assert.Equal("删除成功", (await s.PostExact("api/Good/DeleteGoods", new { data = new { GoodsID = 3 } })).GetProperty("Message").GetString());
        // Deleting goods 3 removed its price, custom value, default warehouse and zero stock rows.
        // G01 and G02 remain.
        Assert.Equal("0|0|0|0|0|2", Row(s, @"SELECT (SELECT COUNT(*) FROM BD_Goods WHERE GoodsID = 3), (SELECT COUNT(*) FROM BD_Goods_Price WHERE GoodsID = 3),
            (SELECT COUNT(*) FROM BD_Goods_CustomVal WHERE BaseID = 3), (SELECT COUNT(*) FROM BD_Goods_DftWhs), (SELECT COUNT(*) FROM PD_GoodsStock WHERE GoodsID = 3), (SELECT COUNT(*) FROM BD_Goods)"));
        // The picture named in Graph1 is deleted with the goods.
        Assert.Equal(0L, Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM BD_Goods_Graph WHERE GraphName = 'washer.png'")));
    }

    [Fact]
    public async Task GetGraph_ReturnsTheGoodsPictures_AndDeleteGoodGraphRemovesOne()
    {
        var s = await GoodsSet();
        s.Sql("INSERT INTO BD_Goods (GoodsNo, GoodsName, GoodsTypeID, Stt) VALUES ('G02', 'Nut', 2, 1)");
        // Without isGraphAll only the first picture comes back, and the GraphName2 field is
        // absent.
        var first = (await s.Get("api/Good/GetGraph?GoodsID=1&GoodsNo=&GoodsName=")).GetProperty("Data")[0];
        Assert.Equal(("front.png", Convert.ToBase64String(Picture1)), (first.GetProperty("GraphName1").GetString(), first.GetProperty("Graph1").GetString()));
        Assert.False(first.TryGetProperty("GraphName2", out _));
        // isGraphAll=1 returns every picture slot; picture bytes are base64.
        var all = (await s.Get("api/Good/GetGraph?GoodsID=&GoodsNo=G01&GoodsName=&isGraphAll=1")).GetProperty("Data");
        Assert.Equal(("side.png", Convert.ToBase64String(Picture2)), (all[0].GetProperty("GraphName2").GetString(), all[0].GetProperty("Graph2").GetString()));
        // SearchMerger matches the goods name.
        Assert.Equal(new[] { "G02" }, Column(await s.Get("api/Good/GetGraph?GoodsID=&GoodsNo=&GoodsName=&SearchMerger=Nut"), "GoodsNo"));

        Assert.Equal("删除成功", (await s.PostExact("api/Good/DeleteGoodGraph", new { data = new { GraphID = 2 } })).GetProperty("Message").GetString());
        var after = (await s.Get("api/Good/GetGraph?GoodsID=1&GoodsNo=&GoodsName=&isGraphAll=1")).GetProperty("Data")[0];
        // After GraphID 2 is deleted, its slot reads null while the first picture stays.
        Assert.Equal((JsonValueKind.Null, "front.png"), (after.GetProperty("GraphID2").ValueKind, after.GetProperty("GraphName1").GetString()));
    }

    [Fact]
    public async Task GetGoodsFiles_ReturnsOneRowPerUnitWithTypeAndCustomValues_FilteredByAnyField()
    {
        var s = await GoodsSet();
        // G02 is disabled (Stt 0) and has only a base unit, with barcode 700.
        s.Sql(@"INSERT INTO BD_Goods (GoodsNo, GoodsName, GoodsTypeID, Spec, Stt) VALUES ('G02', 'Nut', 2, 'M8', 0);
                INSERT INTO BD_Goods_Price (GoodsID, UnitID, Unit, Convfactor, BarCode, Stt) VALUES (2, 1, 'pc', 1, '700', 1)");
        const string url = "api/Good/GetGoodsFiles?GoodsID={0}&GoodsNo=&GoodsName=&Spec={1}&BarCode={2}&TypeCode=&Model=&Stt={3}";

        // One row per unit: G01 has pc and box.
        var g1 = await s.Get(string.Format(url, "1", "", "", ""));
        Assert.Equal(new[] { "box", "pc" }, Column(g1, "Unit").OrderBy(u => u));
        var box = g1.GetProperty("Data").EnumerateArray().Single(r => r.GetProperty("Unit").GetString() == "box");
        Assert.Equal(("Tools", "691", "steel", 18m), (box.GetProperty("TypeName").GetString(), box.GetProperty("BarCode").GetString(),
            box.GetProperty("CustVal1").GetString(), box.GetProperty("Price1").GetDecimal()));
        Assert.Equal(new[] { "G02" }, Column(await s.Get(string.Format(url, "", "M8", "", "")), "GoodsNo"));
        Assert.Equal(new[] { "G01" }, Column(await s.Get(string.Format(url, "", "", "691", "")), "GoodsNo"));
        // Stt=0 finds only the disabled goods.
        Assert.Equal(new[] { "G02" }, Column(await s.Get(string.Format(url, "", "", "", "0")), "GoodsNo"));
        // SearchMerger also matches a barcode.
        Assert.Equal(new[] { "G02" }, Column(await s.Get(string.Format(url, "", "", "", "") + "&SearchMerger=700"), "GoodsNo"));
    }

    /// <summary>POST with the token also as the signed-in user's "Authorization: Bearer" token.</summary>
    private async Task<JsonElement> SignedPost(string company, string token, string url, object body, string bearer = null)
    {
        // The body goes out as a JsonElement, so property names are sent as written.
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(JsonSerializer.SerializeToElement(body)) };
        request.Headers.Add("auth", token);
        request.Headers.Add("companyIdent", company);
        // bearer lets a test send a bad Bearer token while the auth header still carries the
        // session token.
        request.Headers.Add("Authorization", "Bearer " + (bearer ?? token));
        return JsonDocument.Parse(await (await app.Api.SendAsync(request)).Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// These saves report Success, and msg carries the failure text.
    /// </summary>
    private static void Saved(JsonElement r) => Assert.True(r.GetProperty("Success").GetBoolean(), r.GetProperty("msg").GetString());

    [Fact]
    public async Task SaveGoodsInfo_SavesTheSignedInUsersEditOfGoodsPricesBarcodesPicturesAndStorage()
    {
        var s = await GoodsSet();
        // GoodGraphs keeps picture 2, drops picture 1 and adds top.png. The unit join sets unit
        // 2's rate to 12.
        object Info(string name, params object[] prices) => new { Goods = new { GoodsID = 1, GoodsName = name, GoodsTypeID = 2, Spec = "M8", Bakd1 = "note" },
            GoodsPrices = prices, GoodsBarCodes = new[] { new { BaseUnitID = 1, GoodsBarCode = "6900001", IsDefault = true }, new { BaseUnitID = 2, GoodsBarCode = "6900002", IsDefault = false } },
            GoodGraphs = new object[] { new { GraphID = 2 }, new { FileName = "top.png", Graph = Picture1 } },
            GoodsUnitJoins = new[] { new { UnitID = 2, CvtRate = 12 } }, GoodsStorageSections = new[] { new { WarehouseID = 1, StorageSectionID = 4 } } };

        var saved = await SignedPost(s.Company, s.Token, "api/Good/SaveGoodsInfo", Info("Bolt M8", new { UnitID = 1, Unit = "pc", BarCode = "6900001", Price1 = 2.5m, Price2 = 2.4m }));
        Saved(saved);
        Assert.Equal("保存成功", saved.GetProperty("msg").GetString());
        // The kept picture moves to Graph1, the new one (GraphID 3) takes Graph2 and Graph3 is 0.
        // GoodsNo is not sent and stays G01.
        Assert.Equal("Bolt M8|M8|note|G01|2|3|0", Row(s, "SELECT GoodsName, Spec, Bakd1, GoodsNo, Graph1, Graph2, Graph3 FROM BD_Goods WHERE GoodsID = 1"));
        Assert.Equal("top.png", Row(s, "SELECT GraphName FROM BD_Goods_Graph WHERE GraphID = 3"));
        // The unit join's CvtRate 12 became unit 2's Convfactor.
        Assert.Equal("6900001|2.5|2.4|12", Row(s, "SELECT p.BarCode, CAST(p.Price1 AS varchar(10)), CAST(p.Price2 AS varchar(10)), (SELECT CAST(Convfactor AS int) FROM BD_Goods_Price WHERE GoodsID = 1 AND UnitID = 2) FROM BD_Goods_Price p WHERE GoodsID = 1 AND UnitID = 1"));
        // Each barcode row is stamped with the calling company.
        Assert.Equal("6900001|True|" + s.Company + ";6900002|False|" + s.Company, string.Join(";", s.Sql("SELECT GoodsBarCode, IsDefault, CompanyID FROM BD_Goods_BarCode WHERE GoodsID = 1 ORDER BY GoodsBarCode")
            .Rows.Cast<System.Data.DataRow>().Select(r => string.Join("|", r.ItemArray))));
        // The storage section is stored as the default warehouse position, WhsPtID 4.
        Assert.Equal("1|4", Row(s, "SELECT WhsID, WhsPtID FROM BD_Goods_DftWhs WHERE GoodsID = 1"));

        var bad = await SignedPost(s.Company, s.Token, "api/Good/SaveGoodsInfo", Info("", new { UnitID = 3, Unit = "" }));
        Assert.Equal("商品名称不能为空;商品单位价格信息第:【2】条:未获取到商品单位价格信息商品计量单位名称不能为空;", bad.GetProperty("msg").GetString());
        // A bad Bearer token is refused even with a valid auth header.
        var unsigned = await SignedPost(s.Company, s.Token, "api/Good/SaveGoodsInfo", Info("Other", new { UnitID = 1, Unit = "pc" }), bearer: "not-a-token");
        Assert.Equal((false, "令牌已失效"), (unsigned.GetProperty("Success").GetBoolean(), unsigned.GetProperty("msg").GetString()));
        // Neither refused save changed the name or added barcodes.
        Assert.Equal("Bolt M8|2", Row(s, "SELECT GoodsName, (SELECT COUNT(*) FROM BD_Goods_BarCode) FROM BD_Goods WHERE GoodsID = 1"));
    }

    [Fact]
    public async Task SaveGoodsInfoInCfgPrice_SavesPricesOfGoodsTheErpAllowsToReprice()
    {
        // The ERP web-service stand-in reads its own account set, so this session's token names that catalog.
        var s = await JalleDexSession.Open(app, "JGERP", ErpCatalog);
        string company = s.Company, token = s.Token;
        long Goods(string no, bool allow)
        {
            // Each goods number starts with this session's company, so these rows stay apart from
            // other rows in the shared catalog.
            var id = Convert.ToInt64(app.Sql(ErpCatalog, "INSERT INTO BD_Goods (GoodsNo, GoodsName, Stt, AllowChangePrice, CreateDate) VALUES (@no, @no, 1, @a, GETDATE()); SELECT SCOPE_IDENTITY()",
                ("@no", no), ("@a", allow)).Rows[0][0]);
            app.Sql(ErpCatalog, "INSERT INTO BD_Goods_Price (GoodsID, UnitID, Unit, Convfactor, BarCode, Price1, Price2, Stt) VALUES (@g, 1, 'pc', 1, '690', 5, 6, 1)", ("@g", id));
            return id;
        }
        var open = Goods(company + "-1", true);
        var locked = Goods(company + "-2", false);

        // Only Price1 is sent: Price2 becomes 0 and BarCode keeps '690'.
        var saved = await SignedPost(company, token, "api/Good/SaveGoodsInfoInCfgPrice", new { GoodsID = open, cfgPrices = new[] { new { UnitID = 1, Unit = "pc", Price1 = 7.5m } } });
        Saved(saved);
        // Model.goodid returns the saved goods id.
        Assert.Equal(open, saved.GetProperty("Model").GetProperty("goodid").GetInt64());
        var price = app.Sql(ErpCatalog, "SELECT CAST(Price1 AS varchar(10)), CAST(Price2 AS varchar(10)), BarCode FROM BD_Goods_Price WHERE GoodsID = @g", ("@g", open)).Rows[0].ItemArray;
        Assert.Equal(new object[] { "7.5", "0", "690" }, price);

        var refused = await SignedPost(company, token, "api/Good/SaveGoodsInfoInCfgPrice", new { GoodsID = locked, cfgPrices = new[] { new { UnitID = 2, Unit = "box", Price1 = 1 } } });
        // A locked goods and an unknown unit 2 are reported together.
        Assert.Equal("当前商品禁止修改价格！商品单位价格信息第:【2】条:未获取到商品单位价格信息", refused.GetProperty("msg").GetString());
        // The locked goods keeps Price1 5.
        Assert.Equal(5L, Convert.ToInt64(app.Sql(ErpCatalog, "SELECT Price1 FROM BD_Goods_Price WHERE GoodsID = @g", ("@g", locked)).Rows[0][0]));
    }

    [Fact]
    public async Task SaveGoodsInfoInCfgPriceForCS_SavesPricesForAnOpenIdOfTheCallingCompany_AndRefusesAnEmptyOpenId()
    {
        var s = await JalleDexSession.Open(app, "JGCS", ErpCatalog);
        var id = Convert.ToInt64(app.Sql(ErpCatalog, "INSERT INTO BD_Goods (GoodsNo, GoodsName, Stt, AllowChangePrice, CreateDate) VALUES (@no, @no, 1, 1, GETDATE()); SELECT SCOPE_IDENTITY()",
            ("@no", s.Company)).Rows[0][0]);
        app.Sql(ErpCatalog, "INSERT INTO BD_Goods_Price (GoodsID, UnitID, Unit, Convfactor, BarCode, Price1, Stt) VALUES (@g, 1, 'pc', 1, '690', 5, 1)", ("@g", id));
        object Prices(string openid) => new { GoodsID = id, openid, cfgPrices = new[] { new { UnitID = 1, Unit = "pc", Price1 = 7.5m } } };
        string Price1() => app.Sql(ErpCatalog, "SELECT CAST(Price1 AS varchar(10)) FROM BD_Goods_Price WHERE GoodsID = @g", ("@g", id)).Rows[0][0].ToString();

        // An empty openid is refused and the price stays 5.
        var refused = await SignedPost(s.Company, s.Token, "api/Good/SaveGoodsInfoInCfgPriceForCS", Prices(""));
        Assert.Equal((false, "无效的命令"), (refused.GetProperty("Success").GetBoolean(), refused.GetProperty("msg").GetString()));
        Assert.Equal("5", Price1());

        // With an openid, the price is saved as in SaveGoodsInfoInCfgPrice.
        var saved = await SignedPost(s.Company, s.Token, "api/Good/SaveGoodsInfoInCfgPriceForCS", Prices("wx-" + s.Company));
        Saved(saved);
        Assert.Equal(id, saved.GetProperty("Model").GetProperty("goodid").GetInt64());
        Assert.Equal("7.5", Price1());
    }
}
