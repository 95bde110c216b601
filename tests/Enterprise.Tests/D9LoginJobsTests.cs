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

    /// <summary>Lists a new account set in D9Master and gives it a user admin/pw1 (plain) and md5user/pw2 (stored as MD5).</summary>
    private (string ZtName, string DbName, string UserCode) NewAccountSet()
    {
        string id = Guid.NewGuid().ToString("N")[..8];
        string zt = "账套" + id, db = "D9T" + id, userCode = "UC" + id;
        host.Sql("D9Master", "INSERT INTO D9AccountList(UserCode,FullName,DbName,d9phonecode,Deleted) VALUES(@u,@f,@d,@p,0)",
            ("@u", userCode), ("@f", zt), ("@d", db), ("@p", "PHONE" + id));
        host.Sql(db, "INSERT INTO MdD9_User(LoginID,LoginName,PassWord,SysType,TypeID_,Deleted) VALUES('L1','admin','pw1',1,'7',0)");
        host.Sql(db, "INSERT INTO MdD9_User(LoginID,LoginName,PassWord,SysType,TypeID_,Deleted) VALUES('L2','md5user',@p,0,'8',0)", ("@p", LicenceTests.Md5("pw2")));
        host.Sql(db, "INSERT INTO D9ZTInfo(Version,VersionCategory) VALUES('9.8.7','Std')");
        return (zt, db, userCode);
    }

    private static Task<JsonElement> Login(HttpClient client, string zt, string user, string password) =>
        D9WebSession.Post(client, "D9WebLogin/D9Login", new { ZtName = zt, LoginName = user, PassWord = password });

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
        using var client = AppHost.NewD9Client();
        // Stored as MD5, typed plain.
        Assert.Equal("1", (await Login(client, zt, "md5user", "pw2")).GetProperty("Code").GetString());
        // Stored as MD5, sent as the MD5 itself.
        Assert.Equal("1", (await Login(client, zt, "md5user", LicenceTests.Md5("pw2"))).GetProperty("Code").GetString());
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
    public async Task Wrong_passwords_count_down_the_tries_then_the_sessions_logins_wait_out_the_countdown()
    {
        var (zt, _, _) = NewAccountSet();
        using var client = AppHost.NewD9Client();
        Assert.Equal("登录名称或密码错误，您还剩2次机会。", (await Login(client, zt, "admin", "bad")).GetProperty("Msg").GetString());
        Assert.Equal("登录名称或密码错误，您还剩1次机会。", (await Login(client, zt, "admin", "bad")).GetProperty("Msg").GetString());
        var third = await Login(client, zt, "admin", "bad");
        Assert.Equal("0", third.GetProperty("Code").GetString());
        Assert.Equal("抱歉，请 60s 后再进行登录操作。", third.GetProperty("Msg").GetString());

        // The right password is refused too in this session until the countdown has run out; another session signs in.
        using var other = AppHost.NewD9Client();
        Assert.Equal("1", (await Login(other, zt, "admin", "pw1")).GetProperty("Code").GetString());
        var refused = await Login(client, zt, "admin", "pw1");
        Assert.Equal("0", refused.GetProperty("Code").GetString());
        Assert.Matches(@"^抱歉，请 \d+s 后再进行登录操作。$", refused.GetProperty("Msg").GetString());
        var started = DateTime.UtcNow;
        JsonElement result;
        do
        {
            await Task.Delay(2000);
            result = await Login(client, zt, "admin", "pw1");
        }
        while (result.GetProperty("Code").GetString() == "0" && DateTime.UtcNow - started < TimeSpan.FromSeconds(90));
        Assert.Equal("1", result.GetProperty("Code").GetString());
        Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 50, 90);
    }

    [Fact]
    public async Task Logoff_ends_the_login_of_the_session()
    {
        var (zt, _, _) = NewAccountSet();
        using var client = AppHost.NewD9Client();
        await Login(client, zt, "admin", "pw1");
        Assert.Contains("9.8.7", await (await client.PostAsync("D9WebLogin/GetQrcodeInfo", new StringContent("{}"))).Content.ReadAsStringAsync());

        var result = await D9WebSession.Post(client, "D9WebLogin/D9Logoff", new { });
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
        var result = await D9WebSession.Post(host.D9, "D9WebLogin/GetQrcodeInfo", new { });
        Assert.Equal("1", result.GetProperty("Code").GetString());
        Assert.Equal(userCode, result.GetProperty("Data").GetProperty("D9UserCode").GetString());
        Assert.Equal("9.8.7", result.GetProperty("Data").GetProperty("Version").GetString());
    }

    [Fact]
    public async Task Phone_entry_answers_404_for_an_unknown_method()
    {
        var missing = await host.D9.PostAsync("D9Phone/Call?method=NoSuchMethod", new StringContent("{}"));
        Assert.Equal(404, (int)missing.StatusCode);
    }
}
