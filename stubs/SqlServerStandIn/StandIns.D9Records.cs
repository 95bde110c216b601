// Stand-ins for the host database's procedures that D9App's phone records call (D9PhoneRecordClass): adding goods and
// business units with their classes, rebuilding the phone's unit list, turning a bill uploaded from the phone into a
// draft bill of the account set, and posting (过账) a draft bill. Plain C# on the stand-in's tables, each doing what
// its callers read back; messages for the phone user are in the product's language.
namespace SqlServerStandIn;

static partial class StandIns
{
    /// <summary>The phone's bill types that become bills of the account set: header and line tables, the bill type
    /// number (PD_MulAccounts.BillTypeID) and what posting does to stock (+1 in, -1 out, 0 nothing: orders).</summary>
    static readonly Dictionary<string, (string Bill, string Detail, int TypeID, int Stock)> PhoneBills = new(StringComparer.OrdinalIgnoreCase)
    {
        ["BuyOrder"] = ("PD_PchOrdBill", "PD_PchOrdDetail", 100, 0),
        ["Buy"] = ("PD_PchBill", "PD_PchDetail", 101, 1),
        ["BuyBack"] = ("PD_PchRetBill", "PD_PchRetDetail", 102, -1),
        ["SaleOrder"] = ("PD_SellOrdBill", "PD_SellOrdDetail", 200, 0),
        ["Sale"] = ("PD_SellBill", "PD_SellDetail", 201, -1),
        ["SaleBack"] = ("PD_SellRetBill", "PD_SellRetDetail", 202, 1),
    };

    /// <summary>An id sent as text ("" or not a number: none).</summary>
    static object IdOf(object v) => long.TryParse(Values.ToText(v)?.Trim(), out var l) ? l : null;

    /// <summary>An amount sent as text ("" or none: 0).</summary>
    static decimal AmountOf(object v) => v == null || v is string s && s.Trim() == "" ? 0 : Values.ToDecimal(v);

    /// <summary>Runs work inside a savepoint: all of it or none of it stays.</summary>
    static int Atomically(ProcCall call, Func<int> work)
    {
        call.Engine.Raw("SAVEPOINT d9records");
        try
        {
            int status = work();
            call.Engine.Raw("RELEASE d9records");
            return status;
        }
        catch
        {
            call.Engine.Raw("ROLLBACK TO d9records");
            call.Engine.Raw("RELEASE d9records");
            throw;
        }
    }

    /// <summary>A class (BD_Goods_Type / BD_Btype_Type) with the code under the class parentID (none: at the top):
    /// -1 when a class with the code exists, else 0. Its path is the parent's plus the next five digits.</summary>
    static int AddClass(ProcCall call, string table, string idColumn, object parentID, string code, string name)
    {
        if (call.Query($"SELECT 1 FROM {table} WHERE TypeCode=@c", ("@c", code)).Rows.Count > 0) return -1;
        var parent = call.Query($"SELECT Path, Lvl FROM {table} WHERE {idColumn}=@p", ("@p", parentID));
        string parentPath = parent.Rows.Count > 0 ? Values.ToText(parent.Rows[0][0]) ?? "" : "";
        long lvl = parent.Rows.Count > 0 ? Values.ToLong(parent.Rows[0][1] ?? 0L) + 1 : 1;
        var last = call.Query($"SELECT MAX(Path) FROM {table} WHERE Path LIKE @p AND LEN(Path)=@n", ("@p", parentPath + "%"), ("@n", parentPath.Length + 5));
        long next = last.Rows[0][0] is { } l ? long.Parse(Values.ToText(l)[^5..]) + 1 : 1;
        call.Execute($"INSERT INTO {table}(TypeCode,TypeName,ParID,Path,Lvl,SonNum,Stt) VALUES(@c,@n,@p,@path,@l,0,1)",
            ("@c", code), ("@n", name), ("@p", parent.Rows.Count > 0 ? parentID : 0L), ("@path", parentPath + next.ToString("D5")), ("@l", lvl));
        call.Execute($"UPDATE {table} SET SonNum=SonNum+1 WHERE {idColumn}=@p", ("@p", parentID));
        return 0;
    }

