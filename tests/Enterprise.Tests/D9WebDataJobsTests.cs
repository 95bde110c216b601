using System.Data;
using System.IO.Compression;
using System.Text.Json;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// D9App's web jobs on the account set's data: system settings (D9WebSysData), sign-in records (D9WebSignData,
/// D9WebSignDetail), uploaded images (D9WebUploadImages) and cloud and Bluetooth printing (D9WebCloudPrint), over HTTP
/// after D9Login, each test on an account set of its own. Image files go under the web root's UserData folder in a
/// folder of the test's own and are removed at the end.
/// </summary>
[Collection("apps")]
public class D9WebDataJobsTests
{
    private readonly AppHost host;

    public D9WebDataJobsTests(AppHost host) => this.host = host;

    private static readonly string UserData = Path.Combine(AppHost.Root, "D9App", "src", "UserData");

    /// <summary>A w x h 24-bit BMP file.</summary>
    private static byte[] Bmp(int w, int h)
    {
        // Each pixel row is padded up to a multiple of 4 bytes: w=5 gives 15+3=18, masked to 16,
        // so a 5x4 file is 54+16*4=118 bytes. The 54 is the 14-byte file header plus the 40-byte
        // info header. The pixels stay all zero.
        int row = (w * 3 + 3) & ~3, size = 54 + row * h;
        var b = new byte[size];
        b[0] = (byte)'B'; b[1] = (byte)'M';
        // BitConverter writes in the machine's byte order, and the BMP fields are little-endian.
        // The offsets are file size at 2, pixel offset at 10, info header size at 14, then width,
        // height, planes, bit count and image size.
        BitConverter.GetBytes(size).CopyTo(b, 2); BitConverter.GetBytes(54).CopyTo(b, 10); BitConverter.GetBytes(40).CopyTo(b, 14);
        BitConverter.GetBytes(w).CopyTo(b, 18); BitConverter.GetBytes(h).CopyTo(b, 22); BitConverter.GetBytes((short)1).CopyTo(b, 26);
        BitConverter.GetBytes((short)24).CopyTo(b, 28); BitConverter.GetBytes(row * h).CopyTo(b, 34);
        return b;
    }

