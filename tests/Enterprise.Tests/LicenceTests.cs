using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// The licence ("dog") check of GarveVio, through WebDog.validateDogRule as the example
/// examples/LicenceAndPrint calls it (under Mono, against the SQL Server stand-in's SysDataDB and
/// the refusing licence service stand-in on 127.0.0.1:8090).
/// </summary>
[Collection("apps")]
public class LicenceTests
{
    private const string AccountDb = "D9Account001";
    private readonly AppHost host;

    public LicenceTests(AppHost host)
    {
        this.host = host;
    }

    [Fact]
    public void LicenceCheckRefusedWithoutLicenceRowAndWhenTheServiceRefusesADueRow()
    {
        // No licence row for the account set: there is no cached validation, the library asks the
        // online service, which refuses; nothing is written to the system database.
        var (exitCode, output) = RunExample();
        Assert.Equal(1, exitCode);
        Assert.Contains("licence: refused code=4194304", output);
        Assert.Contains("\"itemCount\": 2", output);
        Assert.Empty(host.Sql("SysDataDB", "SELECT * FROM D9AccountList").Rows);

        // A licence row whose online re-check is due (last check 30 days ago, every 7 days): its
        // encrypted copies agree, so the library sends its dog number to the service; the service
        // refuses, the check fails and the row stays as it was.
        const string dogNo = "DG20240001";
        string ryDate = DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd HH:mm:ss");
        string expiring = DateTime.Today.AddDays(300).ToString("yyyy-MM-dd");
        host.Sql("SysDataDB", @"INSERT INTO D9AccountList (DbName, DogNumber, RegistionCode, RegDate, ExpiringDate, EnExpiringDate,
                RyDays, EnRyDays, RyDate, EnRyDate, UserNumber, EnUserNumber, IsSysEdit, regFlag, ztVersion, LimitDays, Deleted)
            VALUES (@db, @dog, @reg, @ryDate, @exp, @enExp, 7, @enRyDays, @ryDate, @enRyDate, 5, @enUsers, 0, 1, 7, 30, 0)",
            ("@db", AccountDb), ("@dog", dogNo), ("@reg", Encrypt("REG-7788", dogNo)), ("@ryDate", ryDate),
            ("@exp", expiring), ("@enExp", Encrypt(expiring, dogNo)), ("@enRyDays", Md5("7")),
            ("@enRyDate", Encrypt(ryDate, dogNo)), ("@enUsers", Encrypt("5", dogNo)));
        string before = RowText();

        (exitCode, output) = RunExample();
        Assert.Equal(1, exitCode);
        Assert.Contains("licence: refused code=4194304", output);
        Assert.Contains("4194304_dogNo:" + dogNo, output);
        Assert.Equal(before, RowText());
    }

    private string RowText()
    {
        var row = host.Sql("SysDataDB", "SELECT DogNumber, UserNumber, EnUserNumber, ExpiringDate, EnExpiringDate, RyDate, EnRyDate, IsSysEdit FROM D9AccountList WHERE DbName = @db",
            ("@db", AccountDb)).Rows[0];
        return string.Join("|", row.ItemArray);
    }

    private static (int ExitCode, string Output) RunExample()
    {
        string exe = Path.Combine(AppHost.Root, "examples/LicenceAndPrint/bin/Debug/LicenceAndPrint.exe");
        var psi = new ProcessStartInfo("mono", exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(psi);
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120000), "the example did not finish");
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>The library's DES form of a licence value (D9App's account list keeps its expiry date so too): key and IV
    /// are the dog number's first 8 characters, hex upper case.</summary>
    internal static string Encrypt(string text, string dogNo)
    {
        using var des = DES.Create();
        des.Key = des.IV = Encoding.ASCII.GetBytes(dogNo.Substring(0, 8));
        byte[] plain = Encoding.ASCII.GetBytes(text);
        return Convert.ToHexString(des.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
    }

    internal static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
