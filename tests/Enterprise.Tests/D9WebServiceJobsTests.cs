using System.Data;
using System.Text.Json;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// D9App's web jobs that talk to the maker's services: the mini program (D9WebMiniProgram, whose server's stand-in
/// stubs/MiniProgramService answers every call with the ASMX string "false") and the account set's devices
/// (D9WebLoginInfo, whose registration service's stand-in stubs/RegistrationService answers ResCode -1), over HTTP after
/// D9Login, each test on an account set of its own. What reached a stand-in is read from the nginx access log.
/// </summary>
[Collection("apps")]
public class D9WebServiceJobsTests
{
    private readonly AppHost host;

    public D9WebServiceJobsTests(AppHost host) => this.host = host;

    private static object Address(string sysId, string url, string company, string city) =>
        new { FormAddress = new { sysID = sysId, linkAddress = url, port = "8081", comName = company, people = "王五", tel = "13800000000", provinceName = "浙江省", cityName = city } };

    private static object MiniUser(string sysId, string tel, string name, string password = "mp1", string phoneUser = "L1") =>
        new { FormUser = new { sysID = sysId, userTel = tel, userName = name, passWord = password, phoneUser } };

    private static object MiniQuery(int page = 1, int size = 10, string name = "", string sysId = "") =>
        new { Page = page.ToString(), PageSize = size.ToString(), StrName = name, SysID = sysId };

    [Fact]
    public async Task Mini_program_address_users_and_places_are_kept_and_sent_to_the_makers_refusing_server()
    {
        using var s = await D9WebSession.Open(host);
        s.Sql("INSERT INTO MdD9_Sysdata(SysValues,TypeName,TypeValues) VALUES(0,'SerVer','8.1')");
        s.Sql("INSERT INTO MdD9_User(LoginID,LoginName,SysType,IsStop,Deleted) VALUES('L2','clerk',0,0,0)");
        int log = s.Log().Length;
        string sysId = (await s.Post("D9WebMiniProgram/SaveAddress", Address("", "erp.example.cn", "甲公司", "杭州市"))).Data().Str("SysID");
        var info = (await s.Post("D9WebMiniProgram/GetUserPCInfo", new { })).Data().GetProperty("TableList").Rows().Single();
        Assert.Equal((sysId, "甲公司", "浙江省,杭州市", "erp.example.cn", s.PhoneCode), (info.Str("SysID"), info.Str("Compary"), info.Str("Area"), info.Str("PCUrl"), info.Str("d9phonecode")));
        // The address and the account sets went to the maker's server (which refuses, and the code does not look).
        var sent = s.LogSince(log);
        Assert.Contains(sent, l => l.Contains("POST /manage/WebService.asmx/ComparyBaseInfoVersion"));
        Assert.Contains(sent, l => l.Contains("POST /manage/WebService.asmx/UserPCZTyBaseInfo"));
        Assert.Equal("1", (await s.Post("D9WebMiniProgram/SaveAddress", Address(sysId, "http://erp2.example.cn", "乙公司", "宁波市"))).Code());
        Assert.Equal("乙公司", (await s.Post("D9WebMiniProgram/GetUserPCInfo", new { })).Data().GetProperty("TableList").Rows().Single().Str("Compary"));
        // Another account set's address is neither overwritten nor deleted by its SysID.
        host.Sql("D9Master", "INSERT INTO MdD9_UserPCInfo(Compary,PCUrl,d9phonecode) VALUES('丙公司','erp3.example.cn',@p)", ("@p", "OTHER" + s.Id));
        string otherId = host.Sql("D9Master", "SELECT SysID FROM MdD9_UserPCInfo WHERE d9phonecode=@p", ("@p", "OTHER" + s.Id)).Rows[0][0].ToString();
        await s.Post("D9WebMiniProgram/SaveAddress", Address(otherId, "http://erp4.example.cn", "丁公司", "宁波市"));
        Assert.Equal("删除失败!", (await s.Post("D9WebMiniProgram/DeleteAddress", new { SysID = otherId })).Msg());
        Assert.Equal("丙公司", host.Sql("D9Master", "SELECT Compary FROM MdD9_UserPCInfo WHERE SysID=@id", ("@id", otherId)).Rows[0][0]);

        Assert.Equal(new[] { "admin", "clerk" }, (await s.Post("D9WebMiniProgram/GetD9SelectUser", new { })).Data().GetProperty("TableList").Rows().Select(r => r.Str("LoginName")));
        // The maker's server does not confirm the phone number: the new mini-program user is kept as given up (State 1).
        log = s.Log().Length;
        var added = await s.Post("D9WebMiniProgram/SaveAddMiniUser", MiniUser("", "13900000001", "小王"));
        Assert.Equal(("0", "当前手机号已被其他服务器绑定，请联系总部客服解绑后再绑定新服务器。"), (added.Code(), added.Msg()));
        Assert.Contains(s.LogSince(log), l => l.Contains("GET /manage/WebService.asmx/CheckSmallProMobile?mobile=13900000001&pcid=" + s.PhoneCode));
        Assert.Equal("1", s.Scalar("SELECT State FROM MdD9_UserSmallPro WHERE Person='小王'"));

        s.Sql("INSERT INTO MdD9_UserSmallPro(LoginID,PassWord,Person,Mobile,State,CreateTime,Comment) VALUES('L2','x','老李','13900000002','0','2024-01-01 00:00:00','')");
        var users = (await s.Post("D9WebMiniProgram/GetMiniUserData", MiniQuery())).Data();
        Assert.Equal(1, users.GetProperty("Total").GetInt32());
        var user = users.GetProperty("TableList").Rows().Single();
        Assert.Equal(("老李", "13900000002", "clerk"), (user.Str("Person"), user.Str("Mobile"), user.Str("LoginName")));
        Assert.Equal("删除失败!", (await s.Post("D9WebMiniProgram/DeleteMiniUser", new { SysID = user.Str("SysID") })).Msg());
        Assert.Equal("0", s.Scalar("SELECT State FROM MdD9_UserSmallPro WHERE Person='老李'"));
        Assert.Equal("删除成功!", (await s.Post("D9WebMiniProgram/DeleteAddress", new { SysID = sysId })).Msg());
        Assert.Empty((await s.Post("D9WebMiniProgram/GetUserPCInfo", new { })).Data().GetProperty("TableList").Rows());

        var provinces = (await s.Post("D9WebMiniProgram/GetProvincelist", new { })).Data().GetProperty("TableList").Rows().Select(p => p.Str("ProvinceName")).ToArray();
        Assert.Equal(34, provinces.Length);
        Assert.Contains("浙江省", provinces);
        var cities = (await s.Post("D9WebMiniProgram/GetCitylist", new { PID = "浙江省" })).Data().GetProperty("TableList").Rows();
        Assert.Equal(("杭州市", "浙江省"), (cities[0].Str("CityName"), cities[0].Str("PID")));
        Assert.Equal(11, cities.Length);
    }

