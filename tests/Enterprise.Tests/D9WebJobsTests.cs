using System.Data;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// A D9App web session of a test's own: a new account set (catalog ZT_D9Web&lt;id&gt;, listed in D9Master.D9AccountList
/// under a name of its own) with the administrator admin/pw (LoginID L1, SysType 1), and a client with its own cookies
/// signed in to it through D9WebLogin/D9Login. The actions read the raw body, so bodies go as text/plain.
/// </summary>
internal sealed class D9WebSession : IDisposable
{
    public readonly AppHost Host;
    public readonly string Id = Guid.NewGuid().ToString("N")[..8];
    public readonly HttpClient Client = AppHost.NewD9Client();
    public string Db => "ZT_D9Web" + Id;
    public string Zt => "D9Web账套" + Id;
    public string PhoneCode => "D9WebPC" + Id;

    private D9WebSession(AppHost host) => Host = host;

    public static async Task<D9WebSession> Open(AppHost host)
    {
        var s = new D9WebSession(host);
        host.Sql("D9Master", "INSERT INTO D9AccountList(UserCode,FullName,DbName,d9phonecode,Deleted) VALUES(@u,@f,@d,@p,0)",
            ("@u", "UC" + s.Id), ("@f", s.Zt), ("@d", s.Db), ("@p", s.PhoneCode));
        s.Sql("INSERT INTO MdD9_User(LoginID,LoginName,PassWord,SysType,Deleted) VALUES('L1','admin','pw',1,0)");
        Assert.Equal("1", (await s.Post("D9WebLogin/D9Login", new { ZtName = s.Zt, LoginName = "admin", PassWord = "pw" })).Code());
        return s;
    }

    public DataTable Sql(string sql, params (string Name, object Value)[] parameters) => Host.Sql(Db, sql, parameters);

    public object Scalar(string sql, params (string Name, object Value)[] parameters) => Sql(sql, parameters).Rows[0][0];

    public Task<HttpResponseMessage> Send(string path, string body) => Client.PostAsync(path, new StringContent(body, Encoding.UTF8));

    public Task<JsonElement> Post(string path, object body) => Post(Client, path, body);

    /// <summary>Posts the body as text (the actions and the phone entry read the raw body themselves: an
    /// application/json body would already have been read by MVC's JSON value provider) and returns the answer;
    /// a failure shows the server's message.</summary>
    public static async Task<JsonElement> Post(HttpClient client, string path, object body)
    {
        var response = await client.PostAsync(path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8));
        string text = await response.Content.ReadAsStringAsync();
        int error = text.IndexOf("exceptionMessage\">");
        Assert.True(response.IsSuccessStatusCode, path + ": " + (int)response.StatusCode + " " + (error < 0 ? text : text[error..])[..Math.Min(text.Length - Math.Max(error, 0), 1500)]);
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>Lines of the nginx access log (all sites, the stand-ins' too) written since <paramref name="before"/> lines.</summary>
    public string[] LogSince(int before) => Log().Skip(before).ToArray();

    public string[] Log() => Host.Log("nginx/access.log").Split('\n', StringSplitOptions.RemoveEmptyEntries);

    public void Dispose() => Client.Dispose();
}

internal static class D9WebJson
{
    public static string Code(this JsonElement e) => e.GetProperty("Code").GetString();
    public static string Msg(this JsonElement e) => e.GetProperty("Msg").GetString();
    public static JsonElement Data(this JsonElement e) => e.GetProperty("Data");
    public static JsonElement[] Rows(this JsonElement e) => e.EnumerateArray().ToArray();
    public static string Str(this JsonElement e, string name) => e.GetProperty(name).ValueKind == JsonValueKind.Null ? null : e.GetProperty(name).ToString();
}

/// <summary>
/// D9App's web jobs on users (D9WebUserLimit, D9WebUserRight) and the selectors (D9WebSelector), over HTTP after D9Login,
/// each test on an account set of its own.
/// </summary>
[Collection("apps")]
public class D9WebJobsTests
{
    private readonly AppHost host;

    public D9WebJobsTests(AppHost host) => this.host = host;

    private static object NewUser(string name, string password = "p", string ely = "", string whs = "", string defEly = "", string whsIn = "", string loginId = "") =>
        new { LoginID = loginId, LoginName = name, LoginPassWord = password, ETypeID_ = ely, DefKTypeID = whs, DefETypeID = defEly, DefKTypeIDIn = whsIn };

