using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// A signed-in JalleDex Web API session for job tests: registers its own company in MasterApiConfig, takes a token for
/// its own account-set catalog (created by the stand-in from sql/AccountSet.sql), and calls guarded actions with the
/// auth and companyIdent headers. Sql runs T-SQL in that catalog.
/// </summary>
public sealed class JalleDexSession
{
    public readonly AppHost App;
    public readonly string Company, Catalog, Token;

    private JalleDexSession(AppHost app, string company, string catalog, string token) { App = app; Company = company; Catalog = catalog; Token = token; }

    /// <summary>A session of a new company of the prefix; its token names the catalog given, or one of the company's own.</summary>
    public static async Task<JalleDexSession> Open(AppHost app, string prefix, string catalog = null)
    {
        var id = prefix + Guid.NewGuid().ToString("N")[..8];
        catalog ??= id;
        app.Sql("D9ApiConfig", "INSERT INTO MasterApiConfig (CompanyId, CompanyName, StartDate, EndDate) VALUES (@c, @c, @s, @e)",
            ("@c", id), ("@s", DateTime.Now.AddDays(-1)), ("@e", DateTime.Now.AddDays(1)));
        var config = new { ServerName = "127.0.0.1,1433", DatabaseName = catalog, Account = "sa", PassWord = "pw" };
        var encrypt = (await Json(await app.Api.PostAsJsonAsync("api/Token/GetConfig", config))).GetProperty("Data").GetString();
        var result = await Json(await app.Api.PostAsJsonAsync("api/Token/GetToken", new { CompanyIdent = id, Encrypt = encrypt }));
        Assert.True(result.GetProperty("Success").GetBoolean(), result.GetProperty("Message").GetString());
        return new JalleDexSession(app, id, catalog, result.GetProperty("Data").GetString());
    }

    public System.Data.DataTable Sql(string sql, params (string Name, object Value)[] parameters) => App.Sql(Catalog, sql, parameters);

    public object Scalar(string sql, params (string Name, object Value)[] parameters) => Sql(sql, parameters).Rows[0][0];

    /// <summary>GET with the query string given in the url; returns the ResultMsg (Success, Message, Data).</summary>
    public Task<JsonElement> Get(string url) => Send(new HttpRequestMessage(HttpMethod.Get, url));

    /// <summary>POST of a JSON body; returns the ResultMsg (Success, Message, Data).</summary>
    public Task<JsonElement> Post(string url, object body) => Send(new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) });

    public Task<JsonElement> Put(string url) => Send(new HttpRequestMessage(HttpMethod.Put, url));

    private async Task<JsonElement> Send(HttpRequestMessage request)
    {
        request.Headers.Add("auth", Token);
        request.Headers.Add("companyIdent", Company);
        return await Json(await App.Api.SendAsync(request));
    }

    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        try { return JsonDocument.Parse(text).RootElement; }
        catch (JsonException) { throw new Exception($"{(int)response.StatusCode}: {text[..Math.Min(text.Length, 2000)]}"); }
    }
}
