using System.Text.Json;
using Xunit;
using static Enterprise.Tests.JalleDexJobs;

namespace Enterprise.Tests;

/// <summary>
/// JalleDex Web API basic-data jobs (api/Basic): employees, finance accounts, price trail and goods serials, and
/// customers/suppliers with their types (insert, update, update by field, delete while used), each on its own
/// account set with rows put in through SQL.
/// </summary>
[Collection("apps")]
public class JalleDexBasicJobsTests
{
    private readonly AppHost app;

    public JalleDexBasicJobsTests(AppHost app) => this.app = app;

    [Fact]
    public async Task GetEmployee_ReturnsEmployeesWithDepartmentDraftWarehouseAndOperatorFlag()
    {
        // Employee E01 points at department 1, draft warehouse 1 and an operator row, so every
        // joined column can be checked. E02 has department 0, which matches no row.
        var s = await JalleDexSession.Open(app, "JB");
        s.Sql(@"INSERT INTO BD_Dept (DeptCode, DeptName) VALUES ('D1', 'Sales');
                INSERT INTO BD_Whs (WhsNO, WhsName, Stt, IsDefaultWhs) VALUES ('K01', 'Main store', 1, 0);
                INSERT INTO BD_Employee (ElyCode, ElyName, DeptId, DraftWhsID, Tel, Stt) VALUES ('E01', 'Ann Lee', 1, 1, '555', 1);
                INSERT INTO BD_Employee (ElyCode, ElyName, DeptId, Stt) VALUES ('E02', 'Bob Wu', 0, 1);
                INSERT INTO BD_Operator (ElyID) VALUES (1)");

        // Empty filters with pageIndex 0 and pageSize 0 return both employees, so a zero page size
        // is read as no paging here.
        var all = await s.Get("api/Basic/GetEmployee?ElyCode=&ElyName=&pageIndex=0&pageSize=0");
        var rows = all.GetProperty("Data").EnumerateArray().ToDictionary(r => r.GetProperty("ElyCode").GetString());
        Assert.Equal(2, rows.Count);
        Assert.Equal(("Sales", "K01", "555", 1), (rows["E01"].GetProperty("DeptName").GetString(), rows["E01"].GetProperty("WhsNO").GetString(),
            rows["E01"].GetProperty("Tel").GetString(), rows["E01"].GetProperty("OperatorElyID").GetInt32()));
        // An employee with no operator row gets OperatorElyID 0, not null. A department id with no
        // match gives a null DeptName.
        Assert.Equal((JsonValueKind.Null, 0), (rows["E02"].GetProperty("DeptName").ValueKind, rows["E02"].GetProperty("OperatorElyID").GetInt32()));

        // The name filter matches part of a name: "Wu" finds "Bob Wu".
        Assert.Equal(new[] { "E02" }, Column(await s.Get("api/Basic/GetEmployee?ElyCode=&ElyName=Wu&pageIndex=0&pageSize=0"), "ElyCode"));
        // The code filter also matches part of a code: "01" finds E01.
        Assert.Equal(new[] { "E01" }, Column(await s.Get("api/Basic/GetEmployee?ElyCode=01&ElyName=&pageIndex=0&pageSize=0"), "ElyCode"));
        // Page 2 with page size 1 over two employees holds exactly one row.
        Assert.Single(Column(await s.Get("api/Basic/GetEmployee?ElyCode=&ElyName=&pageIndex=2&pageSize=1"), "ElyCode"));
    }

    [Fact]
    public async Task GetFinance_LeavesOutTheRootAccountAndFiltersByNumberNameAndPath()
    {
        var s = await JalleDexSession.Open(app, "JB");
        // Paths grow by one five-digit segment per level. The root is '00001', its children are
        // '00001' plus '00001' and '00002', and so on down.
        s.Sql(@"INSERT INTO BD_Finance (FinanceNO, FinanceName, Path, Stt) VALUES ('0000', 'Accounts', '00001', 1);
                INSERT INTO BD_Finance (FinanceNO, FinanceName, Path, Stt) VALUES ('1001', 'Cash', '0000100001', 1);
                INSERT INTO BD_Finance (FinanceNO, FinanceName, Path, Stt) VALUES ('1002', 'Bank', '0000100002', 1);
                INSERT INTO BD_Finance (FinanceNO, FinanceName, Path, Stt) VALUES ('100201', 'Bank A', '000010000200001', 1)");
        const string url = "api/Basic/GetFinance?FinanceNO={0}&FinanceName={1}&Path={2}";

        // The root account 0000 is left out even when no filter is given.
        Assert.Equal(new[] { "1001", "1002", "100201" }, Column(await s.Get(string.Format(url, "", "", "")), "FinanceNO").OrderBy(n => n));
        // A Path filter returns the account with that path and every account below it: 1002 and
        // its child 100201.
        Assert.Equal(new[] { "1002", "100201" }, Column(await s.Get(string.Format(url, "", "", "0000100002")), "FinanceNO").OrderBy(n => n));
        Assert.Equal(new[] { "100201" }, Column(await s.Get(string.Format(url, "", "Bank A", "")), "FinanceNO"));
        Assert.Equal(new[] { "1001" }, Column(await s.Get(string.Format(url, "1001", "", "")), "FinanceNO"));
    }

    [Fact]
    public async Task GetPriceTrail_ReturnsLastPricesOfPartnersPerGoodsUnit()
    {
        var s = await JalleDexSession.Open(app, "JB");
        // Partners 1 and 2, goods 1 with units 1 (pc) and 2 (box); the trail row of unit 3 has no price row.
        s.Sql(@"INSERT INTO BD_Btype (BTypeCode, BTypeName, Stt) VALUES ('B01', 'Acme', 1);
                INSERT INTO BD_Btype (BTypeCode, BTypeName, Stt) VALUES ('B02', 'Beta', 1);
                INSERT INTO BD_Goods (GoodsNo, GoodsName, Stt) VALUES ('G1', 'Bolt', 1);
                INSERT INTO BD_Goods_Price (GoodsID, UnitID, Unit, Convfactor, Stt) VALUES (1, 1, 'pc', 1, 1);
                INSERT INTO BD_Goods_Price (GoodsID, UnitID, Unit, Convfactor, Stt) VALUES (1, 2, 'box', 10, 1);
                INSERT INTO BD_PriceTrail (BtypeID, GoodsID, UnitID, PchPrice, SellPrice) VALUES (1, 1, 1, 2, 3);
                INSERT INTO BD_PriceTrail (BtypeID, GoodsID, UnitID, PchPrice, SellPrice) VALUES (2, 1, 2, 19, 28);
                INSERT INTO BD_PriceTrail (BtypeID, GoodsID, UnitID, PchPrice, SellPrice) VALUES (2, 1, 3, 99, 99)");

        // The price trail row for unit 3 has no goods price row and is left out, so only pc and
        // box come back.
        var all = await s.Get("api/Basic/GetPriceTrail?GoodsID=1&BtypeID=");
        Assert.Equal(new[] { "box", "pc" }, Column(all, "Unit").OrderBy(n => n));
        var box = all.GetProperty("Data").EnumerateArray().Single(r => r.GetProperty("Unit").GetString() == "box");
        // The box row comes from partner 2's trail row, with prices 19 and 28.
        Assert.Equal(("B02", "Bolt", 19m, 28m), (box.GetProperty("BTypeCode").GetString(), box.GetProperty("GoodsName").GetString(),
            box.GetProperty("PchPrice").GetDecimal(), box.GetProperty("SellPrice").GetDecimal()));
        Assert.Equal(new[] { "Acme" }, Column(await s.Get("api/Basic/GetPriceTrail?GoodsID=&BtypeID=1"), "BTypeName"));
        // Goods with no trail give an empty list, not a refusal.
        Assert.Empty(Column(await s.Get("api/Basic/GetPriceTrail?GoodsID=2&BtypeID="), "Unit"));
    }

    [Fact]
    public async Task GetGoodsSerial_FindsSerialsByGoodsAndPartOfTheSerial()
    {
        var s = await JalleDexSession.Open(app, "JB");
        // Serial IMEI-1001 names attribute row 1 (Black). The others use Ppt1ID 0, which matches
        // no attribute row.
        s.Sql(@"INSERT INTO BD_Whs (WhsNO, WhsName, Stt, IsDefaultWhs) VALUES ('K01', 'Main store', 1, 0);
                INSERT INTO BD_Whs_Position (WhsPtNO, WhsPtName, WhsID, WhsPtType, Stt) VALUES ('P1', 'Shelf A', 1, 0, 1);
                INSERT INTO BD_Goods (GoodsNo, GoodsName, Stt) VALUES ('G1', 'Phone', 1);
                INSERT INTO BD_Goods (GoodsNo, GoodsName, Stt) VALUES ('G2', 'Tablet', 1);
                INSERT INTO BD_Goods_Ppt1 (PptNO, Value) VALUES ('C1', 'Black');
                INSERT INTO BD_Goods_Serial (GoodsID, WhsID, WhsPtID, Ppt1ID, Ppt2ID, Serial, BatchNumber, Flag) VALUES (1, 1, 1, 1, 0, 'IMEI-1001', 'B1', 1);
                INSERT INTO BD_Goods_Serial (GoodsID, WhsID, WhsPtID, Ppt1ID, Ppt2ID, Serial, BatchNumber, Flag) VALUES (1, 1, 1, 0, 0, 'IMEI-1002', 'B1', 1);
                INSERT INTO BD_Goods_Serial (GoodsID, WhsID, WhsPtID, Ppt1ID, Ppt2ID, Serial, BatchNumber, Flag) VALUES (2, 1, 1, 0, 0, 'TAB-2001', 'B2', 1)");

        var phone = await s.Get("api/Basic/GetGoodsSerial?GoodsID=1&Serial=");
        Assert.Equal(new[] { "IMEI-1001", "IMEI-1002" }, Column(phone, "Serial").OrderBy(n => n));
        var first = phone.GetProperty("Data").EnumerateArray().Single(r => r.GetProperty("Serial").GetString() == "IMEI-1001");
        Assert.Equal(("Phone", "K01", "P1", "Black"), (first.GetProperty("GoodsName").GetString(), first.GetProperty("WhsNO").GetString(),
            first.GetProperty("WhsPtNO").GetString(), first.GetProperty("Value1").GetString()));
        // The serial filter matches part of a serial.
        Assert.Equal(new[] { "IMEI-1002" }, Column(await s.Get("api/Basic/GetGoodsSerial?GoodsID=&Serial=1002"), "Serial"));
        // GoodsID takes a comma-separated list. Goods 3 does not exist and adds nothing.
        Assert.Equal(new[] { "TAB-2001" }, Column(await s.Get("api/Basic/GetGoodsSerial?GoodsID=2,3&Serial=TAB"), "Serial"));
    }

    [Fact]
    public async Task InsertBtypeType_NumbersThePathUnderItsParent_AndRefusesBadTypes()
    {
        var s = await JalleDexSession.Open(app, "JB");
        // Root type, BtypeTypeID 1, path '00001', with no children yet.
        s.Sql("INSERT INTO BD_Btype_Type (TypeCode, TypeName, ParID, Lvl, Path, SonNum, Stt) VALUES ('00', 'All', 0, 1, '00001', 0, 1)");
        object Type(string code, string name, int parent) => new { data = new { BtypeType = new { TypeCode = code, TypeName = name, ParID = parent } } };

        Ok(await s.PostExact("api/Basic/InsertBtypeType", Type("T01", "Retail", 1)));
        Ok(await s.PostExact("api/Basic/InsertBtypeType", Type("T02", "Wholesale", 1)));
        // Parent 3 is T02, the second child inserted under the root.
        Ok(await s.PostExact("api/Basic/InsertBtypeType", Type("T0201", "Export", 3)));
        var rows = s.Sql("SELECT TypeCode, Path, Lvl, SonNum, Stt FROM BD_Btype_Type ORDER BY BtypeTypeID").Rows.Cast<System.Data.DataRow>()
            .Select(r => $"{r[0]} {r[1]} {r[2]} {r[3]} {r[4]}").ToList();
        // Each child gets Lvl = parent Lvl + 1 and path = parent path + next five-digit number.
        // The parent's SonNum counts its children: the root ends at 2, T02 at 1.
        Assert.Equal(new[] { "00 00001 1 2 True", "T01 0000100001 2 0 True", "T02 0000100002 2 1 True", "T0201 000010000200001 3 0 True" }, rows);

        // One request reports every failed check in one message: duplicate code, empty name and
        // parent 0.
        Refused(await s.PostExact("api/Basic/InsertBtypeType", Type("T01", "", 0)), "该往来单位类别编号已存在!往来单位类型名称不能为空!往来单位父类不能为空!");
        // A partner now sits under type 2 (T01).
        s.Sql("INSERT INTO BD_Btype (BTypeCode, BTypeName, BtypeTypeID, Stt) VALUES ('B01', 'Acme', 2, 1)");
        // A type that holds partners may not get child types.
        Refused(await s.PostExact("api/Basic/InsertBtypeType", Type("T0101", "Online", 2)), "当前往来单位类别下已经存在往来单位数据，不允许插入往来单位类别;");
        // Both refused inserts wrote nothing; the four types from above remain.
        Assert.Equal(4L, Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM BD_Btype_Type")));

        // Four types with page size 3: page 2 holds only the fourth, so pages count from 1.
        var page = await s.Get("api/Basic/GetBtypeType?pageIndex=2&pageSize=3");
        Assert.Equal(new[] { "T0201" }, Column(page, "TypeCode"));
        // A page past the end is refused with a message rather than returned empty.
        Refused(await s.Get("api/Basic/GetBtypeType?pageIndex=3&pageSize=3"), "查询失败");
    }

    /// <summary>Types 1 (T01) and 2 (T02), area A1, employee E01, partner B01 'Acme' (BTypeID 1, custom value row 1).</summary>
    private static async Task<JalleDexSession> PartnerSet(AppHost app)
    {
        var s = await JalleDexSession.Open(app, "JB");
        // Types, area and employee each get id 1 or 2 in insert order. AllowBtypeRepeat 0 forbids
        // a second partner with the same name.
        s.Sql(@"INSERT INTO BD_Btype_Type (TypeCode, TypeName, ParID, Lvl, Path, Stt) VALUES ('T01', 'Retail', 0, 1, '00001', 1);
                INSERT INTO BD_Btype_Type (TypeCode, TypeName, ParID, Lvl, Path, Stt) VALUES ('T02', 'Wholesale', 0, 1, '00002', 1);
                INSERT INTO BD_Area (AreaNO, AreaName) VALUES ('A1', 'East');
                INSERT INTO BD_Employee (ElyCode, ElyName) VALUES ('E01', 'Ann');
                INSERT INTO SS_SysCfg (CfgName, CfgValue) VALUES ('AllowBtypeRepeat', 0)");
        // Type, area and employee are sent by code; the stored row holds their ids.
        var acme = await s.PostExact("api/Basic/InsertBtype", new { data = new { Btype = new { BTypeCode = "B01", BTypeName = "Acme", BtypeTypeCode = "T01", AreaCode = "A1",
            ElyCode = "E01", PriceLvl = 25, Tel = "555", CustomVal = new { CustVal1 = "vip" } } } });
        Ok(acme);
        // Data carries the new BTypeID.
        Assert.Equal(1, acme.GetProperty("Data").GetInt32());
        return s;
    }

    /// <summary>
    /// Nulls read as "null" and decimals lose trailing zeros (10.00 becomes "10"), so rows compare
    /// as short strings.
    /// </summary>
    private static string Partner(JalleDexSession s, int id, string columns) =>
        string.Join("|", s.Sql($"SELECT {columns} FROM BD_Btype WHERE BTypeID = @id", ("@id", id)).Rows[0].ItemArray.Select(v => v is DBNull ? "null" : v is decimal d ? d.ToString("0.##") : v.ToString()));

    [Fact]
    public async Task InsertBtype_SavesPartnerWithItsCustomValues_AndRefusesDuplicatesAndUnknownCodes()
    {
        var s = await PartnerSet(app);
        // The codes T01, A1 and E01 were stored as ids 1, 1, 1. PriceTrack defaults to 1 and
        // PaidCircle to 0.
        Assert.Equal("B01|Acme|1|1|1|1|555|True|1|0", Partner(s, 1, "BTypeCode, BTypeName, BtypeTypeID, AreaID, ElyID, PriceLvl, Tel, Stt, PriceTrack, PaidCircle"));
        // The custom value row is tied to the partner through BaseID.
        Assert.Equal("vip|1", string.Join("|", s.Sql("SELECT CustVal1, BaseID FROM BD_Btype_CustomVal").Rows[0].ItemArray));

        var bad = await s.PostExact("api/Basic/InsertBtype", new { data = new { Btype = new { BTypeCode = "B01", BTypeName = "Acme", BtypeTypeCode = "T09", AreaCode = "A9", ElyCode = "E09" } } });
        // All failed checks come back together, each ending with ';'.
        Refused(bad, "往来单位编号【B01】已经存在;单位名称【Acme】已存在;单位类型ID不存在;区域ID不存在;职员ID不存在;");
        Refused(await s.PostExact("api/Basic/InsertBtype", new { data = new { Btype = new { BTypeCode = "", BTypeName = "" } } }), "单位编号不能为空;单位名称不能为空;单位类型ID不能为空;");
        // No refused insert added a partner.
        Assert.Equal(1L, Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM BD_Btype")));

        // With AllowBtypeRepeat 1, a second partner may share the name.
        s.Sql("UPDATE SS_SysCfg SET CfgValue = 1 WHERE CfgName = 'AllowBtypeRepeat'");
        Ok(await s.PostExact("api/Basic/InsertBtype", new { data = new { Btype = new { BTypeCode = "B02", BTypeName = "Acme", BtypeTypeCode = "T02" } } }));
        // Area and employee not sent are stored as 0, and Tel as an empty string.
        Assert.Equal("B02|2|0|0|", Partner(s, 2, "BTypeCode, BtypeTypeID, AreaID, ElyID, Tel"));
        // A custom value row is made even when no CustomVal is sent.
        Assert.Equal(1L, Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM BD_Btype_CustomVal WHERE BaseID = 2")));
    }

    [Fact]
    public async Task UpdateBtype_RewritesThePartnerAndItsCustomValues_KeepingCreateDate()
    {
        var s = await PartnerSet(app);
        // CreateDate and Boss are set outside the update request to show that UpdateBtype leaves
        // them alone.
        s.Sql("UPDATE BD_Btype SET CreateDate = '2020-01-02 03:04:05', Boss = 'Zed' WHERE BTypeID = 1");
        object Update(object priceTrack, string code = "B01X") => new { data = new { Btype = new { BTypeID = 1, BTypeCode = code, BTypeName = "Acme Ltd",
            BtypeTypeCode = "T02", PriceTrack = priceTrack, PaidCircle = 3, PaidDeadline = 10, CustomVal = new { CustValID = 1, CustVal2 = "north" } } } };

        Ok(await s.PostExact("api/Basic/UpdateBtype", Update(0)));
        // Fields left out of the request are rewritten: AreaID and ElyID drop to 0, PriceLvl
        // becomes 1. Boss and CreateDate keep their values.
        Assert.Equal("B01X|Acme Ltd|2|0|0|1|0|3|10|Zed|2020-01-02", Partner(s, 1, "BTypeCode, BTypeName, BtypeTypeID, AreaID, ElyID, PriceLvl, PriceTrack, PaidCircle, PaidDeadline, Boss, CONVERT(varchar(10), CreateDate, 23)"));
        // The custom value row is rewritten whole, so CustVal1 'vip' is cleared while CustVal2 is
        // set.
        Assert.Equal("|north|1", string.Join("|", s.Sql("SELECT CustVal1, CustVal2, BaseID FROM BD_Btype_CustomVal WHERE CustValID = 1").Rows[0].ItemArray));

        s.Sql("INSERT INTO BD_Btype (BTypeCode, BTypeName, Stt) VALUES ('B02', 'Beta', 1)");
        // A taken code and a PriceTrack outside 0 and 1 are reported together.
        Refused(await s.PostExact("api/Basic/UpdateBtype", Update(2, "B02")), "往来单位编号【B02】已经存在;是否启用价格跟踪只能传入0或1;");
        Refused(await s.PostExact("api/Basic/UpdateBtype", new { data = new { Btype = new { BTypeID = 9, BTypeCode = "B09" } } }), "未获取到往来单位信息");
        // Neither refusal changed the stored partner.
        Assert.Equal("B01X|0", Partner(s, 1, "BTypeCode, PriceTrack"));
    }

    [Fact]
    public async Task UpdateBtypeNeeded_WritesOnlyTheNamedFields_OrNothingWhenOneIsWrong()
    {
        var s = await PartnerSet(app);
        // needColumns is a comma-separated list of lowercase name=value pairs. btypetypecode is
        // resolved to a type id.
        Ok(await s.PostExact("api/Basic/UpdateBtypeNeeded", new { btypeID = 1, needColumns = "btypename=Acme Group,tel=777,pricetrack=0,btypetypecode=T02,paidcircle=9,paiddeadline=10" }));
        // Only the named fields change; AreaID and ElyID keep 1, unlike with UpdateBtype.
        Assert.Equal("B01|Acme Group|777|0|2|0|10|1|1", Partner(s, 1, "BTypeCode, BTypeName, Tel, PriceTrack, BtypeTypeID, PaidCircle, PaidDeadline, AreaID, ElyID"));

        // One bad code refuses the whole list, so tel=888 is not written either.
        Refused(await s.PostExact("api/Basic/UpdateBtypeNeeded", new { btypeID = 1, needColumns = "tel=888,btypetypecode=T09,elycode=E09" }), "单位类型ID不存在;职员编号不存在;");
        Refused(await s.PostExact("api/Basic/UpdateBtypeNeeded", new { btypeID = 1, needColumns = "pricetrack=5" }), "是否启用价格跟踪只能传入0或1;");
        Assert.Equal("777|0", Partner(s, 1, "Tel, PriceTrack"));
    }

    [Fact]
    public async Task DeleteBtype_RefusedWhileABillNamesThePartner_ElseDeletesItAndItsGoodsNumbers()
    {
        var s = await PartnerSet(app);
        // Bill type 11 maps a bill name to its table, and a sell bill names partner 1. Partner 2
        // owns one goods number row.
        s.Sql(@"INSERT INTO BD_Btype (BTypeCode, BTypeName, Stt) VALUES ('B02', 'Beta', 1);
                INSERT INTO PD_BillType (BillTypeID, BillName, BillTable, BillDetail) VALUES (11, '销售单', 'PD_SellBill', 'PD_SellDetail');
                INSERT INTO PD_SellBill (BTypeID) VALUES (1);
                INSERT INTO BD_Goods_NO (GoodsID, BTypeID, GoodsNO) VALUES (5, 2, 'X-5')");

        // The refusal names the bill from PD_BillType's BillName.
        Refused(await s.PostExact("api/Basic/DeleteBtype", new { data = new { bTypeID = 1 } }), "往来单位在【销售单】中被使用，不能删除！");
        var deleted = await s.PostExact("api/Basic/DeleteBtype", new { data = new { bTypeID = 2 } });
        Assert.Equal("删除成功", deleted.GetProperty("Message").GetString());
        Assert.Equal(new[] { 1L }, s.Sql("SELECT BTypeID FROM BD_Btype").Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt64(r[0])));
        // Deleting partner 2 also removed its goods number rows.
        Assert.Equal(0L, Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM BD_Goods_NO")));
    }
}