    static void RegisterD9Records()
    {
        TableType("TVP_BD_Goods_Price_Type", "Unit nvarchar(500), Convfactor decimal(18,4), BarCode nvarchar(500), Price1 decimal(18,4), Price2 decimal(18,4), Price3 decimal(18,4), Price4 decimal(18,4), Price5 decimal(18,4)");

        // UP_BD_Insert_BD_Goods: flag 4 adds an active goods under the class @GoodsTypeID, with one BD_Goods_Price row a
        // row of @PriceDetails (UnitID 1, 2... in order, the first the base unit); flag 1 adds the class @TypeCode/@TypeName
        // under @GoodsTypeID. Returns 0 done, -1 no such class (flag 4) or the class code is taken (flag 1), -2 a goods
        // with the code exists, -4 another flag. The other arguments the phone sends as constants are not kept.
        Procedure("UP_BD_Insert_BD_Goods", "@flag, @GoodsTypeID, @TypeCode, @TypeName, @ParID, @GoodsNo, @GoodsName, @GoodsAbbName, @Spell, @Spec, @Model, @Place, @KG, "
            + "@Arg14, @Arg15, @Arg16, @Arg17, @Arg18, @Arg19, @Remark, @Arg21, @Brand, @Arg23, @Arg24, @Arg25, @Arg26, @Arg27, @Arg28, @PriceDetails", call => Atomically(call, () =>
        {
            long flag = call.Long("@flag");
            if (flag == 1) return AddClass(call, "BD_Goods_Type", "GoodsTypeID", IdOf(call["@GoodsTypeID"]), call.Str("@TypeCode"), call.Str("@TypeName"));
            if (flag != 4) return -4;
            if (call.Query("SELECT 1 FROM BD_Goods_Type WHERE GoodsTypeID=@t", ("@t", IdOf(call["@GoodsTypeID"]))).Rows.Count == 0) return -1;
            if (call.Query("SELECT 1 FROM BD_Goods WHERE GoodsNo=@no AND Del=0", ("@no", call.Str("@GoodsNo"))).Rows.Count > 0) return -2;
            var id = call.Query(@"INSERT INTO BD_Goods(GoodsNo,GoodsName,GoodsAbbName,GoodsTypeID,Spell,Spec,Model,Place,KG,Remark,Brand,Stt,Del,CreateDate,UpdateDate)
                VALUES(@no,@name,@abb,@type,@spell,@spec,@model,@place,@kg,@remark,@brand,1,0,GETDATE(),GETDATE()) SELECT SCOPE_IDENTITY()",
                ("@no", call.Str("@GoodsNo")), ("@name", call.Str("@GoodsName")), ("@abb", call.Str("@GoodsAbbName")), ("@type", IdOf(call["@GoodsTypeID"])),
                ("@spell", call.Str("@Spell")), ("@spec", call.Str("@Spec")), ("@model", call.Str("@Model")), ("@place", call.Str("@Place")),
                ("@kg", AmountOf(call["@KG"])), ("@remark", call.Str("@Remark")), ("@brand", call.Str("@Brand"))).Rows[0][0];
            var units = call.Has("@PriceDetails") ? call.Rows("@PriceDetails") : new ResultSet();
            for (int i = 0; i < units.Rows.Count; i++)
            {
                var u = units.Rows[i];
                call.Execute(@"INSERT INTO BD_Goods_Price(GoodsID,UnitID,Unit,Convfactor,BarCode,Price1,Price2,Price3,Price4,Price5,Stt)
                    VALUES(@g,@u,@unit,@rate,@bar,@p1,@p2,@p3,@p4,@p5,1)", ("@g", Values.ToLong(id)), ("@u", (long)i + 1), ("@unit", u[0]), ("@rate", AmountOf(u[1])),
                    ("@bar", u[2]), ("@p1", AmountOf(u[3])), ("@p2", AmountOf(u[4])), ("@p3", AmountOf(u[5])), ("@p4", AmountOf(u[6])), ("@p5", AmountOf(u[7])));
            }
            return 0;
        }));

        // UP_BD_Insert_BD_BType: flag 4 adds an active business unit under the class @BTypeTypeId; flag 1 adds the class
        // @TypeCode/@TypeName under it. Returns 0 done, -1 the class code is taken (flag 1), -2 a unit with the code
        // exists, -3 no such area (@AreaID not 0), -4 no such class or another flag.
        Procedure("UP_BD_Insert_BD_BType", "@flag, @BTypeTypeId, @TypeCode, @TypeName, @ParId, @BTypeName, @BTypeCode, @Spell, @BTypeAbbName, @AreaID, @PriceLvl, @LinkMan, @Tel, "
            + "@MTel, @Email, @Bank, @BankAcntNo, @TaxNo, @Boss, @Remark, @Adress, @PaidCircle, @StatementPeriod, @PriceTrack, @PaidDeadline", call => Atomically(call, () =>
        {
            long flag = call.Long("@flag");
            if (flag == 1) return AddClass(call, "BD_Btype_Type", "BtypeTypeID", IdOf(call["@BTypeTypeId"]), call.Str("@TypeCode"), call.Str("@TypeName"));
            if (flag != 4 || call.Query("SELECT 1 FROM BD_Btype_Type WHERE BtypeTypeID=@t", ("@t", IdOf(call["@BTypeTypeId"]))).Rows.Count == 0) return -4;
            if (call.Query("SELECT 1 FROM BD_Btype WHERE BTypeCode=@c", ("@c", call.Str("@BTypeCode"))).Rows.Count > 0) return -2;
            var area = IdOf(call["@AreaID"]);
            if (area is not 0L && call.Query("SELECT 1 FROM BD_Area WHERE AreaID=@a", ("@a", area)).Rows.Count == 0) return -3;
            call.Execute(@"INSERT INTO BD_Btype(BTypeCode,BTypeName,BtypeAbbName,BtypeTypeID,AreaID,PriceLvl,Spell,LinkMan,Tel,MTel,Email,Bank,BankAcntNo,TaxNo,Boss,Remark,Adress,
                    PaidCircle,StatementPeriod,PriceTrack,PaidDeadline,Stt,CreateDate,UpdateDate)
                VALUES(@code,@name,@abb,@type,@area,@lvl,@spell,@man,@tel,@mtel,@mail,@bank,@acnt,@tax,@boss,@remark,@adress,@circle,@period,@track,@deadline,1,GETDATE(),GETDATE())",
                ("@code", call.Str("@BTypeCode")), ("@name", call.Str("@BTypeName")), ("@abb", call.Str("@BTypeAbbName")), ("@type", IdOf(call["@BTypeTypeId"])), ("@area", area),
                ("@lvl", IdOf(call["@PriceLvl"])), ("@spell", call.Str("@Spell")), ("@man", call.Str("@LinkMan")), ("@tel", call.Str("@Tel")), ("@mtel", call.Str("@MTel")),
                ("@mail", call.Str("@Email")), ("@bank", call.Str("@Bank")), ("@acnt", call.Str("@BankAcntNo")), ("@tax", call.Str("@TaxNo")), ("@boss", call.Str("@Boss")),
                ("@remark", call.Str("@Remark")), ("@adress", call.Str("@Adress")), ("@circle", AmountOf(call["@PaidCircle"])), ("@period", AmountOf(call["@StatementPeriod"])),
                ("@track", AmountOf(call["@PriceTrack"])), ("@deadline", AmountOf(call["@PaidDeadline"])));
            return 0;
        }));