    private static string LoginIdOf(D9WebSession s, string name) => (string)s.Scalar("SELECT LoginID FROM MdD9_User WHERE LoginName=@n AND Deleted=0", ("@n", name));

    private static void LimitTypes(D9WebSession s) =>
        s.Sql(@"INSERT INTO MdD9_UserLimitType(Sort,SortNum,SortName,LimitType,LimitName,Comment) VALUES
            ('A','10','销售','SaleBill','销售单',''),('A','9','销售','SaleRet','销售退货',''),('B','1','采购','PchBill','采购单',''),('G','1','服务端','SrvLogin','服务端登录','')");

    [Fact]
    public async Task Users_are_added_listed_edited_stopped_and_deleted()
    {
        using var s = await D9WebSession.Open(host);
        s.Sql("INSERT INTO BD_Employee(ElyName) VALUES('张三'); INSERT INTO BD_Employee(ElyName) VALUES('李四'); INSERT INTO BD_Whs(WhsName) VALUES('一号仓')");
        Assert.Equal("新增成功", (await s.Post("D9WebUserLimit/UpdateD9User", NewUser("clerk", "pw9", ely: "1", whs: "1", defEly: "2", whsIn: "1"))).Msg());
        var list = (await s.Post("D9WebUserLimit/GetD9User", new { Page = 0, PageSize = 10, LoginName = "" })).Data();
        Assert.Equal(2, list.GetProperty("Total").GetInt32());
        var clerk = list.GetProperty("TableList").Rows().Single(r => r.Str("LOGINNAME") == "clerk");
        Assert.Equal("张三", clerk.Str("ELYNAME"));
        Assert.False(clerk.TryGetProperty("PASSWORD", out _));
        var stored = s.Sql("SELECT EFullName,DefKTypeName,DefKTypeNameIn,DefETypeName FROM MdD9_User WHERE LoginName='clerk'").Rows[0];
        Assert.Equal(new object[] { "张三", "一号仓", "一号仓", "李四" }, stored.ItemArray);

        string id = clerk.Str("LOGINID");
        Assert.Equal("修改成功", (await s.Post("D9WebUserLimit/UpdateD9User", NewUser("clerk2", ely: "2", loginId: id))).Msg());
        Assert.Equal("修改成功", (await s.Post("D9WebUserLimit/UpdateD9UserState", new { LoginID = id, IsStop = "1" })).Msg());
        var edited = (await s.Post("D9WebUserLimit/GetD9User", new { Page = 0, PageSize = 10, LoginName = "clerk" })).Data().GetProperty("TableList").Rows().Single();
        Assert.Equal(("clerk2", "李四", 1), (edited.Str("LOGINNAME"), edited.Str("ELYNAME"), edited.GetProperty("ISSTOP").GetInt32()));
        // A password given with the edit replaces the old one; an edit without one keeps it.
        Assert.Equal("p", s.Scalar("SELECT PassWord FROM MdD9_User WHERE LoginID=@id", ("@id", id)));
        await s.Post("D9WebUserLimit/UpdateD9User", NewUser("clerk2", "", ely: "2", loginId: id));
        Assert.Equal("p", s.Scalar("SELECT PassWord FROM MdD9_User WHERE LoginID=@id", ("@id", id)));

        Assert.Equal("删除成功", (await s.Post("D9WebUserLimit/DeleteD9User", new { LoginID = id })).Msg());
        Assert.Equal(1, (await s.Post("D9WebUserLimit/GetD9User", new { Page = 0, PageSize = 10, LoginName = "" })).Data().GetProperty("Total").GetInt32());
    }

    [Fact]
    public async Task A_new_user_gets_every_limit_type_off_and_rights_to_itself_and_from_the_administrators()
    {
        using var s = await D9WebSession.Open(host);
        LimitTypes(s);
        s.Sql("INSERT INTO MdD9_User(LoginID,LoginName,SysType,Deleted) VALUES('L2','boss',1,0); INSERT INTO MdD9_User(LoginID,LoginName,SysType,Deleted) VALUES('L3','other',0,0)");
        await s.Post("D9WebUserLimit/UpdateD9User", NewUser("clerk"));
        string id = LoginIdOf(s, "clerk");
        Assert.Equal(Guid.Parse(id).ToString().ToUpperInvariant(), id);
        var limits = s.Sql("SELECT LimitType,LimitValue,Sort,SortName FROM MdD9_UserLimit WHERE TypeID_=@id ORDER BY LimitType", ("@id", id));
        Assert.Equal(new[] { "PchBill", "SaleBill", "SaleRet", "SrvLogin" }, limits.AsEnumerable().Select(r => (string)r[0]));
        Assert.All(limits.AsEnumerable(), r => Assert.Equal(0, Convert.ToInt32(r[1])));
        // Rights: the user sees itself, and each administrator (SysType 1) sees the new user; other users do not.
        var rights = s.Sql("SELECT LoginID FROM MdD9_UserRight WHERE RightID=@id ORDER BY LoginID", ("@id", id)).AsEnumerable().Select(r => (string)r[0]);
        Assert.Equal(new[] { "L1", "L2", id }.OrderBy(x => x, StringComparer.Ordinal), rights.OrderBy(x => x, StringComparer.Ordinal));
    }

    [Fact]
    public async Task User_names_stay_unique_among_the_users_not_deleted_and_unknown_users_are_not_changed()
    {
        using var s = await D9WebSession.Open(host);
        Assert.Equal("名称为admin的用户已存在。", (await s.Post("D9WebUserLimit/UpdateD9User", NewUser("admin"))).Msg());
        await s.Post("D9WebUserLimit/UpdateD9User", NewUser("clerk"));
        string id = LoginIdOf(s, "clerk");
        // Renaming onto another user's name is refused; keeping its own name is not a clash.
        var clash = await s.Post("D9WebUserLimit/UpdateD9User", NewUser("admin", loginId: id));
        Assert.Equal(("0", "名称为admin的用户已存在。"), (clash.Code(), clash.Msg()));
        Assert.Equal("1", (await s.Post("D9WebUserLimit/UpdateD9User", NewUser("clerk", loginId: id))).Code());
        // A deleted user's name may be taken again.
        await s.Post("D9WebUserLimit/DeleteD9User", new { LoginID = id });
        Assert.Equal("新增成功", (await s.Post("D9WebUserLimit/UpdateD9User", NewUser("clerk"))).Msg());

        Assert.Equal("修改失败", (await s.Post("D9WebUserLimit/UpdateD9User", NewUser("nobody", loginId: "NO-SUCH-ID"))).Msg());
        Assert.Equal("修改失败", (await s.Post("D9WebUserLimit/UpdateD9UserState", new { LoginID = "NO-SUCH-ID", IsStop = "1" })).Msg());
        Assert.Equal("删除失败", (await s.Post("D9WebUserLimit/DeleteD9User", new { LoginID = "NO-SUCH-ID" })).Msg());
    }

    [Fact]
    public async Task User_lists_page_from_an_offset_filter_by_name_and_hide_system_users()
    {
        using var s = await D9WebSession.Open(host);
        s.Sql(@"INSERT INTO MdD9_User(LoginID,LoginName,SysType,Deleted) VALUES('L2','bob',0,0);
            INSERT INTO MdD9_User(LoginID,LoginName,SysType,Deleted) VALUES('L3','bobby',0,0);
            INSERT INTO MdD9_User(LoginID,LoginName,SysType,Deleted) VALUES('L4','bobsys',8,0);
            INSERT INTO MdD9_User(LoginID,LoginName,SysType,Deleted) VALUES('L5','bobgone',0,1);
            INSERT INTO MdD9_User(LoginID,LoginName,SysType,Deleted) VALUES('L6','zed',2,0)");
        foreach (var path in new[] { "D9WebUserLimit/GetD9User", "D9WebUserRight/GetD9User" })
        {
            Assert.Equal(4, (await s.Post(path, new { Page = 0, PageSize = 10, LoginName = "" })).Data().GetProperty("Total").GetInt32());
            // Page is the number of rows to skip: Page 1 with PageSize 1 gives the second row only.
            var second = (await s.Post(path, new { Page = 1, PageSize = 1, LoginName = "bob" })).Data();
            Assert.Equal(2, second.GetProperty("Total").GetInt32());
            Assert.Equal("bobby", second.GetProperty("TableList").Rows().Single().Str("LOGINNAME"));
        }
        // The limits list puts the higher SysType first, the rights list keeps the order of entry.
        Assert.Equal(new[] { "zed", "admin", "bob", "bobby" }, (await s.Post("D9WebUserLimit/GetD9User", new { Page = 0, PageSize = 10, LoginName = "" })).Data().GetProperty("TableList").Rows().Select(r => r.Str("LOGINNAME")));
        Assert.Equal(new[] { "admin", "bob", "bobby", "zed" }, (await s.Post("D9WebUserRight/GetD9User", new { Page = 0, PageSize = 10, LoginName = "" })).Data().GetProperty("TableList").Rows().Select(r => r.Str("LOGINNAME")));
    }

    [Fact]
    public async Task Limits_and_price_limits_are_set_listed_and_copied_to_other_users()
    {
        using var s = await D9WebSession.Open(host);
        LimitTypes(s);
        s.Sql("INSERT INTO MdD9_PriceType(PriceTypeID,PriceType,FullName,Comment) VALUES('P1','1','零售价','r'); INSERT INTO MdD9_PriceType(PriceTypeID,PriceType,FullName,Comment) VALUES('P2','2','批发价','w')");
        await s.Post("D9WebUserLimit/UpdateD9User", NewUser("clerk"));
        await s.Post("D9WebUserLimit/UpdateD9User", NewUser("helper"));
        string clerk = LoginIdOf(s, "clerk"), helper = LoginIdOf(s, "helper");

        Assert.Equal("修改成功", (await s.Post("D9WebUserLimit/UpdateD9UserLimit", new { LoginID = clerk, Sort = "", LimitType = new[] { "SaleBill", "SrvLogin" } })).Msg());
        var limits = (await s.Post("D9WebUserLimit/GetD9UserLimit", new { LoginID = clerk, Sort = "" })).Data().Rows();
        Assert.Equal(new[] { ("SaleRet", 0), ("SaleBill", 1), ("PchBill", 0), ("SrvLogin", 1) }, limits.Select(r => (r.Str("LIMITTYPE"), r.GetProperty("LIMITVALUE").GetInt32())));

        Assert.Equal("修改成功", (await s.Post("D9WebUserLimit/UpdateD9UserPriceLimit", new { LoginID = clerk, PriceType = new[] { "P2" } })).Msg());
        var prices = (await s.Post("D9WebUserLimit/GetD9UserPriceLimit", new { LoginID = clerk })).Data().Rows();
        Assert.Equal(new[] { ("P1", "零售价", 0), ("P2", "批发价", 1) }, prices.Select(r => (r.Str("PRICETYPEID"), r.Str("FULLNAME"), r.GetProperty("LIMITVALUE").GetInt32())));

        Assert.Equal("复制成功", (await s.Post("D9WebUserLimit/CopyD9UserLimitAndPriceLimit", new { LoginID = clerk, Copy_LoginID = new[] { helper }, UserLimit = "1", PriceLimit = "1" })).Msg());
        Assert.Equal(limits.Select(r => r.GetProperty("LIMITVALUE").GetInt32()),
            (await s.Post("D9WebUserLimit/GetD9UserLimit", new { LoginID = helper, Sort = "" })).Data().Rows().Select(r => r.GetProperty("LIMITVALUE").GetInt32()));
        Assert.Equal(new[] { 0, 1 }, (await s.Post("D9WebUserLimit/GetD9UserPriceLimit", new { LoginID = helper })).Data().Rows().Select(r => r.GetProperty("LIMITVALUE").GetInt32()));
    }

    [Fact]
    public async Task Limits_change_within_the_sort_asked_for_and_copies_take_only_what_is_chosen()
    {
        using var s = await D9WebSession.Open(host);
        LimitTypes(s);
        s.Sql("INSERT INTO MdD9_PriceType(PriceTypeID,PriceType,FullName) VALUES('P1','1','零售价')");
        await s.Post("D9WebUserLimit/UpdateD9User", NewUser("clerk"));
        await s.Post("D9WebUserLimit/UpdateD9User", NewUser("helper"));
        string clerk = LoginIdOf(s, "clerk"), helper = LoginIdOf(s, "helper");
        await s.Post("D9WebUserLimit/UpdateD9UserLimit", new { LoginID = clerk, Sort = "", LimitType = new[] { "SaleBill", "PchBill" } });

        // Within sort A only: SaleRet on, SaleBill off, the purchase limit (sort B) untouched.
        await s.Post("D9WebUserLimit/UpdateD9UserLimit", new { LoginID = clerk, Sort = "A", LimitType = new[] { "SaleRet" } });
        var sortA = (await s.Post("D9WebUserLimit/GetD9UserLimit", new { LoginID = clerk, Sort = "A" })).Data().Rows();
        // Ordered by sort, then by the number of SortNum: 9 before 10.
        Assert.Equal(new[] { ("SaleRet", 1), ("SaleBill", 0) }, sortA.Select(r => (r.Str("LIMITTYPE"), r.GetProperty("LIMITVALUE").GetInt32())));
        Assert.Equal(1L, Convert.ToInt64(s.Scalar("SELECT LimitValue FROM MdD9_UserLimit WHERE TypeID_=@id AND LimitType='PchBill'", ("@id", clerk))));
        // An empty list turns the whole sort off; an empty price list takes every price away.
        await s.Post("D9WebUserLimit/UpdateD9UserLimit", new { LoginID = clerk, Sort = "A", LimitType = Array.Empty<string>() });
        Assert.Equal(0L, Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM MdD9_UserLimit WHERE TypeID_=@id AND Sort='A' AND LimitValue=1", ("@id", clerk))));
        await s.Post("D9WebUserLimit/UpdateD9UserPriceLimit", new { LoginID = clerk, PriceType = new[] { "P1" } });
        await s.Post("D9WebUserLimit/UpdateD9UserPriceLimit", new { LoginID = helper, PriceType = new[] { "P1" } });
        await s.Post("D9WebUserLimit/UpdateD9UserPriceLimit", new { LoginID = clerk, PriceType = Array.Empty<string>() });
        Assert.Equal(0L, Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM MdD9_UserPriceLimit WHERE LoginID=@id", ("@id", clerk))));

        // Copying the limits only leaves the helper's price limits as they were.
        await s.Post("D9WebUserLimit/CopyD9UserLimitAndPriceLimit", new { LoginID = clerk, Copy_LoginID = new[] { helper }, UserLimit = "1", PriceLimit = "" });
        Assert.Equal(1L, Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM MdD9_UserPriceLimit WHERE LoginID=@id", ("@id", helper))));
        Assert.Equal(1L, Convert.ToInt64(s.Scalar("SELECT LimitValue FROM MdD9_UserLimit WHERE TypeID_=@id AND LimitType='PchBill'", ("@id", helper))));
        // Choosing neither leaves nothing to run: the copy fails.
        var nothing = await s.Send("D9WebUserLimit/CopyD9UserLimitAndPriceLimit", JsonSerializer.Serialize(new { LoginID = clerk, Copy_LoginID = new[] { helper }, UserLimit = "", PriceLimit = "" }));
        Assert.Equal(500, (int)nothing.StatusCode);
    }

    [Fact]
    public async Task Rights_to_other_users_are_listed_granted_and_taken_away()
    {
        using var s = await D9WebSession.Open(host);
        await s.Post("D9WebUserLimit/UpdateD9User", NewUser("clerk"));
        await s.Post("D9WebUserLimit/UpdateD9User", NewUser("helper"));
        string clerk = LoginIdOf(s, "clerk"), helper = LoginIdOf(s, "helper");
        Assert.Equal(2, (await s.Post("D9WebUserRight/GetD9User", new { Page = 0, PageSize = 10, LoginName = "e" })).Data().GetProperty("Total").GetInt32());

        var own = (await s.Post("D9WebUserRight/GetD9UserRight", new { LoginID = clerk })).Data().Rows().Single();
        Assert.Equal(("clerk", 1), (own.Str("LOGINNAME"), own.GetProperty("_notAllow").GetInt32()));
        Assert.Equal("添加成功", (await s.Post("D9WebUserRight/UpdateD9UserRight", new { LoginID = clerk, RightID = new[] { helper } })).Msg());
        var rights = (await s.Post("D9WebUserRight/GetD9UserRight", new { LoginID = clerk })).Data().Rows();
        Assert.Equal(new[] { ("clerk", 1), ("helper", 0) }, rights.Select(r => (r.Str("LOGINNAME"), r.GetProperty("_notAllow").GetInt32())));
        Assert.Equal("删除成功", (await s.Post("D9WebUserRight/DeleteD9UserRight", new { LoginID = clerk, RightID = helper })).Msg());
        Assert.Equal(new[] { "clerk" }, (await s.Post("D9WebUserRight/GetD9UserRight", new { LoginID = clerk })).Data().Rows().Select(r => r.Str("LOGINNAME")));
    }

    [Fact]
    public async Task Granting_rights_adds_no_twice_an_empty_list_grants_nobody_and_deleted_users_drop_out()
    {
        using var s = await D9WebSession.Open(host);
        await s.Post("D9WebUserLimit/UpdateD9User", NewUser("clerk"));
        await s.Post("D9WebUserLimit/UpdateD9User", NewUser("helper"));
        await s.Post("D9WebUserLimit/UpdateD9User", NewUser("third"));
        string clerk = LoginIdOf(s, "clerk"), helper = LoginIdOf(s, "helper");
        await s.Post("D9WebUserRight/UpdateD9UserRight", new { LoginID = clerk, RightID = new[] { helper, clerk } });
        Assert.Equal(2L, Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM MdD9_UserRight WHERE LoginID=@id", ("@id", clerk))));
        await s.Post("D9WebUserRight/UpdateD9UserRight", new { LoginID = clerk, RightID = Array.Empty<string>() });
        Assert.Equal(new[] { "clerk", "helper" },
            (await s.Post("D9WebUserRight/GetD9UserRight", new { LoginID = clerk })).Data().Rows().Select(r => r.Str("LOGINNAME")).OrderBy(n => n));
        await s.Post("D9WebUserRight/UpdateD9UserRight", new { LoginID = clerk, RightID = new[] { helper } });
        Assert.Equal(2L, Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM MdD9_UserRight WHERE LoginID=@id", ("@id", clerk))));
        await s.Post("D9WebUserLimit/DeleteD9User", new { LoginID = helper });
        Assert.DoesNotContain("helper", (await s.Post("D9WebUserRight/GetD9UserRight", new { LoginID = clerk })).Data().Rows().Select(r => r.Str("LOGINNAME")));
    }

    [Fact]
    public async Task Selectors_list_warehouses_employees_limit_sorts_users_customers_image_types_and_the_AI_switch()
    {
        using var s = await D9WebSession.Open(host);
        LimitTypes(s);
        s.Sql(@"INSERT INTO BD_Whs(WhsName) VALUES('一号仓'); INSERT INTO BD_Employee(ElyName) VALUES('张三'); INSERT INTO BD_Btype(BTypeName) VALUES('客户一');
            INSERT INTO MdD9_User(LoginID,LoginName,SysType,Deleted) VALUES('L2','clerk',0,0);
            INSERT INTO MdD9_ImageType(SysType,TypelID,TypeName,SortNum) VALUES(0,'T1','门头',1);
            INSERT INTO MdD9_Sysdata(SysValues,TypeName,TypeValues) VALUES(1,'WLTAI_Enabled','1')");
        var whs = (await s.Post("D9WebSelector/GetD9Whs", new { })).Data().Rows().Single();
        Assert.Equal(("1", "一号仓"), (whs.Str("WHSID"), whs.Str("WHSNAME")));
        Assert.Equal("张三", (await s.Post("D9WebSelector/GetD9Employee", new { })).Data().Rows().Single().Str("ELYNAME"));
        Assert.Equal("客户一", (await s.Post("D9WebSelector/GetD9BtypeSelect", new { })).Data().Rows().Single().Str("BTYPENAME"));
        var tree = (await s.Post("D9WebSelector/GetD9LimitTypeTree", new { })).Data().Rows();
        Assert.Equal(new[] { "mobile", "server" }, tree.Select(t => t.Str("value")));
        Assert.Equal(new[] { ("A", "销售"), ("B", "采购") }, tree[0].GetProperty("children").Rows().Select(c => (c.Str("value"), c.Str("label"))));
        Assert.Equal(new[] { "G" }, tree[1].GetProperty("children").Rows().Select(c => c.Str("value")));
        Assert.Equal(new[] { "clerk" }, (await s.Post("D9WebSelector/GetD9UserTable", new { LoginID = "L1", LoginName = "" })).Data().Rows().Select(r => r.Str("LOGINNAME")));
        Assert.Equal(new[] { "clerk" }, (await s.Post("D9WebSelector/GetD9UserRightTable", new { LoginID = "L1", LoginName = "" })).Data().Rows().Select(r => r.Str("LOGINNAME")));
        Assert.Equal(new[] { "admin", "clerk" }, (await s.Post("D9WebSelector/GetD9UserSelect", new { })).Data().Rows().Select(r => r.Str("LOGINNAME")));
        Assert.Equal("门头", (await s.Post("D9WebSelector/GetD9ImageTypeTable", new { })).Data().Rows().Single().Str("TYPENAME"));
        Assert.Equal("1", (await s.Post("D9WebSelector/GetD9WLTAI_EnabledTable", new { })).Data().Rows().Single().Str("TypeValues"));
    }

    [Fact]
    public async Task User_selectors_leave_out_the_caller_administrators_system_users_and_those_already_granted()
    {
        using var s = await D9WebSession.Open(host);
        s.Sql(@"INSERT INTO MdD9_User(LoginID,LoginName,SysType,Deleted) VALUES('L2','ann',0,0);
            INSERT INTO MdD9_User(LoginID,LoginName,SysType,Deleted) VALUES('L3','anna',2,0);
            INSERT INTO MdD9_User(LoginID,LoginName,SysType,Deleted) VALUES('L4','boss',1,0);
            INSERT INTO MdD9_User(LoginID,LoginName,SysType,Deleted) VALUES('L5','sys',8,0);
            INSERT INTO MdD9_User(LoginID,LoginName,SysType,Deleted) VALUES('L6','gone',0,1);
            INSERT INTO MdD9_UserRight(LoginID,RightID) VALUES('L2','L3');
            INSERT INTO MdD9_UserLimitType(Sort,SortName) VALUES('F1','其它');
            INSERT INTO MdD9_UserLimitType(Sort,SortName) VALUES('Z','不在树上');
            INSERT INTO MdD9_ImageType(SysType,TypelID,TypeName,SortNum) VALUES(0,'T2','后',2);
            INSERT INTO MdD9_ImageType(SysType,TypelID,TypeName,SortNum) VALUES(0,'T1','前',1);
            INSERT INTO MdD9_ImageType(SysType,TypelID,TypeName,SortNum) VALUES(1,'T0','系统',0);
            INSERT INTO MdD9_ImageType(SysType,TypelID,TypeName,SortNum,Deleted) VALUES(0,'T9','删除',3,1)");
        // SysType 2 users come before SysType 0 ones; the name filter matches anywhere in the name.
        Assert.Equal(new[] { "anna", "ann" }, (await s.Post("D9WebSelector/GetD9UserTable", new { LoginID = "L1", LoginName = "ann" })).Data().Rows().Select(r => r.Str("LOGINNAME")));
        Assert.Equal(new[] { "anna" }, (await s.Post("D9WebSelector/GetD9UserTable", new { LoginID = "L2", LoginName = "" })).Data().Rows().Select(r => r.Str("LOGINNAME")));
        Assert.Empty((await s.Post("D9WebSelector/GetD9UserRightTable", new { LoginID = "L2", LoginName = "" })).Data().Rows());
        Assert.Equal(new[] { "anna", "admin", "boss", "ann" }, (await s.Post("D9WebSelector/GetD9UserSelect", new { })).Data().Rows().Select(r => r.Str("LOGINNAME")));
        var tree = (await s.Post("D9WebSelector/GetD9LimitTypeTree", new { })).Data().Rows();
        Assert.Equal(new[] { "F1" }, tree[0].GetProperty("children").Rows().Select(c => c.Str("value")));
        Assert.Empty(tree[1].GetProperty("children").Rows());
        Assert.Equal(new[] { "前", "后" }, (await s.Post("D9WebSelector/GetD9ImageTypeTable", new { })).Data().Rows().Select(r => r.Str("TYPENAME")));
        Assert.Empty((await s.Post("D9WebSelector/GetD9WLTAI_EnabledTable", new { })).Data().Rows());
        // The user tables need both fields of the body.
        Assert.Equal(500, (int)(await s.Send("D9WebSelector/GetD9UserTable", "{}")).StatusCode);
    }
}
