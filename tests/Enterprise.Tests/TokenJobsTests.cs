using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// JalleDex Web API token jobs: a company registered in MasterApiConfig takes a token with the encrypted
/// server configuration that api/Token/GetConfig (or GetJson) produces, and the token opens the
/// MasterController actions against the account-set database that configuration names.
/// </summary>
[Collection("apps")]
public class TokenJobsTests
{
    private readonly AppHost app;

    public TokenJobsTests(AppHost app) => this.app = app;

    private static object ServerConfig(string catalog) =>
        new { ServerName = "127.0.0.1,1433", DatabaseName = catalog, Account = "sa", PassWord = "standin-pw" };

    private void RegisterCompany(string company, DateTime start, DateTime end) =>
        app.Sql("D9ApiConfig", "INSERT INTO MasterApiConfig (CompanyId, CompanyName, StartDate, EndDate) VALUES (@c, @n, @s, @e)",
            ("@c", company), ("@n", company + " Ltd"), ("@s", start), ("@e", end));

    private async Task<JsonElement> Post(string url, object body)
    {
        var response = await app.Api.PostAsJsonAsync(url, body);
        // The body is parsed whatever the HTTP status, because the API reports failures through
        // Success, Message and Data in the body.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private async Task<JsonElement> Get(string url, string token, string company)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // A null token or company sends no header at all, which is how the missing-header path is
        // exercised.
        if (token != null) request.Headers.Add("auth", token);
        if (company != null) request.Headers.Add("companyIdent", company);
        var response = await app.Api.SendAsync(request);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private async Task<string> TakeToken(string company, string catalog)
    {
        // The Data string returned by GetConfig is passed on unchanged as Encrypt.
        var encrypt = (await Post("api/Token/GetConfig", ServerConfig(catalog))).GetProperty("Data").GetString();
        var result = await Post("api/Token/GetToken", new { CompanyIdent = company, Encrypt = encrypt });
        Assert.True(result.GetProperty("Success").GetBoolean(), result.GetProperty("Message").GetString());
        return result.GetProperty("Data").GetString();
    }

    [Fact]
    public async Task GetToken_ForRegisteredCompany_StoresServerConfigAndReturnsJwt()
    {
        RegisterCompany("TK-ACME", DateTime.Now.AddDays(-1), DateTime.Now.AddDays(30));
        var token = await TakeToken("TK-ACME", "TkAcme");

        // A JWT has three dot-separated parts.
        Assert.Equal(3, token.Split('.').Length);
        var stored = app.Sql("D9ApiConfig",
            "SELECT s.PassWord, s.Account FROM ServerConfig s INNER JOIN MasterApiConfig m ON m.MasterID = s.MasterID WHERE m.CompanyId = @c AND s.DatabaseName = @d",
            ("@c", "TK-ACME"), ("@d", "TkAcme"));
        Assert.Equal(1, stored.Rows.Count);
        Assert.Equal("sa", stored.Rows[0]["Account"]);
        // The stored PassWord must differ from the posted value, so the password is not kept as
        // sent.
        Assert.NotEqual("standin-pw", stored.Rows[0]["PassWord"]);

        // A second token for the same server and database updates the stored row instead of adding one,
        // and replaces the first token.
        var second = await TakeToken("TK-ACME", "TkAcme");
        // This counts rows by DatabaseName alone, across companies, so each test uses its own
        // catalog name.
        Assert.Equal(1, app.Sql("D9ApiConfig", "SELECT Sid FROM ServerConfig WHERE DatabaseName = @d", ("@d", "TkAcme")).Rows.Count);
        const string dept = "api/Basic/GetDept?DeptCode=&DeptName=";
        // The first token now answers 403 while the second still works.
        Assert.Equal("403", (await Get(dept, token, "TK-ACME")).GetProperty("Data").GetString());
        Assert.True((await Get(dept, second, "TK-ACME")).GetProperty("Success").GetBoolean());
    }

    [Fact]
    public async Task GetToken_RefusesUnknownCompanyAndCompanyOutsideItsWindow()
    {
        RegisterCompany("TK-OLD", DateTime.Now.AddDays(-60), DateTime.Now.AddDays(-1));
        RegisterCompany("TK-LATER", DateTime.Now.AddDays(1), DateTime.Now.AddDays(60));
        var encrypt = (await Post("api/Token/GetConfig", ServerConfig("TkOld"))).GetProperty("Data").GetString();

        // An ended window and a not-yet-started window give the same message. An unregistered
        // company gives a different one.
        foreach (var (company, message) in new[] { ("TK-OLD", "授权已过期;"), ("TK-LATER", "授权已过期;"), ("TK-NOBODY", "未获取到公司授权信息") })
        {
            var result = await Post("api/Token/GetToken", new { CompanyIdent = company, Encrypt = encrypt });
            Assert.False(result.GetProperty("Success").GetBoolean());
            Assert.Equal(message, result.GetProperty("Message").GetString());
        }
        // Refused requests must not store any server configuration.
        Assert.Equal(0, app.Sql("D9ApiConfig", "SELECT Sid FROM ServerConfig WHERE DatabaseName = @d", ("@d", "TkOld")).Rows.Count);
    }

    [Fact]
    public async Task GetJson_EncryptsConfigurationThatGetTokenAccepts()
    {
        RegisterCompany("TK-JSON", DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1));
        var encrypt = (await Post("api/Token/GetJson", ServerConfig("TkJson"))).GetProperty("Data").GetString();

        var result = await Post("api/Token/GetToken", new { CompanyIdent = "TK-JSON", Encrypt = encrypt });
        Assert.True(result.GetProperty("Success").GetBoolean(), result.GetProperty("Message").GetString());
        Assert.Equal(1, app.Sql("D9ApiConfig", "SELECT Sid FROM ServerConfig WHERE DatabaseName = @d", ("@d", "TkJson")).Rows.Count);
    }

