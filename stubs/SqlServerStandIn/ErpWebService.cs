// Stand-in for the ERP's web service that Carpa.Web.CarpaWebClient.GetData<T> reads (the JalleDex Web API's appSetting
// CarpaWebServiceUrl = http://127.0.0.1:8082/). The real service cannot be had; this is a small HTTP listener inside the
// SQL Server stand-in, started with --erp-port N (./run.sh passes ERP_PORT, default 8082), that answers from the rows of
// one catalog of the stand-in: the ERP's own account set, --erp-catalog (default ErpAccountSet). Only the path this
// project calls:
//   GET /api/GoodsModel/GetCarpaProduceDataForP9CfgPrice/{GoodsID}
//       the BD_Goods row of that goods as a JSON array of one object ([] when there is none), every column as a member,
//       in the JSON form CarpaWebClient's JavaScriptSerializer reads (bit as true/false, dates as "\/Date(ms)\/").
// Anything else gets 404.
using System.Globalization;
using System.Net;
using System.Text;

namespace SqlServerStandIn;

static class ErpWebService
{
    const string GoodsPath = "api/GoodsModel/GetCarpaProduceDataForP9CfgPrice/";

    public static void Start(Catalogs cats, int port, string catalog)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"[standin] ERP web service stand-in on http://127.0.0.1:{port}/ reading catalog {catalog}");
        new Thread(() =>
        {
            while (true)
            {
                var ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Answer(cats, catalog, ctx));
            }
        }) { IsBackground = true, Name = "erp-web-service" }.Start();
    }

    static void Answer(Catalogs cats, string catalog, HttpListenerContext ctx)
    {
        int status = 200;
        string body;
        try
        {
            var path = ctx.Request.Url.AbsolutePath.TrimStart('/');
            if (ctx.Request.HttpMethod == "GET" && path.StartsWith(GoodsPath, StringComparison.OrdinalIgnoreCase)
                && long.TryParse(path[GoodsPath.Length..], out var goodsId))
                body = Json(Query(cats, catalog, "SELECT * FROM BD_Goods WHERE GoodsID = @id", goodsId));
            else
            {
                status = 404;
                body = "{\"Message\":\"No service at " + JsonText(path) + "\"}";
            }
        }
        catch (Exception ex)
        {
            status = 500;
            body = "{\"Message\":\"" + JsonText(ex.Message) + "\"}";
        }
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    static ResultSet Query(Catalogs cats, string catalog, string sql, object id)
    {
        using var eng = new Engine(cats, -1);
        eng.Open(catalog);
        var scope = new Scope();
        scope.Vars["@id"] = new Var { Value = Values.ToDb(id) };
        var rs = eng.RunCaptured(sql, scope).LastOrDefault() ?? new ResultSet();
        rs.DecideTypes();
        return rs;
    }

    static string Json(ResultSet rs)
    {
        var sb = new StringBuilder("[");
        foreach (var row in rs.Rows)
        {
            if (sb.Length > 1) sb.Append(',');
            sb.Append('{');
            for (int i = 0; i < rs.Columns.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('"').Append(JsonText(rs.Columns[i].Name)).Append("\":").Append(JsonValue(row[i], rs.Columns[i].Type));
            }
            sb.Append('}');
        }
        return sb.Append(']').ToString();
    }

    static string JsonValue(object v, TdsType type)
    {
        if (v == null || v is DBNull) return "null";
        switch (type?.Id)
        {
            case TdsType.BitN: return Values.ToLong(v) != 0 ? "true" : "false";
            case TdsType.DateTimN or TdsType.DateN or TdsType.DateTime2N:
                var ms = (long)(DateTime.SpecifyKind(Values.ToDateTime(v), DateTimeKind.Local).ToUniversalTime() - DateTime.UnixEpoch).TotalMilliseconds;
                return "\"\\/Date(" + ms + ")\\/\"";
        }
        return v switch
        {
            long l => l.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            byte[] b => "\"" + Convert.ToBase64String(b) + "\"",
            _ => "\"" + JsonText(Values.ToText(v)) + "\"",
        };
    }

    static string JsonText(string s)
    {
        var sb = new StringBuilder();
        foreach (var c in s ?? "")
            sb.Append(c switch { '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", < ' ' => $"\\u{(int)c:x4}", _ => c.ToString() });
        return sb.ToString();
    }
}