    [Fact]
    public async Task Mini_program_users_are_checked_here_before_the_server_and_page_from_page_one()
    {
        using var s = await D9WebSession.Open(host);
        s.Sql(@"INSERT INTO MdD9_UserSmallPro(LoginID,PassWord,Person,Mobile,State,CreateTime,Comment) VALUES('L1','a','老李','13900000002','0','2024-01-01 00:00:00','');
            INSERT INTO MdD9_UserSmallPro(LoginID,PassWord,Person,Mobile,State,CreateTime,Comment) VALUES('L1','b','老张','13900000003','0','2024-01-01 00:00:00','');
            INSERT INTO MdD9_UserSmallPro(LoginID,PassWord,Person,Mobile,State,CreateTime,Comment) VALUES('L1','c','老赵','13900000004','1','2024-01-01 00:00:00','');
            INSERT INTO MdD9_UserSmallPro(LoginID,PassWord,Person,Mobile,State,CreateTime,Comment) VALUES('L1','d','小孙','13900000005','0','2024-01-01 00:00:00','')");
        int log = s.Log().Length;
        // A phone number or a name that a live user has is refused without asking the server; given-up users (State 1) do not count.
        Assert.Equal("手机号重复!", (await s.Post("D9WebMiniProgram/SaveAddMiniUser", MiniUser("", "13900000002", "新人"))).Msg());
        Assert.Equal("登录用户名重复!", (await s.Post("D9WebMiniProgram/SaveAddMiniUser", MiniUser("", "13900000009", "老李"))).Msg());
        Assert.Equal("手机号重复!", (await s.Post("D9WebMiniProgram/SaveAddMiniUser", MiniUser("2", "13900000002", "老张"))).Msg());
        Assert.DoesNotContain(s.LogSince(log), l => l.Contains("WebService.asmx"));
        // An edit is asked of the server too; refused, the row stays as it was.
        var edit = await s.Post("D9WebMiniProgram/SaveAddMiniUser", MiniUser("1", "13900000002", "老李", password: "new"));
        Assert.Equal(("0", "已存在相同手机号码用户, 请重新录入"), (edit.Code(), edit.Msg()));
        Assert.Equal("a", s.Scalar("SELECT PassWord FROM MdD9_UserSmallPro WHERE SysID=1"));
        var added = await s.Post("D9WebMiniProgram/SaveAddMiniUser", MiniUser("", "13900000004", "老赵"));
        Assert.StartsWith("当前手机号已被其他服务器绑定", added.Msg());

        // Page 1 is the first page; the name filter matches anywhere; SysID picks one user.
        var page2 = (await s.Post("D9WebMiniProgram/GetMiniUserData", MiniQuery(page: 2, size: 1, name: "老"))).Data();
        Assert.Equal(2, page2.GetProperty("Total").GetInt32());
        Assert.Equal("老张", page2.GetProperty("TableList").Rows().Single().Str("Person"));
        Assert.Equal(new[] { "小孙" }, (await s.Post("D9WebMiniProgram/GetMiniUserData", MiniQuery(sysId: "4"))).Data().GetProperty("TableList").Rows().Select(r => r.Str("Person")));
        Assert.Equal(3, (await s.Post("D9WebMiniProgram/GetMiniUserData", MiniQuery())).Data().GetProperty("Total").GetInt32());
        Assert.Equal("删除失败!", (await s.Post("D9WebMiniProgram/DeleteMiniUser", new { SysID = "99" })).Msg());
        Assert.Equal("删除失败!", (await s.Post("D9WebMiniProgram/DeleteAddress", new { SysID = "99" })).Msg());
        Assert.Empty((await s.Post("D9WebMiniProgram/GetCitylist", new { PID = "没有这个省" })).Data().GetProperty("TableList").Rows());
    }

    private static object LoginInfoQuery(string user = "", string imie = "", string tel = "", int page = 0, int size = 10) =>
        new { Page = page.ToString(), PageSize = size.ToString(), UserName = user, Imie = imie, PhoneTel = tel };

    private static void Devices(D9WebSession s) =>
        s.Sql(@"INSERT INTO MdD9_RegisterUser(Guid,UserName,Imie,PhoneTel,LoginDate,IsStop,Deleted) VALUES('g1','张三','IMEI001','13800000001','2024-03-01',0,0);
            INSERT INTO MdD9_RegisterUser(Guid,UserName,Imie,PhoneTel,LoginDate,IsStop,Deleted) VALUES('g2','李四','IMEI002','13800000002','2024-03-02',1,0);
            INSERT INTO MdD9_RegisterUser(Guid,UserName,Imie,PhoneTel,LoginDate,IsStop,Deleted) VALUES('g3','王五','IMEI003','13800000003','2024-03-03',0,1)");

    private static int RegistrationCalls(string[] lines) => lines.Count(l => l.Contains("\"POST / HTTP/1.1\""));

    [Fact]
    public async Task Account_set_devices_are_listed_and_every_device_change_is_refused_by_the_registration_service()
    {
        using var s = await D9WebSession.Open(host);
        Devices(s);
        host.Sql("D9Master", "UPDATE D9AccountList SET UserNumber=5 WHERE DbName=@d", ("@d", s.Db));
        s.Sql("INSERT INTO MdD9_Sysdata(SysValues,TypeName,TypeValues) VALUES(19,'RegisterHardWareInfo','HW1')");
        int log = s.Log().Length;
        var info = (await s.Post("D9WebLoginInfo/GetD9LoginInfo", LoginInfoQuery())).Data();
        Assert.Equal((0, 5, "", 1, 2), (info.GetProperty("RegFlag").GetInt32(), info.GetProperty("UserNumber").GetInt32(), info.Str("ExpiringDate"), info.GetProperty("UsingNumber").GetInt32(), info.GetProperty("Total").GetInt32()));
        Assert.Equal(new[] { "IMEI001", "IMEI002" }, info.GetProperty("TableList").Rows().Select(r => r.Str("IMIE")));
        // The device list was asked of the registration service afterwards; refused, the devices here stay.
        Assert.Equal(1, RegistrationCalls(s.LogSince(log)));

        var cleared = await s.Post("D9WebLoginInfo/DeleteD9LoginInfo", new { DeviceID = "IMEI001" });
        Assert.Equal(("0", "清除失败。"), (cleared.Code(), cleared.Msg()));
        Assert.Equal("列入黑名单失败。", (await s.Post("D9WebLoginInfo/StopD9LoginInfo", new { DeviceID = "IMEI001" })).Msg());
        Assert.Equal("恢复失败。", (await s.Post("D9WebLoginInfo/RecoveryD9LoginInfo", new { DeviceID = "IMEI002" })).Msg());
        Assert.Equal(4, RegistrationCalls(s.LogSince(log)));
        Assert.Equal(new[] { "IMEI001:0", "IMEI002:1", "IMEI003:0" }, s.Sql("SELECT Imie,IsStop FROM MdD9_RegisterUser ORDER BY Num").AsEnumerable().Select(r => r[0] + ":" + r[1]));
    }

    [Fact]
    public async Task Device_lists_filter_and_page_and_an_account_set_without_its_hardware_code_asks_nothing()
    {
        using var s = await D9WebSession.Open(host);
        Devices(s);
        async Task<string[]> Imies(object q) => (await s.Post("D9WebLoginInfo/GetD9LoginInfo", q)).Data().GetProperty("TableList").Rows().Select(r => r.Str("IMIE")).ToArray();
        Assert.Equal(new[] { "IMEI002" }, await Imies(LoginInfoQuery(user: "李")));
        Assert.Equal(new[] { "IMEI001" }, await Imies(LoginInfoQuery(imie: "001")));
        Assert.Equal(new[] { "IMEI002" }, await Imies(LoginInfoQuery(tel: "0002")));
        Assert.Equal(new[] { "IMEI002" }, await Imies(LoginInfoQuery(page: 1, size: 1)));
        // Without the RegisterHardWareInfo setting the device calls fail here, before the service is asked.
        int log = s.Log().Length;
        Assert.Equal("清除失败。", (await s.Post("D9WebLoginInfo/DeleteD9LoginInfo", new { DeviceID = "IMEI001" })).Msg());
        Assert.Equal("恢复失败。", (await s.Post("D9WebLoginInfo/RecoveryD9LoginInfo", new { DeviceID = "IMEI001" })).Msg());
        Assert.Equal(0, RegistrationCalls(s.LogSince(log)));
        Assert.Equal(3L, Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM MdD9_RegisterUser")));
    }

    [Fact]
    public async Task A_registered_account_set_shows_its_decrypted_expiry_date_and_a_broken_one_fails()
    {
        using var s = await D9WebSession.Open(host);
        Devices(s);
        host.Sql("D9Master", "UPDATE D9AccountList SET regFlag=1, DogNumber='DOG12345', EnFinDate=@e WHERE DbName=@d", ("@e", LicenceTests.Encrypt("2030-06-30", "DOG12345")), ("@d", s.Db));
        var info = (await s.Post("D9WebLoginInfo/GetD9LoginInfo", LoginInfoQuery())).Data();
        Assert.Equal((1, "2030-06-30"), (info.GetProperty("RegFlag").GetInt32(), info.Str("ExpiringDate")));

        s.Sql("INSERT INTO MdD9_Sysdata(SysValues,TypeName,TypeValues) VALUES(19,'RegisterHardWareInfo','HW1')");
        host.Sql("D9Master", "UPDATE D9AccountList SET EnFinDate='NOTHEX' WHERE DbName=@d", ("@d", s.Db));
        int log = s.Log().Length;
        var response = await s.Send("D9WebLoginInfo/GetD9LoginInfo", JsonSerializer.Serialize(LoginInfoQuery()));
        // The decryption fails ("0"), which is no date.
        Assert.Equal(500, (int)response.StatusCode);
        Assert.Contains("<h1>System.FormatException</h1>", await response.Content.ReadAsStringAsync());
        // The device list is still asked for (the action's finally), and the refusal leaves the devices here as they are.
        Assert.Equal(1, RegistrationCalls(s.LogSince(log)));
        Assert.Equal(3L, Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM MdD9_RegisterUser")));
    }

    [Fact]
    public async Task The_registration_check_submits_only_changed_registration_data_and_passes_on_the_refusal()
    {
        using var s = await D9WebSession.Open(host);
        // D9Login ran the check already: it added the hidden settings D9UserNumber and D9ExpiringDate.
        Assert.Equal(2L, Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM MdD9_Sysdata WHERE TypeName IN ('D9UserNumber','D9ExpiringDate') AND SysValues=19")));
        s.Sql("INSERT INTO MdD9_Sysdata(SysValues,TypeName,TypeValues) VALUES(19,'RegisterHardWareInfo','')");
        host.Sql("D9Master", "UPDATE D9AccountList SET UserNumber=7 WHERE DbName=@d", ("@d", s.Db));
        async Task<string> Check(string db) => await (await s.Send("D9WebLoginInfo/TimeCheck?DbName=" + db, "")).Content.ReadAsStringAsync();

        int log = s.Log().Length;
        Assert.Equal("-1", await Check(s.Db));
        Assert.Equal(1, RegistrationCalls(s.LogSince(log)));
        // What was submitted is recorded (the account set has no dog number, so its phone code stands for it) ...
        Assert.Equal(new[] { "D9UserNumber=7", "RegisterHardWareInfo=" + s.PhoneCode },
            s.Sql("SELECT TypeName,TypeValues FROM MdD9_Sysdata WHERE TypeName IN ('D9UserNumber','RegisterHardWareInfo') ORDER BY TypeName").AsEnumerable().Select(r => r[0] + "=" + r[1]));
        // ... so the next check has nothing new to submit.
        log = s.Log().Length;
        Assert.Equal("0", await Check(s.Db));
        Assert.Equal("0", await Check("ZT_D9WebNoSuchSet"));
        Assert.Equal(0, RegistrationCalls(s.LogSince(log)));
    }
}
