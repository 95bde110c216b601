using System.Text;
using System.Text.Json;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// D9App's login jobs over HTTP (log in, log off, QR code information) and the phone entry
/// (/D9Phone/Call) on an account set of the test's own, listed in D9Master.D9AccountList.
/// </summary>
[Collection("apps")]
public class D9LoginJobsTests
{
    private readonly AppHost host;

    public D9LoginJobsTests(AppHost host) => this.host = host;

    /// <summary>A D9 client with its own cookies (its own login session).</summary>
    private static HttpClient NewClient() =>
        new(new HttpClientHandler { UseCookies = true }) { BaseAddress = new Uri("http://127.0.0.1:8081/"), Timeout = TimeSpan.FromMinutes(3) };

    private static string Md5(string text) =>
        Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>Lists a new account set in D9Master and gives it a user admin/pw1 (plain) and md5user/pw2 (stored as MD5).</summary>
    private (string ZtName, string DbName, string UserCode) NewAccountSet()
    {
        string id = Guid.NewGuid().ToString("N")[..8];
        string zt = "账套" + id, db = "D9T" + id, userCode = "UC" + id;
        host.Sql("D9Master", "INSERT INTO D9AccountList(UserCode,FullName,DbName,d9phonecode,Deleted) VALUES(@u,@f,@d,@p,0)",
            ("@u", userCode), ("@f", zt), ("@d", db), ("@p", "PHONE" + id));
        host.Sql(db, "INSERT INTO MdD9_User(LoginID,LoginName,PassWord,SysType,TypeID_,Deleted) VALUES('L1','admin','pw1',1,'7',0)");
        host.Sql(db, "INSERT INTO MdD9_User(LoginID,LoginName,PassWord,SysType,TypeID_,Deleted) VALUES('L2','md5user',@p,0,'8',0)", ("@p", Md5("pw2")));
        host.Sql(db, "INSERT INTO D9ZTInfo(Version,VersionCategory) VALUES('9.8.7','Std')");
        return (zt, db, userCode);
    }

    /// <summary>Posts the body as text: the actions read the raw request body themselves (an application/json
    /// body would already have been read by MVC's JSON value provider).</summary>
    private static async Task<JsonElement> Post(HttpClient client, string path, object body)
    {
        var response = await client.PostAsync(path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8));
        string text = await response.Content.ReadAsStringAsync();
        int error = text.IndexOf("exceptionMessage\">");
        Assert.True(response.IsSuccessStatusCode, path + ": " + (int)response.StatusCode + " " + (error < 0 ? text : text[error..])[..Math.Min(text.Length - Math.Max(error, 0), 1500)]);
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    private static Task<JsonElement> Login(HttpClient client, string zt, string user, string password) =>
        Post(client, "D9WebLogin/D9Login", new { ZtName = zt, LoginName = user, PassWord = password });

    [Fact]
    public async Task Login_signs_the_user_in_and_welcomes_them()
    {
        var (zt, _, _) = NewAccountSet();
        var result = await Login(host.D9, zt, "admin", "pw1");
        Assert.Equal("1", result.GetProperty("Code").GetString());
        Assert.Equal("登录成功，欢迎您 admin", result.GetProperty("Data").GetString());
    }

    [Fact]
    public async Task Login_takes_the_password_plain_or_as_MD5_and_refuses_an_unknown_account_set()
    {
        var (zt, _, _) = NewAccountSet();
        using var client = NewClient();
        // Stored as MD5, typed plain.
        Assert.Equal("1", (await Login(client, zt, "md5user", "pw2")).GetProperty("Code").GetString());
        // Stored as MD5, sent as the MD5 itself.
        Assert.Equal("1", (await Login(client, zt, "md5user", Md5("pw2"))).GetProperty("Code").GetString());
        // An account set that D9AccountList does not list, or lists as deleted.
        var unknown = await Login(client, "没有这个账套", "admin", "pw1");
        Assert.Equal("0", unknown.GetProperty("Code").GetString());
        Assert.Equal("无此账套：没有这个账套，您还剩2次机会。", unknown.GetProperty("Msg").GetString());
        host.Sql("D9Master", "UPDATE D9AccountList SET Deleted=1 WHERE FullName=@f", ("@f", zt));
        var deleted = await Login(client, zt, "admin", "pw1");
        Assert.StartsWith("无此账套：", deleted.GetProperty("Msg").GetString());
        // A good login clears the count of failed tries of the session.
        host.Sql("D9Master", "UPDATE D9AccountList SET Deleted=0 WHERE FullName=@f", ("@f", zt));
        Assert.Equal("1", (await Login(client, zt, "admin", "pw1")).GetProperty("Code").GetString());
        Assert.Equal("登录名称或密码错误，您还剩2次机会。", (await Login(client, zt, "admin", "bad")).GetProperty("Msg").GetString());
        Assert.Equal("1", (await Login(client, zt, "admin", "pw1")).GetProperty("Code").GetString());
    }

