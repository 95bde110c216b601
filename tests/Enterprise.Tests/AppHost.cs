using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net.Sockets;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// Starts ./run.sh once for all tests (fresh stand-in data folder, no build: the README command builds first)
/// and stops it at the end. Tests put their own rows in through SQL and call the apps over HTTP.
/// </summary>
public sealed class AppHost : IDisposable
{
    public static readonly string Root = FindRoot();
    public readonly string RunDir = Path.Combine(Path.GetTempPath(), "enterprise-tests-" + Guid.NewGuid().ToString("N"));
    public readonly HttpClient Api = new() { BaseAddress = new Uri("http://127.0.0.1:8080/"), Timeout = TimeSpan.FromMinutes(3) };
    public readonly HttpClient D9 = NewD9Client();
    private readonly Process run;

    public AppHost()
    {
        Directory.CreateDirectory(RunDir);
        var psi = new ProcessStartInfo("setsid", "./run.sh") { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["RUN_DIR"] = RunDir;
        psi.Environment["SKIP_BUILD"] = "1";
        run = Process.Start(psi);
        run.OutputDataReceived += (_, e) => { }; run.ErrorDataReceived += (_, e) => { };
        run.BeginOutputReadLine(); run.BeginErrorReadLine();
        foreach (var port in new[] { 1433, 8080, 8081 }) WaitForPort(port);
        // The first request of a Mono web app compiles and loads it: warm both up.
        foreach (var client in new[] { Api, D9 })
            for (var i = 0; i < 60; i++)
            {
                try { var r = client.GetAsync("").Result; if ((int)r.StatusCode != 502) break; } catch { }
                Thread.Sleep(1000);
            }
    }

    /// <summary>A D9App client with cookies of its own (its own login session).</summary>
    public static HttpClient NewD9Client() =>
        new(new HttpClientHandler { UseCookies = true }) { BaseAddress = new Uri("http://127.0.0.1:8081/"), Timeout = TimeSpan.FromMinutes(3) };

    /// <summary>Runs T-SQL in a catalog of the stand-in and returns the first result set.</summary>
    public DataTable Sql(string catalog, string sql, params (string Name, object Value)[] parameters)
    {
        using var conn = new SqlConnection($"Data Source=127.0.0.1,1433;Initial Catalog={catalog};User ID=sa;Password=standin;Encrypt=False;Pooling=false");
        conn.Open();
        using var cmd = new SqlCommand(sql, conn);
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        var table = new DataTable();
        using (var reader = cmd.ExecuteReader()) table.Load(reader);
        return table;
    }

    public string Log(string name) => File.Exists(Path.Combine(RunDir, name)) ? File.ReadAllText(Path.Combine(RunDir, name)) : "";

    private void WaitForPort(int port)
    {
        for (var i = 0; i < 240; i++)
        {
            try { using var c = new TcpClient(); c.Connect("127.0.0.1", port); return; } catch { Thread.Sleep(500); }
            if (run.HasExited) throw new Exception("run.sh stopped: " + Log("sqlserver.log"));
        }
        throw new Exception($"nothing listens on {port}");
    }

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "run.sh"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    public void Dispose()
    {
        try { Process.Start("kill", "-TERM -- -" + run.Id)?.WaitForExit(); run.WaitForExit(20000); } catch { }
        try { Directory.Delete(RunDir, true); } catch { }
    }
}

[CollectionDefinition("apps")]
public class AppsCollection : ICollectionFixture<AppHost> { }