        // PR_MdD9_UpdateUnitsPrice: rebuilds the phone's units of each goods (MdD9_PTypeUnits) in full from the goods'
        // active units and prices (BD_Goods_Price) and the phone's unit list (MdD9_Units, matched on the trimmed name).
        Procedure("PR_MdD9_UpdateUnitsPrice", "@SysType, @XiWaMaxNum", call =>
        {
            call.Execute(@"DELETE FROM MdD9_PTypeUnits;
                INSERT INTO MdD9_PTypeUnits(PTypeID_,UnitID_,UnitNum,UnitName,UnitRate,IsDefault,Comment,UnitPrice)
                SELECT CAST(p.GoodsID AS VARCHAR(50)),u.UnitID_,p.UnitID,LTRIM(RTRIM(p.Unit)),p.Convfactor,CASE WHEN p.IsSaleDefaultUnit=1 THEN 1 ELSE 0 END,'',ISNULL(p.Price_Rtl,0)
                FROM BD_Goods_Price p JOIN MdD9_Units u ON LTRIM(RTRIM(u.FullName))=LTRIM(RTRIM(p.Unit)) WHERE p.Stt=1 ORDER BY p.GoodsID,p.UnitID");
            return 0;
        });

        // PR_MdD9BillIndex: turns the bill the phone uploaded (MdD9_BillIndex, its lines MdD9_Billindex_List and its
        // accounts MdD9_BillPayData) into a draft bill of its type: lines with quantity, base quantity (quantity x unit
        // rate), price, discount and amounts; the header's totals summed from the lines (BillQty, BTDTotal before
        // discount, Total after); the accounts paid into as PD_MulAccounts rows. The phone's bill then has State 3 and
        // Vchcode = the new BillNo. Bill types other than those of PhoneBills are refused.
        Procedure("PR_MdD9BillIndex", "@BillNumberID", call => Atomically(call, () =>
        {
            var head = call.Query("SELECT * FROM MdD9_BillIndex WHERE BillNumberID=@id", ("@id", call.Str("@BillNumberID")));
            if (head.Rows.Count == 0) throw new SqlError(50000, "单据不存在：" + call.Str("@BillNumberID"));
            object H(string column) => head.Rows[0][head.Columns.FindIndex(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase))];
            string billType = Values.ToText(H("BillType"));
            if (!PhoneBills.TryGetValue(billType ?? "", out var kind))
                throw new SqlError(50000, $"The stand-in does not turn phone bills of type '{billType}' into bills of the account set.");
            bool settles = kind.Stock != 0;
            object billDate = Values.TryDate(H("BillDate"), out var bd) ? bd : DateTime.Now;
            object dlvDate = Values.TryDate(H("ArriveDate"), out var ad) ? ad : null;
            var creator = IdOf(call.Query("SELECT TypeID_ FROM MdD9_User WHERE LoginID=@l", ("@l", H("LoginID"))).Rows.FirstOrDefault()?[0]) ?? 0L;
            var dept = IdOf(call.Query("SELECT DeptID FROM BD_Dept WHERE Path=@d", ("@d", H("DTypeID_"))).Rows.FirstOrDefault()?[0] ?? H("DTypeID_")) ?? 0L;
            var lines = call.Query("SELECT * FROM MdD9_Billindex_List WHERE BillNumberID=@id ORDER BY TRY_CONVERT(INT, DetailRowID), ID", ("@id", call.Str("@BillNumberID")));
            var pays = settles ? call.Query("SELECT PayID, PayTotal FROM MdD9_BillPayData WHERE BillID=@id ORDER BY ID", ("@id", call.Str("@BillNumberID"))) : new ResultSet();

            object L(object[] row, string column) => row[lines.Columns.FindIndex(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase))];
            var rows = lines.Rows.Select(r =>
            {
                decimal qty = AmountOf(L(r, "PDAQty")), rate = AmountOf(L(r, "UnitRate")) is var u && u == 0 ? 1 : u, price = AmountOf(L(r, "PDAPrice"));
                return (Row: r, Qty: qty, Rate: rate, Price: price, Total: Math.Round(qty * price, 2), DiscTotal: AmountOf(L(r, "DistTotal")),
                    Whs: IdOf(L(r, "KTypeID_")) ?? IdOf(H("KTypeID_")) ?? 0L);
            }).ToList();

            var billNo = call.Query($@"INSERT INTO {kind.Bill}(BillCode,BillDate,DlvDate,BTypeID,DeptID,ElyID,WhsID,BillQty,BTDTotal,Total,Creator,CreateTime,Summary,Description,Stt,IsDraft,AuditStatus)
                VALUES(@code,@date,@dlv,@btype,@dept,@ely,@whs,@qty,@btd,@total,@creator,GETDATE(),@summary,'',0,1,0) SELECT SCOPE_IDENTITY()",
                ("@code", H("BillCode")), ("@date", billDate), ("@dlv", dlvDate), ("@btype", IdOf(H("BTypeID_"))), ("@dept", dept), ("@ely", IdOf(H("ETypeID_")) ?? 0L),
                ("@whs", IdOf(H("KTypeID_")) ?? 0L), ("@qty", rows.Sum(x => x.Qty)), ("@btd", rows.Sum(x => x.Total)), ("@total", rows.Sum(x => x.DiscTotal)),
                ("@creator", creator), ("@summary", H("Comment"))).Rows[0][0];
            long no = Values.ToLong(billNo);
            if (settles)
                call.Execute($"UPDATE {kind.Bill} SET Privilege=@pre,PayRecTotal=@pay,FinanceID=@fin,IsAccounts=@acc,PaidTotal=0,Red=0,StlTag=0,PosElyID=0 WHERE BillNo=@no",
                    ("@pre", AmountOf(H("PreferenceMoney"))), ("@pay", AmountOf(H("PayMoney"))), ("@fin", IdOf(H("PayATypeID_"))), ("@acc", pays.Rows.Count > 0 ? 1L : 0L), ("@no", no));
            foreach (var x in rows)
                call.Execute($@"INSERT INTO {kind.Detail}(BillNo,BillDate,GoodsID,Ppt1ID,Ppt2ID,WhsID,WhsPtID,UnitID,Convfactor,Price,Discount,DiscPrice,TaxPrice,Qty,BSQty,Total,DiscTotal,TaxRate,Tax,TaxTotal,Gift,Remark)
                    VALUES(@no,@date,@goods,0,0,@whs,0,@unit,@rate,@price,@disc,@dprice,@dprice,@qty,@base,@total,@dtotal,0,0,@dtotal,0,@remark)",
                    ("@no", no), ("@date", billDate), ("@goods", IdOf(L(x.Row, "PTypeID_"))), ("@whs", x.Whs), ("@unit", IdOf(L(x.Row, "UnitNum")) ?? 1L), ("@rate", x.Rate),
                    ("@price", x.Price), ("@disc", AmountOf(L(x.Row, "PDADiscount"))), ("@dprice", AmountOf(L(x.Row, "PDADistPrice"))), ("@qty", x.Qty), ("@base", x.Qty * x.Rate),
                    ("@total", x.Total), ("@dtotal", x.DiscTotal), ("@remark", L(x.Row, "Comment")));
            foreach (var p in pays.Rows)
                call.Execute("INSERT INTO PD_MulAccounts(BillTypeID,BillNo,FinanceID,Total) VALUES(@t,@no,@fin,@total)",
                    ("@t", (long)kind.TypeID), ("@no", no), ("@fin", IdOf(p[0])), ("@total", AmountOf(p[1])));
            call.Execute("UPDATE MdD9_BillIndex SET State=3,Vchcode=@no WHERE BillNumberID=@id", ("@no", no), ("@id", call.Str("@BillNumberID")));
            return 0;
        }));

        // PR_MdD9_DlyAccount: posts the draft bill @GraspBillID of the phone's bill type @BillType for the phone user
        // @OperatorId. Goods go into or out of stock by their base quantity (PD_GoodsStock and its line of no position
        // and no batch in PD_GoodsStock_Detail; in at the bill's amount for purchases, else at the stock's average
        // price); no stock may go below zero. Returns 1 posted, 0 refused with the reason in @ErrorStr.
        Procedure("PR_MdD9_DlyAccount", "@OperatorId, @UserTypeID, @BillType, @GraspBillID, @ErrorStr", call => Atomically(call, () =>
        {
            if (!PhoneBills.TryGetValue(call.Str("@BillType") ?? "", out var kind)) { call.Output("@ErrorStr", "不支持的单据类型：" + call.Str("@BillType")); return 0; }
            var bill = call.Query($"SELECT IsDraft FROM {kind.Bill} WHERE BillNo=@no", ("@no", IdOf(call["@GraspBillID"])));
            if (bill.Rows.Count == 0) { call.Output("@ErrorStr", "单据不存在"); return 0; }
            if (Values.ToLong(bill.Rows[0][0] ?? 0L) == 0) { call.Output("@ErrorStr", "单据已过账"); return 0; }
            var lines = call.Query($"SELECT GoodsID, WhsID, BSQty, DiscTotal FROM {kind.Detail} WHERE BillNo=@no ORDER BY DID", ("@no", IdOf(call["@GraspBillID"])));
            if (kind.Stock < 0)
                foreach (var g in lines.Rows.GroupBy(r => (Goods: Values.ToLong(r[0] ?? 0L), Whs: Values.ToLong(r[1] ?? 0L))))
                {
                    var have = call.Query("SELECT ISNULL(SUM(s.Qty),0), MAX(g.GoodsNo) FROM BD_Goods g LEFT JOIN PD_GoodsStock s ON s.GoodsID=g.GoodsID AND s.WhsID=@w WHERE g.GoodsID=@g", ("@g", g.Key.Goods), ("@w", g.Key.Whs));
                    if (AmountOf(have.Rows[0][0]) < g.Sum(r => AmountOf(r[2]))) { call.Output("@ErrorStr", $"库存数量不能为负：{Values.ToText(have.Rows[0][1])}"); return 0; }
                }
            if (kind.Stock != 0)
                foreach (var r in lines.Rows)
                {
                    long goods = Values.ToLong(r[0] ?? 0L), whs = Values.ToLong(r[1] ?? 0L);
                    decimal qty = AmountOf(r[2]);
                    if (call.Query("SELECT 1 FROM PD_GoodsStock WHERE GoodsID=@g AND WhsID=@w", ("@g", goods), ("@w", whs)).Rows.Count == 0)
                        call.Execute("INSERT INTO PD_GoodsStock(WhsID,GoodsID,Qty,Price,Total) VALUES(@w,@g,0,0,0)", ("@g", goods), ("@w", whs));
                    var stock = call.Query("SELECT StockID, Qty, Price, Total FROM PD_GoodsStock WHERE GoodsID=@g AND WhsID=@w", ("@g", goods), ("@w", whs)).Rows[0];
                    decimal oldQty = AmountOf(stock[1]), price = AmountOf(stock[2]), total = AmountOf(stock[3]);
                    decimal newQty = oldQty + kind.Stock * qty;
                    decimal newTotal = kind.Stock > 0 && kind.TypeID == 101 ? total + AmountOf(r[3]) : total + kind.Stock * qty * price;
                    decimal newPrice = newQty != 0 ? Math.Round(newTotal / newQty, 4) : price;
                    call.Execute("UPDATE PD_GoodsStock SET Qty=@q,Price=@p,Total=@t WHERE StockID=@s", ("@q", newQty), ("@p", newPrice), ("@t", newTotal), ("@s", stock[0]));
                    const string plain = "StockID=@s AND WhsPtID=0 AND ISNULL(BatchNumber,'')='' AND ISNULL(ProductDate,'')='' AND ISNULL(EndDate,'')=''";
                    if (call.Query("SELECT 1 FROM PD_GoodsStock_Detail WHERE " + plain, ("@s", stock[0])).Rows.Count == 0)
                        call.Execute("INSERT INTO PD_GoodsStock_Detail(StockID,WhsPtID,GoodsID,Qty,CostPrice) VALUES(@s,0,@g,0,0)", ("@s", stock[0]), ("@g", goods));
                    call.Execute("UPDATE PD_GoodsStock_Detail SET Qty=Qty+@d,CostPrice=@p WHERE " + plain, ("@d", kind.Stock * qty), ("@p", newPrice), ("@s", stock[0]));
                }
            var op = IdOf(call.Query("SELECT TypeID_ FROM MdD9_User WHERE LoginID=@l", ("@l", call.Str("@OperatorId"))).Rows.FirstOrDefault()?[0]) ?? 0L;
            call.Execute($"UPDATE {kind.Bill} SET IsDraft=0{(kind.Stock != 0 ? ",PosElyID=@op,PosTime=GETDATE()" : "")} WHERE BillNo=@no", ("@op", op), ("@no", IdOf(call["@GraspBillID"])));
            return 1;
        }));
    }
}