    [Fact]
    public async Task Guard_RefusesMissingOrUnknownToken_AndTokenReadsItsOwnAccountSet()
    {
        const string whs = "api/Whs/GetWhs?whsNO=&whsName=&pageIndex=1&pageSize=2&operatorID=1";
        // With no headers at all the guard answers 401. A token it does not know answers 403.
        var none = await Get(whs, null, null);
        Assert.False(none.GetProperty("Success").GetBoolean());
        Assert.Equal("401", none.GetProperty("Data").GetString());
        var unknown = await Get(whs, "not-a-token", "TK-WHS");
        Assert.Equal("403", unknown.GetProperty("Data").GetString());
        Assert.Equal("令牌已失效", unknown.GetProperty("Message").GetString());

        RegisterCompany("TK-WHS", DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1));
        var token = await TakeToken("TK-WHS", "TkWhs");
        // Three rows with pageSize 2 make page 1 hold two rows and page 2 hold one.
        foreach (var (no, name) in new[] { ("K01", "Main store"), ("K02", "Second store"), ("K03", "Third store") })
            app.Sql("TkWhs", "INSERT INTO BD_Whs (WhsNO, WhsName, Stt, IsDefaultWhs) VALUES (@no, @name, 1, 0)", ("@no", no), ("@name", name));

        var first = await Get(whs, token, "TK-WHS");
        Assert.True(first.GetProperty("Success").GetBoolean(), first.GetProperty("Message").GetString());
        var second = await Get(whs.Replace("pageIndex=1", "pageIndex=2"), token, "TK-WHS");
        var pages = new[] { first, second }.Select(p => p.GetProperty("Data").EnumerateArray().Select(r => r.GetProperty("WhsNO").GetString()).ToList()).ToList();
        Assert.Equal(2, pages[0].Count);
        Assert.Single(pages[1]);
        // Order within and across pages is not asserted, so the union is sorted. Equality still
        // shows that no row is skipped or repeated.
        Assert.Equal(new[] { "K01", "K02", "K03" }, pages.SelectMany(p => p).OrderBy(n => n));

        // The token is signed with its company: another companyIdent header does not open it.
        Assert.Equal("401", (await Get(whs, token, "TK-OTHER")).GetProperty("Data").GetString());

        // A valid token does not excuse an empty operatorID.
        var noOperator = await Get(whs.Replace("operatorID=1", "operatorID="), token, "TK-WHS");
        Assert.False(noOperator.GetProperty("Success").GetBoolean());
        Assert.Equal("查询参数必须传入操作人ID", noOperator.GetProperty("Message").GetString());
    }

    [Fact]
    public async Task Guard_ManySimultaneousCallsWithOneToken_AllAnswerFromTheAccountSet()
    {
        RegisterCompany("TK-MANY", DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1));
        var token = await TakeToken("TK-MANY", "TkMany");
        // The account set holds exactly one warehouse, so every answer must name K01.
        app.Sql("TkMany", "INSERT INTO BD_Whs (WhsNO, WhsName, Stt, IsDefaultWhs) VALUES ('K01', 'Main store', 1, 0)");

        // Twenty-four calls with one token run at once, and each must still resolve the account
        // set its token names.
        var answers = await Task.WhenAll(Enumerable.Range(0, 24).Select(_ =>
            Get("api/Whs/GetWhs?whsNO=&whsName=&pageIndex=1&pageSize=50&operatorID=1", token, "TK-MANY")));
        Assert.All(answers, a => Assert.Equal("K01", a.GetProperty("Data")[0].GetProperty("WhsNO").GetString()));
    }
}