    [Fact]
    public async Task Wrong_passwords_count_down_the_tries_then_every_login_waits_out_the_countdown()
    {
        var (zt, _, _) = NewAccountSet();
        using var client = NewClient();
        Assert.Equal("登录名称或密码错误，您还剩2次机会。", (await Login(client, zt, "admin", "bad")).GetProperty("Msg").GetString());
        Assert.Equal("登录名称或密码错误，您还剩1次机会。", (await Login(client, zt, "admin", "bad")).GetProperty("Msg").GetString());
        var third = await Login(client, zt, "admin", "bad");
        Assert.Equal("0", third.GetProperty("Code").GetString());
        Assert.Equal("抱歉，请 60s 后再进行登录操作。", third.GetProperty("Msg").GetString());

        // The right password is refused too, from any session, until the countdown has run out.
        using var other = NewClient();
        var refused = await Login(other, zt, "admin", "pw1");
        Assert.Equal("0", refused.GetProperty("Code").GetString());
        Assert.Matches(@"^抱歉，请 \d+s 后再进行登录操作。$", refused.GetProperty("Msg").GetString());
        var started = DateTime.UtcNow;
        JsonElement result;
        do
        {
            await Task.Delay(2000);
            result = await Login(other, zt, "admin", "pw1");
        }
        while (result.GetProperty("Code").GetString() == "0" && DateTime.UtcNow - started < TimeSpan.FromSeconds(90));
        Assert.Equal("1", result.GetProperty("Code").GetString());
        Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 50, 90);
    }

    [Fact]
    public async Task Logoff_ends_the_login_of_the_session()
    {
        var (zt, _, _) = NewAccountSet();
        using var client = NewClient();
        await Login(client, zt, "admin", "pw1");
        Assert.True((await client.PostAsync("D9WebLogin/GetQrcodeInfo", new StringContent("{}"))).IsSuccessStatusCode);

        var result = await Post(client, "D9WebLogin/D9Logoff", new { });
        Assert.Equal("1", result.GetProperty("Code").GetString());
        Assert.Equal("注销成功。", result.GetProperty("Data").GetString());
        // The session no longer names the account set, so its version is not read any more.
        var after = await client.PostAsync("D9WebLogin/GetQrcodeInfo", new StringContent("{}"));
        Assert.False(after.IsSuccessStatusCode && (await after.Content.ReadAsStringAsync()).Contains("9.8.7"));
    }

    [Fact]
    public async Task QR_code_information_gives_the_user_code_and_the_account_set_version()
    {
        var (zt, _, userCode) = NewAccountSet();
        await Login(host.D9, zt, "admin", "pw1");
        var result = await Post(host.D9, "D9WebLogin/GetQrcodeInfo", new { });
        Assert.Equal("1", result.GetProperty("Code").GetString());
        Assert.Equal(userCode, result.GetProperty("Data").GetProperty("D9UserCode").GetString());
        Assert.Equal("9.8.7", result.GetProperty("Data").GetProperty("Version").GetString());
    }

    /// <summary>Two warehouses, a goods type with two goods, and their stock.</summary>
    private void StockRows(string db)
    {
        host.Sql(db, @"INSERT INTO BD_Whs_Type(TypeCode,TypeName,ParID,Lvl,Path,SonNum) VALUES('W','仓库',0,1,'00001',2);
            INSERT INTO BD_Whs(WhsNO,WhsName,WhsTypeID,Stt) VALUES('K1','一号仓',1,1);
            INSERT INTO BD_Whs(WhsNO,WhsName,WhsTypeID,Stt) VALUES('K2','二号仓',1,1);
            INSERT INTO BD_Goods_Type(TypeCode,ParID,Path,SonNum,Stt,TypeName,Lvl) VALUES('T1',0,'00001',0,1,'饮料',1);
            INSERT INTO BD_Goods(GoodsNo,GoodsName,GoodsTypeID,Del,Stt) VALUES('G1','可乐',1,0,1);
            INSERT INTO BD_Goods(GoodsNo,GoodsName,GoodsTypeID,Del,Stt) VALUES('G2','雪碧',1,0,1);
            INSERT INTO BD_Goods_Price(GoodsID,UnitID,Unit,Convfactor,Stt) VALUES(1,1,'瓶',1,1);
            INSERT INTO BD_Goods_Price(GoodsID,UnitID,Unit,Convfactor,Stt) VALUES(2,1,'瓶',1,1);
            INSERT INTO PD_GoodsStock(WhsID,GoodsID,Qty,Price,Total) VALUES(1,1,10,2,20);
            INSERT INTO PD_GoodsStock(WhsID,GoodsID,Qty,Price,Total) VALUES(2,1,5,2,10);
            INSERT INTO PD_GoodsStock(WhsID,GoodsID,Qty,Price,Total) VALUES(1,2,3,3,9);
            INSERT INTO PD_GoodsStock_Detail(StockID,WhsPtID,GoodsID,Qty,CostPrice) VALUES(1,0,1,10,2);
            INSERT INTO PD_GoodsStock_Detail(StockID,WhsPtID,GoodsID,Qty,CostPrice) VALUES(2,0,1,5,2);");
    }

    private static Task<JsonElement> Phone(HttpClient client, string method, object body) =>
        Post(client, "D9Phone/Call?method=" + method, body);

    private static object StockQuery(string db, string loginID, string countNub) =>
        new { DbName = db, LoginID = loginID, KTypeID_ = "", PTypeID_ = "", CountNub = countNub, SortParam = "", SortType = "", SortID = "", NotZero = 0, classLinear = 0 };

    [Fact]
    public async Task Phone_stock_report_totals_the_stock_of_each_goods()
    {
        var (_, db, _) = NewAccountSet();
        StockRows(db);
        var result = await Phone(host.D9, "GetStockReport", StockQuery(db, "L1", "1"));
        Assert.Equal("1", result.GetProperty("Code").GetString());
        var data = result.GetProperty("Data");
        Assert.Equal(18m, decimal.Parse(data.GetProperty("SumQty").GetString()));
        Assert.Equal(39m, decimal.Parse(data.GetProperty("SumTotal").GetString()));
        var rows = data.GetProperty("BodyList").EnumerateArray().ToDictionary(r => r.GetProperty("PTypeCode").GetString());
        Assert.Equal(15m, decimal.Parse(rows["G1"].GetProperty("Qty").GetString()));
        Assert.Equal(3m, decimal.Parse(rows["G2"].GetProperty("Qty").GetString()));
    }

    [Fact]
    public async Task Phone_stock_report_keeps_to_the_warehouses_of_the_users_role_and_pages_by_twenty()
    {
        var (_, db, _) = NewAccountSet();
        StockRows(db);
        // md5user (operator 8) has a role that may see warehouse 1 only.
        host.Sql(db, @"INSERT INTO SS_Role(RoleName,WhsLimitTag,BtypeLimitTag,FinanceLimitTag) VALUES('一号仓',1,2,2);
            INSERT INTO SS_Oper_Role(OperID,RoleID) VALUES(8,1);
            INSERT INTO SS_Whs_Jur(RoleID,WhsID,Flag) VALUES(1,1,0);");
        var limited = (await Phone(host.D9, "GetStockReport", StockQuery(db, "L2", "1"))).GetProperty("Data");
        Assert.Equal(13m, decimal.Parse(limited.GetProperty("SumQty").GetString()));
        var rows = limited.GetProperty("BodyList").EnumerateArray().ToDictionary(r => r.GetProperty("PTypeCode").GetString());
        Assert.Equal(10m, decimal.Parse(rows["G1"].GetProperty("Qty").GetString()));

        // 22 goods in all: page 1 holds 20 of them, page 2 the other 2.
        host.Sql(db, string.Concat(Enumerable.Range(3, 20).Select(i => $"INSERT INTO BD_Goods(GoodsNo,GoodsName,GoodsTypeID,Del,Stt) VALUES('G{i}','商品{i}',1,0,1);")));
        Assert.Equal(20, (await Phone(host.D9, "GetStockReport", StockQuery(db, "L1", "1"))).GetProperty("Data").GetProperty("BodyList").GetArrayLength());
        Assert.Equal(2, (await Phone(host.D9, "GetStockReport", StockQuery(db, "L1", "2"))).GetProperty("Data").GetProperty("BodyList").GetArrayLength());
    }

    [Fact]
    public async Task Phone_record_method_gives_the_stock_quantity_of_goods_and_unknown_methods_are_not_found()
    {
        var (_, db, _) = NewAccountSet();
        StockRows(db);
        var result = await Phone(host.D9, "GetPTypeStockQty", new { DbName = db, PTypeList = new[] { new { PTypeID = "1", KTypeID = "2", CargoID = "" } } });
        Assert.Equal("1", result.GetProperty("Code").GetString());
        var row = Assert.Single(result.GetProperty("Data").EnumerateArray());
        Assert.Equal(5m, decimal.Parse(row.GetProperty("BaseQty").GetString()));
        Assert.Equal(2, row.GetProperty("KTypeID").GetInt32());

        var missing = await host.D9.PostAsync("D9Phone/Call?method=NoSuchMethod", new StringContent("{}"));
        Assert.Equal(404, (int)missing.StatusCode);
    }
}