    /// <summary>
    /// The rows cover every group the listing splits into. HiddenSetting has SysValues 0 and
    /// OldSetting is deleted, which the second test relies on. WeChat's code has a NULL value.
    /// </summary>
    private static void SysRows(D9WebSession s) =>
        s.Sql(@"INSERT INTO MdD9_Sysdata(SysValues,SortNum,ValueType,TypeName,FullName,TypeValues,Deleted) VALUES(1,'2','Char','CompanyName','公司名称','甲公司',0);
            INSERT INTO MdD9_Sysdata(SysValues,SortNum,ValueType,TypeName,FullName,TypeValues,Deleted) VALUES(1,'1','Int','PageRows','每页行数','20',0);
            INSERT INTO MdD9_Sysdata(SysValues,SortNum,ValueType,TypeName,FullName,TypeValues,TypeImage,Deleted) VALUES(1,'3','Image','QrCodeAlipay','支付宝','UserData/pay.png',0x0102,0);
            INSERT INTO MdD9_Sysdata(SysValues,SortNum,ValueType,TypeName,FullName,TypeValues,Deleted) VALUES(1,'4','Image','QrCodeWeChat','微信',NULL,0);
            INSERT INTO MdD9_Sysdata(SysValues,SortNum,ValueType,TypeName,FullName,TypeValues,Deleted) VALUES(1,'5','Bool','SubmitBillSendMessageToAllUser','提交发消息','1',0);
            INSERT INTO MdD9_Sysdata(SysValues,SortNum,ValueType,TypeName,FullName,TypeValues,Deleted) VALUES(1,'6','Char','D9ServerApiUrl','接口地址','http://127.0.0.1:8080',0);
            INSERT INTO MdD9_Sysdata(SysValues,SortNum,ValueType,TypeName,FullName,TypeValues,Deleted) VALUES(1,'7','Char','AppPrintImage','打印图片','',0);
            INSERT INTO MdD9_Sysdata(SysValues,SortNum,ValueType,TypeName,FullName,TypeValues,Deleted) VALUES(1,'8','Char','WLTAI_Enabled','AI','1',0);
            INSERT INTO MdD9_Sysdata(SysValues,SortNum,ValueType,TypeName,FullName,TypeValues,Deleted) VALUES(0,'9','Char','HiddenSetting','隐藏','h',0);
            INSERT INTO MdD9_Sysdata(SysValues,SortNum,ValueType,TypeName,FullName,TypeValues,Deleted) VALUES(1,'10','Char','OldSetting','已删除','o',1)");

    [Fact]
    public async Task System_settings_are_listed_by_group_changed_and_a_payment_code_cleared()
    {
        using var s = await D9WebSession.Open(host);
        SysRows(s);
        var data = (await s.Post("D9WebSysData/GetD9SysData", new { })).Data();
        // Only these two reach InputData, ordered by SortNum '1' then '2'. The image, Bool,
        // server-URL, print-image, AI, hidden and deleted rows do not.
        Assert.Equal(new[] { "PageRows", "CompanyName" }, data.GetProperty("InputData").Rows().Select(r => r.Str("TYPENAME")));
        // A NULL TypeValues comes back as an empty string.
        Assert.Equal(new[] { ("QrCodeAlipay", "UserData/pay.png"), ("QrCodeWeChat", "") }, data.GetProperty("ImgData").Rows().Select(r => (r.Str("TYPENAME"), r.Str("TYPEVALUES"))));
        Assert.Equal("1", data.GetProperty("IfSendMessageData").Rows().Single().Str("TYPEVALUES"));
        Assert.Equal("http://127.0.0.1:8080", data.GetProperty("D9ServerApiUrlData").Rows().Single().Str("TYPEVALUES"));

        // The value is sent with spaces around it and stored trimmed.
        Assert.Equal("修改成功", (await s.Post("D9WebSysData/UpdateD9SysData", new { TypeName = "CompanyName", TypeValues = " 乙公司 " })).Msg());
        Assert.Equal("乙公司", s.Scalar("SELECT TypeValues FROM MdD9_Sysdata WHERE TypeName='CompanyName'"));
        Assert.Equal("删除成功", (await s.Post("D9WebSysData/DeletePayImg", new { Type = "alipay" })).Msg());
        var cleared = s.Sql("SELECT TypeValues,TypeImage FROM MdD9_Sysdata WHERE TypeName='QrCodeAlipay'").Rows[0];
        Assert.Equal("", cleared[0]);
        // The image is cleared to an empty byte array; a DBNull would fail this cast.
        Assert.Empty((byte[])cleared[1]);
    }

    [Fact]
    public async Task Settings_change_only_where_a_row_is_live_and_only_the_two_payment_codes_can_be_cleared()
    {
        using var s = await D9WebSession.Open(host);
        SysRows(s);
        // A deleted or unknown name changes nothing; a hidden one (SysValues 0) may still be set.
        var deleted = await s.Post("D9WebSysData/UpdateD9SysData", new { TypeName = "OldSetting", TypeValues = "x" });
        // Code "0" marks the failure.
        Assert.Equal(("0", "修改失败"), (deleted.Code(), deleted.Msg()));
        Assert.Equal("修改失败", (await s.Post("D9WebSysData/UpdateD9SysData", new { TypeName = "NoSuchSetting", TypeValues = "x" })).Msg());
        Assert.Equal("修改成功", (await s.Post("D9WebSysData/UpdateD9SysData", new { TypeName = "HiddenSetting", TypeValues = "y" })).Msg());
        // The update stamps XiwaMaxTime as "yyyy-MM-dd HH:mm:ss" text.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", (string)s.Scalar("SELECT XiwaMaxTime FROM MdD9_Sysdata WHERE TypeName='HiddenSetting'"));
        // wechat clears its own code (even with nothing in it); any other kind, or another case, matches no setting.
        Assert.Equal("删除成功", (await s.Post("D9WebSysData/DeletePayImg", new { Type = "wechat" })).Msg());
        Assert.Equal("删除失败", (await s.Post("D9WebSysData/DeletePayImg", new { Type = "Alipay" })).Msg());
        // The refused case-changed request left the Alipay code in place.
        Assert.Equal("UserData/pay.png", s.Scalar("SELECT TypeValues FROM MdD9_Sysdata WHERE TypeName='QrCodeAlipay'"));
        // A body without TypeValues is refused outright.
        Assert.Equal(500, (int)(await s.Send("D9WebSysData/UpdateD9SysData", JsonSerializer.Serialize(new { TypeName = "CompanyName" }))).StatusCode);
    }

    private static void SignRows(D9WebSession s)
    {
        // L1 is not inserted here; the tests read it back as admin. L3 is a deleted user, and
        // customer C1 is the BTypeID "1" used below.
        s.Sql(@"INSERT INTO BD_Btype(BTypeCode,BTypeName,Adress) VALUES('C1','客户一','客户地址');
            INSERT INTO MdD9_User(LoginID,LoginName,SysType,Deleted) VALUES('L2','clerk',0,0);
            INSERT INTO MdD9_User(LoginID,LoginName,SysType,Deleted) VALUES('L3','gone',0,1)");
        // SignType "0" is listed as 手动 and "1" as 自动.
        foreach (var (login, time, lng, address, type, btype) in new[]
        {
            ("L1", "2024-03-01 08:00:00", "120.1", "杭州", "0", "1"), ("L1", "2024-03-01 12:00:00", "120.1", "杭州", "1", "1"),
            ("L1", "2024-03-02 09:00:00", "120.1", "杭州", "0", ""), ("L2", "2024-03-02 10:00:00", "121.4", "上海", "0", ""),
            ("L2", "2024-03-03 10:00:00", "4.9E-324", "上海", "0", ""), ("L2", "2024-03-04 10:00:00", "121.4", "", "0", ""),
            ("L3", "2024-03-02 11:00:00", "121.4", "南京", "0", ""),
        })
            s.Sql("INSERT INTO MdD9_UserSignData(LoginID,SignTime,Longitude,Latitude,Address,SignType,BTypeID,Comment,DeviceID) VALUES(@l,@t,@g,'30.2',@a,@y,@b,'',@d)",
                ("@l", login), ("@t", time), ("@g", lng), ("@a", address), ("@y", type), ("@b", btype), ("@d", "DEV-" + login));
    }

    /// <summary>
    /// Empty filters mean no filter. Page and PageSize go as strings.
    /// </summary>
    private static object SignQuery(string begin = "", string end = "", string login = "", int page = 0, int size = 10, string btype = "") =>
        new { BeginDate = begin, EndDate = end, LoginID = login, Page = page.ToString(), PageSize = size.ToString(), SignType = "", BTypeID = btype };

    [Fact]
    public async Task Sign_ins_are_counted_per_user_and_day_and_listed_one_by_one()
    {
        using var s = await D9WebSession.Open(host);
        SignRows(s);
        var stats = (await s.Post("D9WebSignData/GetD9UserSignStatisticsList", SignQuery())).Data();
        // Five user-days: L1 on 03-01 (two sign-ins) and 03-02, L2 on 03-02 and 03-04, and L3 on
        // 03-02. L2's 03-03 sign-in has an E-notation longitude and is dropped, while the deleted
        // user L3 still counts.
        Assert.Equal(5, stats.GetProperty("Total").GetInt32());
        Assert.Equal(new[] { ("clerk", "2024-03-04", 1), ("admin", "2024-03-02", 1), ("clerk", "2024-03-02", 1), ("gone", "2024-03-02", 1), ("admin", "2024-03-01", 2) },
            stats.GetProperty("TableList").Rows().Select(r => (r.Str("LOGINNAME"), r.Str("SIGNTIME"), r.GetProperty("OBLIGATE").GetInt32())));

        var detail = (await s.Post("D9WebSignDetail/GetD9UserSignAttendanceList", SignQuery())).Data();
        // Of the seven sign-ins, this drops the E-notation one, the one with an empty address and
        // L3's, which leaves 4.
        Assert.Equal(4, detail.GetProperty("Total").GetInt32());
        // The list runs newest first, so the last row is the earliest sign-in.
        var first = detail.GetProperty("TableList").Rows().Last();
        Assert.Equal(("admin", "2024-03-01 08:00:00", "杭州", "客户一", "客户地址", "手动", "DEV-L1"),
            (first.Str("LOGINNAME"), first.Str("SIGNTIME"), first.Str("SIGNADDRESS"), first.Str("BTYPENAME"), first.Str("ADRESS"), first.Str("SIGNTYPE"), first.Str("DEVICEID")));
    }

    [Fact]
    public async Task Sign_in_lists_filter_by_dates_user_and_customer_and_page_from_an_offset()
    {
        using var s = await D9WebSession.Open(host);
        SignRows(s);
        async Task<string[]> Days(object q) => (await s.Post("D9WebSignData/GetD9UserSignStatisticsList", q)).Data().GetProperty("TableList").Rows().Select(r => r.Str("LOGINID") + "@" + r.Str("SIGNTIME")).ToArray();
        // From a day on, up to a day, between two days (both included); coordinates in E-notation never count.
        Assert.Equal(new[] { "L2@2024-03-04" }, await Days(SignQuery(begin: "2024-03-03")));
        Assert.Equal(new[] { "L1@2024-03-01" }, await Days(SignQuery(end: "2024-03-01")));
        // Both ends are included, yet 03-03 still adds nothing.
        Assert.Equal(new[] { "L1@2024-03-02", "L2@2024-03-02", "L3@2024-03-02" }, await Days(SignQuery(begin: "2024-03-02", end: "2024-03-03")));
        Assert.Equal(new[] { "L1@2024-03-02", "L1@2024-03-01" }, await Days(SignQuery(login: "L1")));
        // Page is the number of rows to skip.
        Assert.Equal(new[] { "L2@2024-03-02" }, await Days(SignQuery(page: 2, size: 1)));

        async Task<string[]> Times(object q) => (await s.Post("D9WebSignDetail/GetD9UserSignAttendanceList", q)).Data().GetProperty("TableList").Rows().Select(r => r.Str("SIGNTIME")).ToArray();
        // The list leaves out sign-ins without an address and those of deleted users.
        Assert.Equal(new[] { "2024-03-02 10:00:00", "2024-03-02 09:00:00" }, await Times(SignQuery(begin: "2024-03-02")));
        Assert.Equal(new[] { "2024-03-01 12:00:00", "2024-03-01 08:00:00" }, await Times(SignQuery(btype: "1")));
        // L1 up to 03-01 has two sign-ins; skipping 1 leaves the earlier.
        Assert.Equal(new[] { "2024-03-01 08:00:00" }, await Times(SignQuery(login: "L1", page: 1, size: 1, end: "2024-03-01")));
        var auto = (await s.Post("D9WebSignDetail/GetD9UserSignAttendanceList", SignQuery(btype: "1"))).Data().GetProperty("TableList").Rows()[0];
        // The newest of customer 1's sign-ins has SignType "1".
        Assert.Equal("自动", auto.Str("SIGNTYPE"));
    }

    private sealed class ImageFolder : IDisposable
    {
        /// <summary>
        /// A random 8-hex-digit folder name keeps tests from sharing image files.
        /// </summary>
        public readonly string Name = "d9web" + Guid.NewGuid().ToString("N")[..8];
        public string Dir => Path.Combine(UserData, Name);
        public ImageFolder() => Directory.CreateDirectory(Dir);
        /// <summary>
        /// Returns the web-root-relative path in the form stored in ImgIn.
        /// </summary>
        public string Add(string file, byte[] bytes) { File.WriteAllBytes(Path.Combine(Dir, file), bytes); return "UserData/" + Name + "/" + file; }
        /// <summary>
        /// Errors while removing the folder are swallowed so cleanup cannot change a test's
        /// outcome.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
    }

    /// <summary>Bill B1 (3 Mar, admin, customer 1) with a door photo and two shelf photos, one of them missing on disk;
    /// bill B2 (5 Mar) whose only photo is missing; image types door, shelf and a stopped one.</summary>
    private static (string Door, string Shelf) ImageRows(D9WebSession s, ImageFolder folder)
    {
        // Different sizes let the listed width and height be told apart: 3x2 and 5x4.
        string door = folder.Add("door.bmp", Bmp(3, 2)), shelf = folder.Add("shelf.bmp", Bmp(5, 4));
        s.Sql(@"INSERT INTO BD_Btype(BTypeName) VALUES('客户一');
            INSERT INTO MdD9_ImageType(SysType,TypelID,TypeName,SortNum) VALUES(0,'T1','门头',1);
            INSERT INTO MdD9_ImageType(SysType,TypelID,TypeName,SortNum) VALUES(0,'T2','货架',2);
            INSERT INTO MdD9_ImageType(SysType,TypelID,TypeName,SortNum,IsStop) VALUES(0,'T3','停用',3,1);
            INSERT INTO MdD9_UpLoadImage(BillID,BillDate,Address,Comment,GPS,ETypeID,BTypeID) VALUES('B1','2024-03-03 10:00:00','杭州','第一单','120,30','L1','1');
            INSERT INTO MdD9_UpLoadImage(BillID,BillDate,Address,Comment,GPS,ETypeID,BTypeID) VALUES('B2','2024-03-05 10:00:00','上海','第二单','','L9','')");
        // The lost and gone paths name files that are never written. B1's fourth row reuses the
        // door file under the stopped type.
        foreach (var (bill, row, type, path) in new[] { ("B1", 1, "T1", door), ("B1", 2, "T2", shelf), ("B1", 3, "T2", "UserData/" + folder.Name + "/lost.bmp"), ("B1", 4, "T3", door), ("B2", 1, "T1", "UserData/" + folder.Name + "/gone.bmp") })
            s.Sql("INSERT INTO MdD9_UpLoadImage_list(BillID,DetailRowID,ImageTypeID,ImgIn) VALUES(@b,@r,@t,@p)", ("@b", bill), ("@r", row), ("@t", type), ("@p", path));
        return (door, shelf);
    }

    private static object ImageQuery(string begin = "", string end = "", string login = "", string btype = "", string deleted = "") =>
        new { Page = "0", PageSize = "10", BeginDate = begin, EndDate = end, LoginID = login, BTypeID = btype, Deleted = deleted };

    [Fact]
    public async Task Uploaded_images_are_listed_shown_zipped_deleted_restored_and_their_types_kept()
    {
        using var s = await D9WebSession.Open(host);
        using var folder = new ImageFolder();
        var (door, shelf) = ImageRows(s, folder);
        var list = (await s.Post("D9WebUploadImages/GetD9WebUploadImage", ImageQuery())).Data();
        Assert.Equal(2, list.GetProperty("Total").GetInt32());
        var b1 = list.GetProperty("TableList").Rows()[0];
        // B1 has four detail rows but a count of 3; the row of the stopped type T3 is not counted.
        // Each image type's name is a column holding that photo's path.
        Assert.Equal(("B1", "客户一", "admin", "3", door, shelf), (b1.Str("BILLID"), b1.Str("BTYPENAME"), b1.Str("LOGINNAME"), b1.Str("IMAGECOUNT"), b1.Str("门头"), b1.Str("货架")));

        // A photo whose file is gone is listed without its size.
        var withLost = (await s.Post("D9WebUploadImages/GetD9WebUploadImage_List", new { BillID = "B1" })).Data();
        // A missing file leaves WIDTH empty.
        Assert.Equal("", withLost.Rows().Single(r => r.Str("URL").EndsWith("lost.bmp")).Str("WIDTH"));
        s.Sql("DELETE FROM MdD9_UpLoadImage_list WHERE ImgIn LIKE '%lost.bmp' OR ImgIn LIKE '%gone.bmp'");
        var photos = (await s.Post("D9WebUploadImages/GetD9WebUploadImage_List", new { BillID = "B1" })).Data();
        // A photo of a stopped type is still listed here, with sizes read from the BMP headers.
        Assert.Equal(new[] { (door, "门头", "3", "2"), (shelf, "货架", "5", "4"), (door, "停用", "3", "2") },
            photos.Rows().Select(r => (r.Str("URL"), r.Str("TYPENAME"), r.Str("WIDTH"), r.Str("HEIGHT"))));

        // Only B1 falls on 3 Mar.
        var zip = await s.Post("D9WebUploadImages/DownLoadD9WebUploadImage", ImageQuery(begin: "2024-03-03", end: "2024-03-03"));
        Assert.Equal("1", zip.Code());
        // Msg comes back as a web-root path starting with "/". Path.Combine would drop the root
        // for a rooted second part, so the path is joined as plain text.
        string zipFile = Path.Combine(AppHost.Root, "D9App", "src") + zip.Msg();
        using (var archive = ZipFile.OpenRead(zipFile))
            Assert.Equal(Bmp(5, 4), ReadAll(archive.Entries.Single(e => e.Name == "shelf.bmp")));
        Assert.Equal("删除成功。", (await s.Post("D9WebUploadImages/RemoveD9WebUploadImageZip", new { Path = zip.Msg() })).Msg());
        Assert.False(File.Exists(zipFile));

        // Num 1 is B1, the first bill inserted.
        Assert.Equal("删除成功。", (await s.Post("D9WebUploadImages/DeleteD9WebUploadImage", new { Num = "1" })).Msg());
        Assert.Equal(new[] { "B2" }, (await s.Post("D9WebUploadImages/GetD9WebUploadImage", ImageQuery())).Data().GetProperty("TableList").Rows().Select(r => r.Str("BILLID")));
        // B1 keeps three detail rows after the lost and gone rows were removed. Deleting the bill
        // marks all of them.
        Assert.Equal(3L, Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM MdD9_UpLoadImage_list WHERE BillID='B1' AND Deleted=1")));
        Assert.Equal("还原成功。", (await s.Post("D9WebUploadImages/UpdateD9WebUploadImageDeleted", new { Num = "1" })).Msg());
        Assert.Equal(0L, Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM MdD9_UpLoadImage_list WHERE Deleted=1")));

        var types = new object[] { new { NUM = "2", TYPENAME = "货架", ISSTOP = "1" }, new { NUM = "", TYPENAME = "收银台", ISSTOP = "0" }, new { NUM = "1", TYPENAME = "门店", ISSTOP = "0" } };
        Assert.Equal("保存成功。", (await s.Post("D9WebUploadImages/UpdateD9WebImageType", new { ImageType = types })).Msg());
        // Num 3 was not in the list sent, so it is left out of the check.
        var kept = s.Sql("SELECT TypeName,TypeUserCode,IsStop,SortNum FROM MdD9_ImageType WHERE Num<>3 ORDER BY SortNum").AsEnumerable().Select(r => string.Join("|", r.ItemArray));
        // SortNum follows the position in the list sent, 1 to 3. The new type gets TypeUserCode
        // SYT, and the two existing types keep an empty code.
        Assert.Equal(new[] { "货架||1|1", "收银台|SYT|0|2", "门店||0|3" }, kept);
    }

    private static byte[] ReadAll(ZipArchiveEntry entry)
    {
        using var stream = entry.Open(); using var ms = new MemoryStream(); stream.CopyTo(ms); return ms.ToArray();
    }

    [Fact]
    public async Task Image_lists_filter_count_only_files_on_disk_and_zips_refuse_what_they_cannot_pack()
    {
        using var s = await D9WebSession.Open(host);
        using var folder = new ImageFolder();
        var (door, _) = ImageRows(s, folder);
        async Task<string[]> Bills(object q) => (await s.Post("D9WebUploadImages/GetD9WebUploadImage", q)).Data().GetProperty("TableList").Rows().Select(r => r.Str("BILLID")).ToArray();
        Assert.Equal(new[] { "B2" }, await Bills(ImageQuery(begin: "2024-03-04", end: "2024-03-05")));
        Assert.Equal(new[] { "B1" }, await Bills(ImageQuery(login: "L1")));
        Assert.Equal(new[] { "B1" }, await Bills(ImageQuery(btype: "1")));
        // An unknown user or customer shows as '-'; a photo whose file is gone is counted but not shown.
        var b2 = (await s.Post("D9WebUploadImages/GetD9WebUploadImage", ImageQuery(begin: "2024-03-05", end: "2024-03-05"))).Data().GetProperty("TableList").Rows().Single();
        // B2's user L9 and its empty customer are both unknown.
        Assert.Equal(("-", "-", "1", null), (b2.Str("LOGINNAME"), b2.Str("BTYPENAME"), b2.Str("IMAGECOUNT"), b2.Str("门头")));
        // Deleted bills show only when asked for.
        await s.Post("D9WebUploadImages/DeleteD9WebUploadImage", new { Num = "2" });
        Assert.Equal(new[] { "B1" }, await Bills(ImageQuery()));
        Assert.Equal(new[] { "B1", "B2" }, await Bills(ImageQuery(deleted: "1")));
        Assert.Equal("删除失败。", (await s.Post("D9WebUploadImages/DeleteD9WebUploadImage", new { Num = "99" })).Msg());

        // B2 is included only because Deleted is "1". Its one photo has no file, so the zip is
        // refused and the count of such photos is given.
        Assert.Equal("抱歉,我们查询到您有1张图片已被删除。", (await s.Post("D9WebUploadImages/DownLoadD9WebUploadImage", ImageQuery(begin: "2024-03-05", end: "2024-03-05", deleted: "1"))).Msg());
        Assert.Equal("在此范围内未能找到任何图片。", (await s.Post("D9WebUploadImages/DownLoadD9WebUploadImage", ImageQuery(begin: "2020-01-01", end: "2020-01-02"))).Msg());
        // Only files inside UserData can be removed.
        Assert.Equal("参数错误。", (await s.Post("D9WebUploadImages/RemoveD9WebUploadImageZip", new { Path = "/Web.config" })).Msg());
        Assert.Equal("参数错误。", (await s.Post("D9WebUploadImages/RemoveD9WebUploadImageZip", new { Path = "/UserData/../Web.config" })).Msg());
        // A file under UserData that does not exist is refused too.
        Assert.Equal("参数错误。", (await s.Post("D9WebUploadImages/RemoveD9WebUploadImageZip", new { Path = "/UserData/no-such.Zip" })).Msg());
        Assert.True(File.Exists(Path.Combine(AppHost.Root, "D9App", "src", "Web.config")));
        Assert.True(File.Exists(Path.Combine(AppHost.Root, "D9App", "src", door)));
    }

    private static void PrintRows(D9WebSession s) =>
        s.Sql(@"INSERT INTO MdD9_Print_BillTypeTeam(ClassID,ClassName,BillTypes) VALUES('SaleTeam','销售类','Sale,SaleBack');
            INSERT INTO MdD9_Print_BillTypeTeam(ClassID,ClassName,BillTypes) VALUES('BuyTeam','采购类','Buy');
            INSERT INTO MdD9_BillName(BillType,BillTypeID,BillName) VALUES('SaleBack','45','销售退货单');
            INSERT INTO MdD9_BillName(BillType,BillTypeID,BillName) VALUES('Sale','11','销售单');
            INSERT INTO MdD9_Print_Paper(PaperID,PaperName,WidthLength) VALUES('Paper58','58mm',32);
            INSERT INTO MdD9_Print_Paper(PaperID,PaperName,WidthLength) VALUES('Paper80','80mm',48);
            INSERT INTO MdD9_Print_Paper(PaperID,PaperName,WidthLength,Deleted) VALUES('PaperOld','旧纸',10,1);
            INSERT INTO MdD9_Print_FieldStyle(FieldStyleID,Font,Bold,Underline,Layout) VALUES('S1','Small',1,0,'Left');
            INSERT INTO MdD9_Print_BillField(BillType,FieldTeam,FieldID,FieldName,FieldStyleID,SupportPrintType,PrintType) VALUES('Sale','Header','BillCode','单据编号','S1','1','1');
            INSERT INTO MdD9_Print_BillField(BillType,FieldTeam,FieldID,FieldName,FieldStyleID,SupportPrintType,PrintType) VALUES('Sale','Header','BillDate','录单日期','S1','1,2','1');
            INSERT INTO MdD9_Print_BillField(BillType,FieldTeam,FieldID,FieldName,FieldStyleID,SupportPrintType,PrintType) VALUES('Sale','Header','UserField1','自定义1','S1','1','1');
            INSERT INTO MdD9_Print_BillField(BillType,FieldTeam,FieldID,FieldName,FieldStyleID,SupportPrintType,PrintType) VALUES('Sale','Body','PName','商品名称','S1','1','1');
            INSERT INTO MdD9_Print_BillField(BillType,FieldTeam,FieldID,FieldName,FieldStyleID,SupportPrintType,PrintType) VALUES('Sale','Footer','Total','合计','S1','1','1');
            INSERT INTO MdD9_Print_BillField(BillType,FieldTeam,FieldID,FieldName,FieldStyleID,SupportPrintType,PrintType) VALUES('Sale','Side','Note','备注','S1','1','1');
            INSERT INTO MdD9_Print_BillField(BillType,FieldTeam,FieldID,FieldName,FieldStyleID,SupportPrintType,PrintType) VALUES('Sale','Body','Lost','无样式','S9','1','1');
            INSERT INTO MdD9_Print_BillField(BillType,FieldTeam,FieldID,FieldName,FieldStyleID,SupportPrintType,PrintType) VALUES('Buy','Body','PName','商品名称','S1','1','1');
            INSERT INTO MdD9_Print_StyleModel(BillType,PaperID,LineSpacing,Padding,TopMargin,BottomMargin,PrintTable,PrintCombination,StyleJson) VALUES('Sale','Paper58','2','1','0','0','0','0','{""sys"":1}')");

    private static object Style(string type, string name, string sysId = "", string lineSpacing = "5", string json = "{}") =>
        new { Type = type, SysID = sysId, StyleName = name, BillType = "Sale", PaperID = "Paper58", LineSpacing = lineSpacing, Padding = "3", TopMargin = "1", BottomMargin = "1", PrintTable = "1", PrintCombination = "0", BodyFixedRows = "2", StyleJson = json };

    [Fact]
    public async Task Cloud_print_image_and_Bluetooth_print_styles_are_kept_and_configured()
    {
        using var s = await D9WebSession.Open(host);
        PrintRows(s);
        // Saving needs this AppPrintImage row to exist; the last test has none, so its delete
        // reports failure.
        s.Sql("INSERT INTO MdD9_Sysdata(SysValues,TypeName,TypeValues) VALUES(1,'AppPrintImage','')");
        byte[] image = Bmp(2, 2);
        // The name loses its spaces and dots and gains a 14-digit stamp and a .jpg extension,
        // whatever the data is. The bytes after the data-URL prefix are stored unchanged on disk
        // and in TypeImage.
        Assert.Equal("保存成功", (await s.Post("D9WebCloudPrint/SaveCloudPrintImage", new { ImageName = "my logo.png", ImageBase64 = "data:image/bmp;base64," + Convert.ToBase64String(image) })).Msg());
        string url = (await s.Post("D9WebCloudPrint/GetCloudPrintImage", new { })).Data().Str("ImageUrl");
        try
        {
            Assert.Matches(@"^UserData/CloudPrintImage/mylogopng\d{14}\.jpg$", url);
            Assert.Equal(image, File.ReadAllBytes(Path.Combine(AppHost.Root, "D9App", "src", url)));
            Assert.Equal(image, (byte[])s.Scalar("SELECT TypeImage FROM MdD9_Sysdata WHERE TypeName='AppPrintImage'"));
            Assert.Equal("保存成功", (await s.Post("D9WebCloudPrint/DeleteClouldPrintImage", new { })).Msg());
            Assert.Equal("", (await s.Post("D9WebCloudPrint/GetCloudPrintImage", new { })).Data().Str("ImageUrl"));
        }
        finally { File.Delete(Path.Combine(AppHost.Root, "D9App", "src", url)); }

        var config = (await s.Post("D9WebCloudPrint/GetBluetoothPrintTypeConfig", new { })).Data();
        var teams = config.GetProperty("billList").Rows().Single().GetProperty("children").Rows();
        // BuyTeam lists no children because Buy has no MdD9_BillName row.
        Assert.Equal(new[] { "SaleTeam:SaleBack,Sale", "BuyTeam:" }, teams.Select(t => t.Str("id") + ":" + string.Join(",", t.GetProperty("children").Rows().Select(c => c.Str("id")))));
        // PaperOld is marked deleted and is not listed.
        Assert.Equal(new[] { "Paper58", "Paper80" }, config.GetProperty("paperList").Rows().Select(p => p.Str("PaperID")));

        var fields = (await s.Post("D9WebCloudPrint/GetBluetoothPrintStyleConfig", new { billType = "Sale", printTypeID = "Paper58" })).Data();
        // Width is Paper58's WidthLength of 32.
        Assert.Equal(("58mm", 5, 32), (fields.Str("PaperName"), fields.GetProperty("PaddingLeftRight").GetInt32(), fields.GetProperty("Width").GetInt32()));
        Assert.Equal(new[] { "BillCode", "BillDate", "UserField1" }, fields.GetProperty("Header").Rows().Select(f => f.Str("FieldID")));
        // The Lost field names the style S9, which does not exist, and is left out of Body. The
        // Side field falls in none of the groups.
        Assert.Equal(new[] { "PName" }, fields.GetProperty("Body").Rows().Select(f => f.Str("FieldID")));
        // The footer field's Length equals the paper width of 32.
        Assert.Equal(32m, fields.GetProperty("Footer").Rows().Single().GetProperty("Length").GetDecimal());
        Task<JsonElement> Multiple(string field) => s.Post("D9WebCloudPrint/GetSupportMultipleStyleConfig?BillType=Sale&FieldName=" + Uri.EscapeDataString(field), new { });
        Assert.Equal(("1,2", "1"), ((await Multiple("录单日期")).Data().Str("SupportMultiple"), (await Multiple("单据编号")).Data().Str("SupportMultiple")));

        Assert.Equal("保存成功！", (await s.Post("D9WebCloudPrint/SubmitBluetoothPrintStyle", Style("add", "我的样式", json: "{\"a\":1}"))).Msg());
        var tab = (await s.Post("D9WebCloudPrint/GetBluetoothPrintStyleTab", new { billType = "Sale", paperID = "Paper58" })).Data().Rows().Single();
        string sysId = tab.Str("SysID");
        // StyleID is 32 lowercase hex digits.
        Assert.Matches("^[0-9a-f]{32}$", tab.Str("StyleID"));
        Assert.Equal("保存成功！", (await s.Post("D9WebCloudPrint/SubmitBluetoothPrintStyle", Style("edit", "我的样式", sysId, lineSpacing: "7"))).Msg());
        var style = (await s.Post("D9WebCloudPrint/GetBluetoothPrintStyleOfSysID", new { SysID = sysId })).Data().Rows().Single();
        // The edit sent the default "{}" JSON, and it replaces the "{\"a\":1}" given on add.
        Assert.Equal(("7", "{}", "2"), (style.Str("LineSpacing"), style.Str("StyleJson"), style.Str("BodyFixedRows")));
        // Restoring copies LineSpacing and StyleJson from the Sale/Paper58 style model, while the
        // style's name and BodyFixedRows stay as they were.
        Assert.Equal("还原成功！", (await s.Post("D9WebCloudPrint/RestoreSystemBluetoothPrintStyle", new { SysID = sysId })).Msg());
        style = (await s.Post("D9WebCloudPrint/GetBluetoothPrintStyleOfSysID", new { SysID = sysId })).Data().Rows().Single();
        Assert.Equal(("2", "{\"sys\":1}", "2", "我的样式"), (style.Str("LineSpacing"), style.Str("StyleJson"), style.Str("BodyFixedRows"), style.Str("StyleName")));
        Assert.Equal("删除成功！", (await s.Post("D9WebCloudPrint/DeletedBluetoothPrintStyle", new { SysID = sysId })).Msg());
        Assert.Empty((await s.Post("D9WebCloudPrint/GetBluetoothPrintStyleOfSysID", new { SysID = sysId })).Data().Rows());
    }

    [Fact]
    public async Task Print_bill_type_difference_set_tells_whether_it_holds_a_bill_type()
    {
        using var s = await D9WebSession.Open(host);
        s.Sql("INSERT INTO Belrator_BluetoothPrintBillTypeDifference(DifferenceID,BillTypes) VALUES('D1','Sale,SaleBack')");
        async Task<string> Holds(string billType) =>
            await (await s.Send($"D9WebCloudPrint/GetPrintBillTypeDifferenceSet?billType={billType}&differenceID=D1", "")).Content.ReadAsStringAsync();
        // The response body is the bare text True or False.
        Assert.Equal(("True", "False"), (await Holds("SaleBack"), await Holds("Buy")));
    }

    [Fact]
    public async Task Print_styles_keep_names_unique_and_refuse_what_has_no_paper_model_image_or_row()
    {
        using var s = await D9WebSession.Open(host);
        PrintRows(s);
        await s.Post("D9WebCloudPrint/SubmitBluetoothPrintStyle", Style("add", "样式一"));
        await s.Post("D9WebCloudPrint/SubmitBluetoothPrintStyle", Style("add", "样式二"));
        // Ordered by SysID, so ids[0] and ids[1] are the two styles added above.
        var ids = s.Sql("SELECT SysID FROM MdD9_Print_Style ORDER BY SysID").AsEnumerable().Select(r => r[0].ToString()).ToArray();
        Assert.Equal("样式已存在！", (await s.Post("D9WebCloudPrint/SubmitBluetoothPrintStyle", Style("add", "样式一"))).Msg());
        // Renaming a style onto another style's name is refused, while keeping its own name (next
        // line) is allowed.
        Assert.Equal("样式已存在！", (await s.Post("D9WebCloudPrint/SubmitBluetoothPrintStyle", Style("edit", "样式一", ids[1]))).Msg());
        Assert.Equal("保存成功！", (await s.Post("D9WebCloudPrint/SubmitBluetoothPrintStyle", Style("edit", "样式二", ids[1], lineSpacing: "9"))).Msg());
        // An edit of a SysID that does not exist saves nothing.
        Assert.Equal("保存失败！", (await s.Post("D9WebCloudPrint/SubmitBluetoothPrintStyle", Style("edit", "样式三", "999"))).Msg());
        // An empty body is answered with a failure message, not the 500 that a missing field gives
        // elsewhere.
        var empty = await s.Send("D9WebCloudPrint/SubmitBluetoothPrintStyle", "");
        Assert.Equal("保存失败！", JsonDocument.Parse(await empty.Content.ReadAsStringAsync()).RootElement.Msg());
        // An edit marks the style as changed by the user.
        Assert.Equal("1", s.Scalar("SELECT UserModify FROM MdD9_Print_Style WHERE SysID=@id", ("@id", ids[1])));

        // A style on a paper without a model cannot be restored; deleting twice fails the second time.
        s.Sql("UPDATE MdD9_Print_Style SET PaperID='Paper80' WHERE SysID=@id", ("@id", ids[0]));
        Assert.Equal("还原失败！", (await s.Post("D9WebCloudPrint/RestoreSystemBluetoothPrintStyle", new { SysID = ids[0] })).Msg());
        Assert.Equal("删除成功！", (await s.Post("D9WebCloudPrint/DeletedBluetoothPrintStyle", new { SysID = ids[0] })).Msg());
        Assert.Equal("删除失败！", (await s.Post("D9WebCloudPrint/DeletedBluetoothPrintStyle", new { SysID = ids[0] })).Msg());

        // An unknown paper has no fields to give; an empty image or a missing print-image row saves nothing.
        Assert.Equal(500, (int)(await s.Send("D9WebCloudPrint/GetBluetoothPrintStyleConfig", JsonSerializer.Serialize(new { billType = "Sale", printTypeID = "PaperX" }))).StatusCode);
        // An unknown bill type on a known paper gives an empty Body.
        Assert.Empty((await s.Post("D9WebCloudPrint/GetBluetoothPrintStyleConfig", new { billType = "Nothing", printTypeID = "Paper80" })).Data().GetProperty("Body").Rows());
        // A blank base64 string is refused before anything is saved.
        Assert.Equal("数据不正确请重新上传！", (await s.Post("D9WebCloudPrint/SaveCloudPrintImage", new { ImageName = "x", ImageBase64 = " " })).Msg());
        Assert.Equal("保存失败", (await s.Post("D9WebCloudPrint/DeleteClouldPrintImage", new { })).Msg());
        Assert.Equal("", (await s.Post("D9WebCloudPrint/GetCloudPrintImage", new { })).Data().Str("ImageUrl"));
    }
}
