// Stand-ins for the host database's procedures that D9App's phone records call (D9PhoneRecordClass): adding goods and
// business units with their classes, rebuilding the phone's unit list, turning a bill uploaded from the phone into a
// draft bill of the account set, and posting (过账) a draft bill. Plain C# on the stand-in's tables, each doing what
// its callers read back; messages for the phone user are in the product's language.
namespace SqlServerStandIn;

static partial class StandIns
{
    /// <summary>The phone's bill types and the numbers of the bill types of the account set they become (their
    /// tables and what posting does: BillKinds of StandIns.Bills.cs).</summary>
    static readonly Dictionary<string, long> PhoneBillTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["BuyOrder"] = 100, ["Buy"] = 101, ["BuyBack"] = 102, ["SaleOrder"] = 200, ["Sale"] = 201, ["SaleBack"] = 202,
        ["SameMove"] = 301, ["OtherInBill"] = 303, ["OtherOutBill"] = 304, ["LoseBill"] = 305, ["OverFlowBill"] = 306, ["StockCheck"] = 307,
        ["PayBill"] = 401, ["CollectionBill"] = 402, ["CashBill"] = 403, ["MoneyBill"] = 404, ["OtherIncomeBill"] = 405,
    };

    /// <summary>An id sent as text ("" or not a number: none).</summary>
    static object IdOf(object v) => long.TryParse(Values.ToText(v)?.Trim(), out var l) ? l : null;

    /// <summary>The operator (MdD9_User.TypeID_) of the phone user with the LoginID; 0 when there is none.</summary>
    static long PhoneOperator(ProcCall call, object loginID) => Id(call.Query("SELECT TypeID_ FROM MdD9_User WHERE LoginID=@l", ("@l", loginID)).Rows.FirstOrDefault()?[0]);

    /// <summary>An amount sent as text ("" or none: 0).</summary>
    static decimal AmountOf(object v) => v == null || v is string s && s.Trim() == "" ? 0 : Values.ToDecimal(v);

    /// <summary>Inserts a row with those of the values whose column the table has; returns the new identity.</summary>
    static long InsertInto(ProcCall call, string table, params (string Column, object Value)[] values)
    {
        var cols = ColumnsOf(call, table);
        var kept = values.Where(v => cols.Contains(v.Column)).ToList();
        return Values.ToLong(call.Query($"INSERT INTO {table}({string.Join(",", kept.Select(v => v.Column))}) VALUES({string.Join(",", kept.Select((v, i) => "@v" + i))}) SELECT SCOPE_IDENTITY()",
            kept.Select((v, i) => ("@v" + i, v.Value)).ToArray()).Rows[0][0]);
    }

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

        // PR_MdD9BillIndex (and PR_MdD9StockCheck for stock counts): turns the bill the phone uploaded (MdD9_BillIndex,
        // its lines MdD9_Billindex_List and its accounts MdD9_BillPayData) into a draft bill of the account set of its
        // type (PhoneBillTypes). Goods lines get quantity, base quantity (quantity x unit rate), price and amounts: on
        // purchases and sales the discount and the amount after it (DistTotal); on warehouse bills the amount as the
        // goods' cost (GoodsCostTotal), a transfer from the warehouse KTypeID2_ into KTypeID_ (as the bill reports read
        // them: KTypeID_ the in-warehouse, KTypeID2_ the out-warehouse); on a stock count the counted base quantity
        // against the stock the phone knew (StockQty) and the difference. Their serial numbers (comma-separated) go to
        // the type's serial table. On payments, receipts, fees and incomes each line is an
        // account (given by its path or id) with its amount. The header's totals are summed from the lines (BillQty,
        // BTDTotal before discount, Total; on payments and receipts with the discount PreferenceMoney); the accounts
        // paid into (purchases, sales, fees, incomes) go to PD_MulAccounts. The phone's bill then has State 3 and
        // Vchcode = the new BillNo.
        ProcHandler upload = call => Atomically(call, () =>
        {
            var head = call.Query("SELECT * FROM MdD9_BillIndex WHERE BillNumberID=@id", ("@id", call.Str("@BillNumberID")));
            if (head.Rows.Count == 0) throw new SqlError(50000, "单据不存在：" + call.Str("@BillNumberID"));
            object H(string column) => head.Rows[0][head.Columns.FindIndex(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase))];
            string billType = Values.ToText(H("BillType"));
            if (!PhoneBillTypes.TryGetValue(billType ?? "", out long type))
                throw new SqlError(50000, $"The stand-in does not turn phone bills of type '{billType}' into bills of the account set.");
            var kind = BillKinds[type];
            bool money = type > 400, stock = type / 100 == 3, settles = type is 101 or 102 or 201 or 202 || type > 402;
            object billDate = Values.TryDate(H("BillDate"), out var bd) ? bd : DateTime.Now;
            object dlvDate = Values.TryDate(H("ArriveDate"), out var ad) ? ad : null;
            var creator = PhoneOperator(call, H("LoginID"));
            var dept = IdOf(call.Query("SELECT DeptID FROM BD_Dept WHERE Path=@d", ("@d", H("DTypeID_"))).Rows.FirstOrDefault()?[0] ?? H("DTypeID_")) ?? 0L;
            var lines = call.Query("SELECT * FROM MdD9_Billindex_List WHERE BillNumberID=@id ORDER BY TRY_CONVERT(INT, DetailRowID), ID", ("@id", call.Str("@BillNumberID")));
            var pays = settles ? call.Query("SELECT PayID, PayTotal FROM MdD9_BillPayData WHERE BillID=@id ORDER BY ID", ("@id", call.Str("@BillNumberID"))) : new ResultSet();
            decimal privilege = AmountOf(H("PreferenceMoney"));

            object L(object[] row, string column) => row[lines.Columns.FindIndex(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase))];
            var rows = lines.Rows.Select(r =>
            {
                decimal qty = AmountOf(L(r, "PDAQty")), rate = AmountOf(L(r, "UnitRate")) is var u && u == 0 ? 1 : u, price = AmountOf(L(r, "PDAPrice"));
                return (Row: r, Qty: qty, Rate: rate, Price: price, Total: Math.Round(qty * price, 2), DiscTotal: AmountOf(L(r, "DistTotal")),
                    Whs: IdOf(L(r, "KTypeID_")) ?? IdOf(H("KTypeID_")) ?? 0L, Whs2: IdOf(L(r, "KTypeID2_")) ?? IdOf(H("KTypeID2_")) ?? 0L);
            }).ToList();

            long no = InsertInto(call, kind.Bill, new (string, object)[] { ("BillTypeID", type), ("BillCode", H("BillCode")), ("BillDate", billDate), ("DlvDate", dlvDate),
                ("BTypeID", IdOf(H("BTypeID_"))), ("DeptID", dept), ("ElyID", IdOf(H("ETypeID_")) ?? 0L), ("WhsID", IdOf(H("KTypeID_")) ?? 0L), ("OutWhsID", IdOf(H("KTypeID2_")) ?? 0L),
                ("InWhsID", IdOf(H("KTypeID_")) ?? 0L), ("InspectTag", 1L), ("BillQty", rows.Sum(x => x.Qty)), ("BTDTotal", rows.Sum(x => x.Total)),
                ("Total", rows.Sum(x => x.DiscTotal) + (type is 401 or 402 ? privilege : 0)), ("Creator", creator), ("CreateTime", DateTime.Now), ("Summary", H("Comment")),
                ("Description", ""), ("Stt", 0L), ("IsDraft", 1L), ("AuditStatus", 0L) }
                .Concat(type is 401 or 402 ? new (string, object)[] { ("Privilege", privilege), ("BPTotal", 0m), ("Red", 0L), ("StlTag", 0L), ("PosElyID", 0L) }
                    : settles ? new (string, object)[] { ("Privilege", privilege), ("PayRecTotal", AmountOf(H("PayMoney"))), ("FinanceID", IdOf(H("PayATypeID_"))),
                        ("IsAccounts", pays.Rows.Count > 0 ? 1L : 0L), ("PaidTotal", 0m), ("Red", 0L), ("StlTag", 0L), ("PosElyID", 0L) }
                    : new (string, object)[] { ("Red", 0L), ("PosElyID", 0L) }).ToArray());
            foreach (var x in rows)
            {
                object remark = L(x.Row, "Comment");
                if (money)
                {
                    var account = call.Query("SELECT FinanceID FROM BD_Finance WHERE Path=@p", ("@p", Values.ToText(L(x.Row, "PTypeID_")))).Rows.FirstOrDefault()?[0];
                    InsertInto(call, kind.Detail, ("BillNo", no), ("FinanceID", IdOf(account ?? L(x.Row, "PTypeID_"))), ("Total", x.DiscTotal), ("Remark", remark));
                    continue;
                }
                decimal baseQty = x.Qty * x.Rate, counted = AmountOf(L(x.Row, "StockQty")), cost = baseQty == 0 ? 0 : Math.Round(x.DiscTotal / baseQty, 4);
                var common = new (string, object)[] { ("BillNo", no), ("BillDate", billDate), ("GoodsID", IdOf(L(x.Row, "PTypeID_"))), ("Ppt1ID", 0L), ("Ppt2ID", 0L), ("WhsID", x.Whs),
                    ("WhsPtID", 0L), ("UnitID", IdOf(L(x.Row, "UnitNum")) ?? 1L), ("Convfactor", x.Rate), ("Qty", x.Qty), ("BSQty", baseQty), ("Remark", remark) };
                var more = type == 307 ? new (string, object)[] { ("StockQty", counted), ("CheckQty", baseQty), ("PLQty", baseQty - counted), ("CostPrice", Math.Round(x.Price / x.Rate, 4)) }
                    : stock ? new (string, object)[] { ("OutWhsID", x.Whs2), ("OutWhsPtID", 0L), ("InWhsID", x.Whs), ("InWhsPtID", 0L), ("Price", x.Price), ("CostPrice", cost),
                        ("GoodsCostTotal", x.DiscTotal), ("AllotPrice", cost), ("AllotTotal", x.DiscTotal), ("InspectQty", baseQty) }
                    : new (string, object)[] { ("Price", x.Price), ("Discount", AmountOf(L(x.Row, "PDADiscount"))), ("DiscPrice", AmountOf(L(x.Row, "PDADistPrice"))),
                        ("TaxPrice", AmountOf(L(x.Row, "PDADistPrice"))), ("Total", x.Total), ("DiscTotal", x.DiscTotal), ("TaxRate", 0L), ("Tax", 0L), ("TaxTotal", x.DiscTotal), ("Gift", 0L) };
                long did = InsertInto(call, kind.Detail, common.Concat(more).ToArray());
                if (kind.Serial != null && type != 307)
                    foreach (var serial in (Values.ToText(L(x.Row, "Serial")) ?? "").Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        InsertInto(call, kind.Serial, ("BillTypeID", type), ("Serial", serial), ("BillDID", did), ("CostPrice", cost), ("Remark", ""));
            }
            foreach (var p in pays.Rows)
                call.Execute("INSERT INTO PD_MulAccounts(BillTypeID,BillNo,FinanceID,Total) VALUES(@t,@no,@fin,@total)", ("@t", type), ("@no", no), ("@fin", IdOf(p[0])), ("@total", AmountOf(p[1])));
            call.Execute("UPDATE MdD9_BillIndex SET State=3,Vchcode=@no WHERE BillNumberID=@id", ("@no", no), ("@id", call.Str("@BillNumberID")));
            return 0;
        });
        Procedure("PR_MdD9BillIndex", "@BillNumberID", upload);
        Procedure("PR_MdD9StockCheck", "@BillNumberID", upload);

        // PR_MdD9_DlyAccount: posts the draft bill @GraspBillID of the phone's bill type @BillType for the phone user
        // @OperatorId through the general poster UP_PD_BatchPassBill (stock, serial numbers, the business unit's
        // balance; see StandIns.Bills.cs). Returns 1 posted, 0 refused with the reason in @ErrorStr.
        Procedure("PR_MdD9_DlyAccount", "@OperatorId, @UserTypeID, @BillType, @GraspBillID, @ErrorStr", call =>
        {
            if (!PhoneBillTypes.TryGetValue(call.Str("@BillType") ?? "", out long type)) { call.Output("@ErrorStr", "不支持的单据类型：" + call.Str("@BillType")); return 0; }
            var op = PhoneOperator(call, call.Str("@OperatorId"));
            var result = call.Query("DECLARE @r INT, @m NVARCHAR(500); EXEC @r = UP_PD_BatchPassBill @op, @no, @t, @m OUTPUT; SELECT @r, @m",
                ("@op", op), ("@no", IdOf(call["@GraspBillID"])), ("@t", type)).Rows[0];
            if (Values.ToLong(result[0]) == 0) return 1;
            call.Output("@ErrorStr", Values.ToText(result[1]) ?? "单据不存在或已过账");
            return 0;
        });
    }
}
