-- ==== JalleDex Web API tables ====
-- Account-set database of the JalleDex Web API (the catalog a token's ServerConfig names): the tables that
-- its models (SugarTable) and its SQL name, in their plainest form. Ships empty.
CREATE TABLE [BD_ARAP] (
    [BTypeID] INT NOT NULL PRIMARY KEY,
    [QmAR] DECIMAL(18,4) NOT NULL DEFAULT 0
)
GO
CREATE TABLE [BD_Area] (
    [AreaID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [AreaNO] NVARCHAR(500) NULL,
    [AreaName] NVARCHAR(500) NULL,
    [AreaAbbName] NVARCHAR(500) NULL,
    [Spell] NVARCHAR(500) NULL,
    [Path] NVARCHAR(500) NULL,
    [ParID] INT NULL,
    [Lvl] INT NOT NULL DEFAULT 0,
    [SonNum] INT NOT NULL DEFAULT 0,
    [AreaType] NVARCHAR(500) NULL,
    [Stt] INT NOT NULL DEFAULT 0,
    [Remark] NVARCHAR(MAX) NULL
)
GO
CREATE TABLE [BD_Btype] (
    [BTypeID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [PaidCircle] INT NULL,
    [StatementPeriod] INT NULL,
    [PaidDeadline] INT NULL,
    [BTypeCode] NVARCHAR(500) NULL,
    [BTypeName] NVARCHAR(500) NULL,
    [BtypeTypeID] INT NULL,
    [AreaID] INT NOT NULL DEFAULT 0,
    [PriceLvl] INT NULL,
    [ElyID] INT NOT NULL DEFAULT 0,
    [BtypeAbbName] NVARCHAR(500) NULL,
    [Spell] NVARCHAR(500) NULL,
    [LinkMan] NVARCHAR(500) NULL,
    [Tel] NVARCHAR(500) NULL,
    [MTel] NVARCHAR(500) NULL,
    [Email] NVARCHAR(500) NULL,
    [Adress] NVARCHAR(500) NULL,
    [Bank] NVARCHAR(500) NULL,
    [BankAcntNo] NVARCHAR(500) NULL,
    [TaxNo] NVARCHAR(500) NULL,
    [Remark] NVARCHAR(MAX) NULL,
    [Stt] BIT NOT NULL DEFAULT 0,
    [PriceTrack] DECIMAL(18,4) NULL,
    [CreateDate] DATETIME NULL,
    [UpdateDate] DATETIME NULL,
    [Boss] NVARCHAR(500) NULL
)
GO
CREATE TABLE [BD_Btype_CustomVal] (
    [CustValID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [CustVal1] NVARCHAR(500) NULL,
    [CustVal2] NVARCHAR(500) NULL,
    [CustVal3] NVARCHAR(500) NULL,
    [CustVal4] NVARCHAR(500) NULL,
    [CustVal5] NVARCHAR(500) NULL,
    [BaseID] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [BD_Btype_Type] (
    [TypeCode] NVARCHAR(500) NULL,
    [BtypeTypeID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [TypeName] NVARCHAR(500) NULL,
    [ParID] INT NULL,
    [Lvl] INT NOT NULL DEFAULT 0,
    [Path] NVARCHAR(500) NULL,
    [SonNum] INT NOT NULL DEFAULT 0,
    [Stt] BIT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [BD_Dept] (
    [DeptCode] NVARCHAR(500) NULL,
    [DeptName] NVARCHAR(500) NULL,
    [DeptID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [DeptAbbName] NVARCHAR(500) NULL,
    [Spell] NVARCHAR(500) NULL,
    [Path] NVARCHAR(500) NULL,
    [ParID] INT NULL,
    [Stt] INT NOT NULL DEFAULT 0,
    [Remark] NVARCHAR(MAX) NULL,
    [SonNum] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [BD_Employee] (
    [ElyID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ElyCode] NVARCHAR(500) NULL,
    [DeptId] INT NOT NULL DEFAULT 0,
    [DraftWhsID] INT NULL,
    [ElyName] NVARCHAR(500) NULL,
    [Spell] NVARCHAR(500) NULL,
    [Tel] NVARCHAR(500) NULL,
    [MTel] NVARCHAR(500) NULL,
    [Email] NVARCHAR(500) NULL,
    [QQ] NVARCHAR(500) NULL,
    [EntryDate] DATETIME NULL,
    [Stt] INT NOT NULL DEFAULT 0,
    [Remark] NVARCHAR(MAX) NULL
)
GO
CREATE TABLE [BD_Finance] (
    [FinanceID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [FinanceNO] NVARCHAR(500) NULL,
    [FinanceName] NVARCHAR(500) NULL,
    [Path] NVARCHAR(500) NULL,
    [Stt] INT NOT NULL DEFAULT 0,
    [SysRow] NVARCHAR(500) NULL,
    [Lvl] NVARCHAR(500) NULL,
    [ParID] INT NULL
)
GO
CREATE TABLE [BD_Goods] (
    [GoodsID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [GoodsNo] NVARCHAR(500) NULL,
    [GoodsName] NVARCHAR(500) NULL,
    [PptGroupID] INT NULL,
    [UpdateDate] DATETIME NULL,
    [GoodsTypeID] BIGINT NULL,
    [Graph1] BIGINT NULL,
    [Graph2] BIGINT NULL,
    [Graph3] BIGINT NULL,
    [Graph4] BIGINT NULL,
    [Graph5] BIGINT NULL,
    [IsSerial] BIT NULL,
    [CostMethod] INT NULL,
    [CreateDate] DATETIME NULL,
    [Stt] BIT NOT NULL DEFAULT 0,
    [Del] BIT NOT NULL DEFAULT 0,
    [UpdateTag] INT NULL,
    [IsUpload] INT NOT NULL DEFAULT 0,
    [UPriceType] DECIMAL(18,4) NULL,
    [PIC] NVARCHAR(500) NULL,
    [Brand] NVARCHAR(500) NULL,
    [IsOS] BIT NOT NULL DEFAULT 0,
    [KG] DECIMAL(18,4) NULL,
    [ElyID] INT NOT NULL DEFAULT 0,
    [UpdateOprId] INT NULL,
    [DateType] INT NULL,
    [ValidDays] INT NULL,
    [NearbyDays] INT NULL,
    [DefaultTax] DECIMAL(18,4) NULL,
    [DeputyUnit] NVARCHAR(500) NULL,
    [GoodsAbbName] NVARCHAR(500) NULL,
    [Spell] NVARCHAR(500) NULL,
    [Spec] NVARCHAR(500) NULL,
    [Model] NVARCHAR(500) NULL,
    [Place] NVARCHAR(500) NULL,
    [Remark] NVARCHAR(MAX) NULL
)
GO
CREATE TABLE [BD_Goods_CustomVal] (
    [CustValID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BaseID] INT NOT NULL DEFAULT 0,
    [CustVal1] NVARCHAR(500) NULL,
    [CustVal2] NVARCHAR(500) NULL,
    [CustVal3] NVARCHAR(500) NULL,
    [CustVal4] NVARCHAR(500) NULL,
    [CustVal5] NVARCHAR(500) NULL
)
GO
CREATE TABLE [BD_Goods_Graph] (
    [GraphID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [GraphName] NVARCHAR(500) NULL,
    [Graph] VARBINARY(MAX) NULL
)
GO
CREATE TABLE [BD_Goods_Ppt1] (
    [Ppt1ID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [PptNO] NVARCHAR(500) NULL,
    [Value] NVARCHAR(500) NULL
)
GO
CREATE TABLE [BD_Goods_Ppt2] (
    [Ppt2ID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [PptNO] NVARCHAR(500) NULL,
    [Value] NVARCHAR(500) NULL
)
GO
CREATE TABLE [BD_Goods_PptGroup] (
    [PptGroupID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Ppt1ID] INT NULL,
    [Ppt2ID] INT NULL
)
GO
CREATE TABLE [BD_Goods_Price] (
    [GoodsID] BIGINT NULL,
    [UnitID] INT NULL,
    [Unit] NVARCHAR(500) NULL,
    [Convfactor] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [BarCode] NVARCHAR(500) NULL,
    [Price1] DECIMAL(18,4) NULL,
    [Price2] DECIMAL(18,4) NULL,
    [Price3] DECIMAL(18,4) NULL,
    [Price4] DECIMAL(18,4) NULL,
    [Price5] DECIMAL(18,4) NULL,
    [Price6] DECIMAL(18,4) NULL,
    [Price7] DECIMAL(18,4) NULL,
    [Price8] DECIMAL(18,4) NULL,
    [Price9] DECIMAL(18,4) NULL,
    [Price10] DECIMAL(18,4) NULL,
    [Price11] DECIMAL(18,4) NULL,
    [Price12] DECIMAL(18,4) NULL,
    [Price13] DECIMAL(18,4) NULL,
    [Price14] DECIMAL(18,4) NULL,
    [Price15] DECIMAL(18,4) NULL,
    [Price16] DECIMAL(18,4) NULL,
    [Price17] DECIMAL(18,4) NULL,
    [Price18] DECIMAL(18,4) NULL,
    [Price19] DECIMAL(18,4) NULL,
    [Price20] DECIMAL(18,4) NULL,
    [Stt] BIT NOT NULL DEFAULT 0,
    [IsBuyDefaultUnit] INT NULL,
    [IsSaleDefaultUnit] INT NULL,
    [IsStockDefaultUnit] INT NULL,
    [Price_Rtl] DECIMAL(18,4) NULL,
    [IsCapital] INT NULL,
    [GoodsPriceID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY
)
GO
CREATE TABLE [BD_Goods_Serial] (
    [GoodsID] BIGINT NULL,
    [WhsID] INT NOT NULL DEFAULT 0,
    [WhsPtID] INT NOT NULL DEFAULT 0,
    [Ppt1ID] INT NULL,
    [Ppt2ID] INT NULL,
    [Flag] INT NOT NULL DEFAULT 0,
    [Serial] NVARCHAR(500) NULL,
    [CostPrice] DECIMAL(18,4) NULL,
    [Remark] NVARCHAR(MAX) NULL,
    [InTime] DATETIME NULL,
    [InBTypeID] INT NULL,
    [OutTime] DATETIME NULL,
    [OutBTypeID] INT NULL,
    [BatchNumber] NVARCHAR(500) NULL,
    [ProductDate] NVARCHAR(500) NULL,
    [EndDate] NVARCHAR(500) NULL,
    [ID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY
)
GO
CREATE TABLE [BD_Goods_Type] (
    [GoodsTypeID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [TypeCode] NVARCHAR(500) NULL,
    [ParID] INT NULL,
    [Path] NVARCHAR(500) NULL,
    [SonNum] INT NOT NULL DEFAULT 0,
    [Stt] BIT NOT NULL DEFAULT 0,
    [TypeName] NVARCHAR(500) NULL,
    [Lvl] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [BD_Goods_Units] (
    [UnitID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [CvtRate] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Unit] NVARCHAR(500) NULL
)
GO
CREATE TABLE [BD_Operator] (
    [ElyID] INT NOT NULL PRIMARY KEY
)
GO
CREATE TABLE [BD_PriceName] (
    [PriceID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ColName] NVARCHAR(500) NULL,
    [PriceName] NVARCHAR(500) NULL
)
GO
CREATE TABLE [BD_PriceTrail] (
    [BtypeID] INT NULL,
    [GoodsID] BIGINT NULL,
    [UnitID] INT NULL,
    [PchPrice] DECIMAL(18,4) NULL,
    [SellPrice] DECIMAL(18,4) NULL,
    [PchDis] NVARCHAR(500) NULL,
    [SellDis] NVARCHAR(500) NULL,
    [PchDate] DATETIME NULL,
    [SellDate] DATETIME NULL,
    [PchTaxRate] DECIMAL(18,4) NULL,
    [SellTaxRate] DECIMAL(18,4) NULL,
    [ID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY
)
GO
CREATE TABLE [BD_Whs] (
    [WhsID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [WhsNO] NVARCHAR(500) NULL,
    [WhsName] NVARCHAR(500) NULL,
    [WhsAbbName] NVARCHAR(500) NULL,
    [Spell] NVARCHAR(500) NULL,
    [WhsTypeID] INT NOT NULL DEFAULT 0,
    [AreaID] INT NOT NULL DEFAULT 0,
    [Responsible] NVARCHAR(500) NULL,
    [LinkMan] NVARCHAR(500) NULL,
    [Tel] NVARCHAR(500) NULL,
    [Address] NVARCHAR(500) NULL,
    [PostCode] NVARCHAR(500) NULL,
    [Stt] BIT NOT NULL DEFAULT 0,
    [Remark] NVARCHAR(MAX) NULL,
    [ElyID] INT NOT NULL DEFAULT 0,
    [IsUpload] INT NOT NULL DEFAULT 0,
    [IsDefaultWhs] BIT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [BD_Whs_Position] (
    [WhsPtID] INT IDENTITY(1,1) NOT NULL,
    [WhsPtNO] NVARCHAR(500) NULL,
    [WhsPtName] NVARCHAR(500) NULL,
    [WhsID] INT NOT NULL,
    [WhsPtType] INT NOT NULL DEFAULT 0,
    [Stt] BIT NOT NULL DEFAULT 0,
    [Remark] NVARCHAR(MAX) NULL,
    [IsUpload] INT NOT NULL DEFAULT 0,
    PRIMARY KEY ([WhsPtID], [WhsID])
)
GO
CREATE TABLE [MF_FeeRecBill] (
    [BillNo] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillTypeID] INT NOT NULL DEFAULT 0,
    [BillCode] NVARCHAR(500) NULL,
    [BillDate] DATETIME NULL,
    [BTypeID] INT NULL,
    [DeptID] INT NOT NULL DEFAULT 0,
    [ElyID] INT NOT NULL DEFAULT 0,
    [FinanceID] INT NULL,
    [PayRecTotal] DECIMAL(18,4) NULL,
    [Total] DECIMAL(18,4) NULL,
    [PaidTotal] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Creator] INT NOT NULL DEFAULT 0,
    [CreateTime] DATETIME NULL,
    [PosElyID] INT NOT NULL DEFAULT 0,
    [PosTime] DATETIME NULL,
    [Summary] NVARCHAR(MAX) NULL,
    [Description] NVARCHAR(MAX) NULL,
    [Red] INT NOT NULL DEFAULT 0,
    [StlTag] INT NOT NULL DEFAULT 0,
    [IsDraft] BIT NOT NULL DEFAULT 0,
    [IsOS] INT NOT NULL DEFAULT 0,
    [AuditStatus] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [MF_FeeRecDetail] (
    [DID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillNo] BIGINT NOT NULL DEFAULT 0,
    [FinanceID] INT NULL,
    [Total] DECIMAL(18,4) NULL,
    [Remark] NVARCHAR(MAX) NULL
)
GO
CREATE TABLE [MF_PayRecBill] (
    [BillNo] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillTypeID] INT NOT NULL DEFAULT 0,
    [BillCode] NVARCHAR(500) NULL,
    [BillDate] DATETIME NULL,
    [BTypeID] INT NULL,
    [DeptID] INT NOT NULL DEFAULT 0,
    [ElyID] INT NOT NULL DEFAULT 0,
    [BPTotal] DECIMAL(18,4) NULL,
    [Privilege] DECIMAL(18,4) NULL,
    [Total] DECIMAL(18,4) NULL,
    [Creator] INT NOT NULL DEFAULT 0,
    [CreateTime] DATETIME NULL,
    [PosElyID] INT NOT NULL DEFAULT 0,
    [PosTime] DATETIME NULL,
    [Summary] NVARCHAR(MAX) NULL,
    [Description] NVARCHAR(MAX) NULL,
    [Red] INT NOT NULL DEFAULT 0,
    [StlTag] INT NOT NULL DEFAULT 0,
    [IsDraft] BIT NOT NULL DEFAULT 0,
    [AuditStatus] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [MF_PayRecDetail] (
    [DID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillNo] BIGINT NOT NULL DEFAULT 0,
    [FinanceID] INT NULL,
    [Total] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Remark] NVARCHAR(MAX) NULL
)
GO
CREATE TABLE [MF_PayRecList] (
    [LID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [PayRecBillNo] BIGINT NOT NULL DEFAULT 0,
    [BillTypeID] INT NULL,
    [BillNo] BIGINT NULL,
    [PaidTotal] DECIMAL(18,4) NULL,
    [Tag] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [PD_AllotBill] (
    [DeptID] INT NOT NULL DEFAULT 0,
    [ElyID] INT NOT NULL DEFAULT 0,
    [Creator] INT NOT NULL DEFAULT 0,
    [PosElyID] INT NOT NULL DEFAULT 0,
    [OutWhsID] INT NULL,
    [InWhsID] INT NULL,
    [BillTypeID] INT NOT NULL DEFAULT 0,
    [InspectTag] INT NOT NULL DEFAULT 0,
    [CreateTime] DATETIME NULL,
    [PosTime] DATETIME NULL,
    [Summary] NVARCHAR(MAX) NULL,
    [Description] NVARCHAR(MAX) NULL,
    [Red] INT NOT NULL DEFAULT 0,
    [IsDraft] BIT NOT NULL DEFAULT 0,
    [AuditStatus] INT NOT NULL DEFAULT 0,
    [VerifyElyID] INT NOT NULL DEFAULT 0,
    [VerifyDate] NVARCHAR(500) NULL,
    [BillDate] DATETIME NULL,
    [BillCode] NVARCHAR(500) NULL,
    [BillQty] DECIMAL(18,4) NULL,
    [Total] DECIMAL(18,4) NULL,
    [BillNo] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY
)
GO
CREATE TABLE [PD_AllotDetail] (
    [BillDate] DATETIME NULL,
    [ReqDID] INT NULL,
    [GoodsID] BIGINT NULL,
    [Ppt1ID] INT NULL,
    [Ppt2ID] INT NULL,
    [InWhsID] INT NULL,
    [OutWhsID] INT NULL,
    [InWhsPtID] INT NULL,
    [OutWhsPtID] INT NULL,
    [UnitID] INT NULL,
    [Convfactor] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [CostPrice] DECIMAL(18,4) NULL,
    [Qty] DECIMAL(18,4) NULL,
    [BSQty] DECIMAL(18,4) NULL,
    [DeputyUnitQty] DECIMAL(18,4) NULL,
    [InspectQty] DECIMAL(18,4) NULL,
    [ProductDate] NVARCHAR(500) NULL,
    [EndDate] NVARCHAR(500) NULL,
    [BatchNumber] NVARCHAR(500) NULL,
    [BarCode] NVARCHAR(500) NULL,
    [GoodsCostTotal] DECIMAL(18,4) NULL,
    [AllotPrice] DECIMAL(18,4) NULL,
    [AllotTotal] DECIMAL(18,4) NULL,
    [Remark] NVARCHAR(MAX) NULL,
    [InPutPrice] INT NOT NULL DEFAULT 0,
    [VerifyQty] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [IsSelectBatch] BIT NOT NULL DEFAULT 0,
    [DID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillNo] BIGINT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [PD_AllotSerial] (
    [BillTypeID] INT NOT NULL DEFAULT 0,
    [Serial] NVARCHAR(500) NULL,
    [CostPrice] DECIMAL(18,4) NULL,
    [Remark] NVARCHAR(MAX) NULL,
    [AllotPrice] DECIMAL(18,4) NULL,
    [ID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillDID] BIGINT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [PD_Attachment] (
    [AttachmentID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [AttachmentName] NVARCHAR(500) NULL,
    [AttachmentSize] NVARCHAR(500) NULL,
    [AttachmentUser] INT NULL,
    [AttachmentTime] DATETIME NULL,
    [AttachmentRemark] NVARCHAR(MAX) NULL,
    [BillNo] INT NOT NULL DEFAULT 0,
    [BillType] INT NOT NULL DEFAULT 0,
    [AttachmentData] VARBINARY(MAX) NULL,
    [AttachmentType] NVARCHAR(500) NULL
)
GO
CREATE TABLE [PD_AuditingBill] (
    [ID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillNo] BIGINT NOT NULL DEFAULT 0,
    [BillTypeID] INT NOT NULL DEFAULT 0,
    [AuditSetID] INT NOT NULL DEFAULT 0,
    [AuditingLevels] NVARCHAR(500) NULL,
    [IfAudit] INT NOT NULL DEFAULT 0,
    [SignElyID] INT NOT NULL DEFAULT 0,
    [SignStatus] INT NOT NULL DEFAULT 0,
    [SpecElyID] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [PD_BillAuditEly] (
    [ID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [AuditStepID] INT NOT NULL DEFAULT 0,
    [ElyID] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [PD_BillAuditStep] (
    [ID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [AuditingID] INT NOT NULL DEFAULT 0,
    [StepID] INT NOT NULL DEFAULT 0,
    [SetpName] NVARCHAR(500) NULL,
    [Type] INT NOT NULL DEFAULT 0,
    [Level] INT NOT NULL DEFAULT 0,
    [AuditType] INT NOT NULL DEFAULT 0,
    [AuditElyID] INT NOT NULL DEFAULT 0,
    [StepReason] NVARCHAR(MAX) NULL,
    [AuditDate] DATETIME NULL,
    [Status] INT NOT NULL DEFAULT 0,
    [Explain] NVARCHAR(500) NULL
)
GO
CREATE TABLE [PD_BillType] (
    [BillTypeID] INT NOT NULL DEFAULT 0,
    [BillName] NVARCHAR(500) NULL,
    [BillCode] NVARCHAR(500) NULL,
    [BillTable] NVARCHAR(500) NULL,
    [BillDetail] NVARCHAR(500) NULL,
    [CanPost] INT NOT NULL DEFAULT 0,
    [SettleType] INT NOT NULL DEFAULT 0,
    [InOutType] INT NOT NULL DEFAULT 0,
    [BillSerial] NVARCHAR(500) NULL,
    [SortId] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [PD_GoodsStock] (
    [StockID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [WhsID] INT NOT NULL DEFAULT 0,
    [GoodsID] BIGINT NOT NULL DEFAULT 0,
    [Qty] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Price] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Total] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [DeputyUnitQty] DECIMAL(18,4) NULL
)
GO
CREATE TABLE [PD_GoodsStock_Bound] (
    [BoundID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [GoodsID] BIGINT NOT NULL DEFAULT 0,
    [WhsID] INT NOT NULL DEFAULT 0,
    [UpperBound] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [LowerBound] DECIMAL(18,4) NOT NULL DEFAULT 0
)
GO
CREATE TABLE [PD_GoodsStock_Detail] (
    [DetailID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [StockID] BIGINT NOT NULL DEFAULT 0,
    [WhsPtID] INT NOT NULL DEFAULT 0,
    [GoodsID] BIGINT NOT NULL DEFAULT 0,
    [Ppt1ID] INT NOT NULL DEFAULT 0,
    [Ppt2ID] INT NOT NULL DEFAULT 0,
    [Qty] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [CostPrice] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [BatchNumber] NVARCHAR(500) NULL,
    [ProductDate] NVARCHAR(500) NULL,
    [EndDate] NVARCHAR(500) NULL
)
GO
CREATE TABLE [PD_InOutWhsBill] (
    [BillNo] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillTypeID] INT NOT NULL DEFAULT 0,
    [BillCode] NVARCHAR(500) NULL,
    [BillDate] DATETIME NULL,
    [BTypeID] INT NULL,
    [DeptID] INT NOT NULL DEFAULT 0,
    [ElyID] INT NOT NULL DEFAULT 0,
    [WhsID] INT NOT NULL DEFAULT 0,
    [BillQty] DECIMAL(18,4) NULL,
    [Total] DECIMAL(18,4) NULL,
    [Creator] INT NOT NULL DEFAULT 0,
    [CreateTime] DATETIME NULL,
    [PosElyID] INT NOT NULL DEFAULT 0,
    [PosTime] DATETIME NULL,
    [Summary] NVARCHAR(MAX) NULL,
    [Description] NVARCHAR(MAX) NULL,
    [Red] INT NOT NULL DEFAULT 0,
    [IsDraft] BIT NOT NULL DEFAULT 0,
    [AuditStatus] INT NOT NULL DEFAULT 0,
    [VipCardID] INT NOT NULL DEFAULT 0,
    [ExchangeCent] DECIMAL(18,4) NOT NULL DEFAULT 0
)
GO
CREATE TABLE [PD_InOutWhsDetail] (
    [DID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillNo] BIGINT NOT NULL DEFAULT 0,
    [BillDate] DATETIME NULL,
    [BarCode] NVARCHAR(500) NULL,
    [GoodsID] BIGINT NULL,
    [Ppt1ID] INT NULL,
    [Ppt2ID] INT NULL,
    [WhsID] INT NOT NULL DEFAULT 0,
    [WhsPtID] INT NOT NULL DEFAULT 0,
    [UnitID] INT NULL,
    [Convfactor] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Qty] DECIMAL(18,4) NULL,
    [BSQty] DECIMAL(18,4) NULL,
    [DeputyUnitQty] DECIMAL(18,4) NULL,
    [Price] DECIMAL(18,4) NULL,
    [CostPrice] DECIMAL(18,4) NULL,
    [GoodsCostTotal] DECIMAL(18,4) NULL,
    [Remark] NVARCHAR(MAX) NULL,
    [InPutPrice] INT NOT NULL DEFAULT 0,
    [BatchNumber] NVARCHAR(500) NULL,
    [ProductDate] NVARCHAR(500) NULL,
    [EndDate] NVARCHAR(500) NULL,
    [IsSelectBatch] BIT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [PD_InOutWhsSerial] (
    [ID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillTypeID] INT NOT NULL DEFAULT 0,
    [Serial] NVARCHAR(500) NULL,
    [BillDID] BIGINT NOT NULL DEFAULT 0,
    [CostPrice] DECIMAL(18,4) NULL,
    [Remark] NVARCHAR(MAX) NULL
)
GO
CREATE TABLE [PD_LossSpillBill] (
    [BillNo] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [StockBillNo] BIGINT NOT NULL DEFAULT 0,
    [BillTypeID] INT NOT NULL DEFAULT 0,
    [BillCode] NVARCHAR(500) NULL,
    [BillDate] DATETIME NULL,
    [DeptID] INT NOT NULL DEFAULT 0,
    [ElyID] INT NOT NULL DEFAULT 0,
    [WhsID] INT NOT NULL DEFAULT 0,
    [BillQty] DECIMAL(18,4) NULL,
    [Total] DECIMAL(18,4) NULL,
    [Creator] INT NOT NULL DEFAULT 0,
    [CreateTime] DATETIME NULL,
    [InPutPrice] INT NOT NULL DEFAULT 0,
    [PosElyID] INT NOT NULL DEFAULT 0,
    [PosTime] DATETIME NULL,
    [Summary] NVARCHAR(MAX) NULL,
    [Description] NVARCHAR(MAX) NULL,
    [Red] INT NOT NULL DEFAULT 0,
    [IsDraft] BIT NOT NULL DEFAULT 0,
    [IsOS] INT NOT NULL DEFAULT 0,
    [AuditStatus] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [PD_LossSpillDetail] (
    [DID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillNo] BIGINT NOT NULL DEFAULT 0,
    [BillDate] DATETIME NULL,
    [BarCode] NVARCHAR(500) NULL,
    [GoodsID] BIGINT NULL,
    [Ppt1ID] INT NULL,
    [Ppt2ID] INT NULL,
    [WhsID] INT NOT NULL DEFAULT 0,
    [WhsPtID] INT NOT NULL DEFAULT 0,
    [UnitID] INT NULL,
    [Convfactor] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Qty] DECIMAL(18,4) NULL,
    [BSQty] DECIMAL(18,4) NULL,
    [DeputyUnitQty] DECIMAL(18,4) NULL,
    [CostPrice] DECIMAL(18,4) NULL,
    [GoodsCostTotal] DECIMAL(18,4) NULL,
    [InPutPrice] INT NOT NULL DEFAULT 0,
    [Remark] NVARCHAR(MAX) NULL,
    [BatchNumber] NVARCHAR(500) NULL,
    [ProductDate] NVARCHAR(500) NULL,
    [EndDate] NVARCHAR(500) NULL,
    [IsSelectBatch] BIT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [PD_LossSpillSerial] (
    [ID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillTypeID] INT NOT NULL DEFAULT 0,
    [Serial] NVARCHAR(500) NULL,
    [BillDID] BIGINT NOT NULL DEFAULT 0,
    [CostPrice] DECIMAL(18,4) NULL,
    [Remark] NVARCHAR(MAX) NULL
)
GO
CREATE TABLE [PD_MulAccounts] (
    [ID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillTypeID] INT NOT NULL DEFAULT 0,
    [BillNo] BIGINT NOT NULL DEFAULT 0,
    [FinanceID] INT NULL,
    [Total] DECIMAL(18,4) NULL
)
GO
CREATE TABLE [PD_PchBill] (
    [BillNo] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillCode] NVARCHAR(500) NULL,
    [BillDate] DATETIME NULL,
    [DlvDate] DATETIME NULL,
    [BTypeID] INT NULL,
    [DeptID] INT NOT NULL DEFAULT 0,
    [ElyID] INT NOT NULL DEFAULT 0,
    [WhsID] INT NOT NULL DEFAULT 0,
    [BillQty] DECIMAL(18,4) NULL,
    [BTDTotal] DECIMAL(18,4) NULL,
    [Total] DECIMAL(18,4) NULL,
    [Privilege] DECIMAL(18,4) NULL,
    [PayRecTotal] DECIMAL(18,4) NULL,
    [FinanceID] INT NULL,
    [IsAccounts] BIT NULL,
    [PaidTotal] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Creator] INT NOT NULL DEFAULT 0,
    [CreateTime] DATETIME NULL,
    [PosElyID] INT NOT NULL DEFAULT 0,
    [PosTime] DATETIME NULL,
    [Summary] NVARCHAR(MAX) NULL,
    [Description] NVARCHAR(MAX) NULL,
    [Stt] INT NOT NULL DEFAULT 0,
    [Red] INT NOT NULL DEFAULT 0,
    [StlTag] INT NOT NULL DEFAULT 0,
    [IsDraft] BIT NOT NULL DEFAULT 0,
    [LogistBtypeID] INT NULL,
    [FreightFinanceID] INT NOT NULL DEFAULT 0,
    [Freight] DECIMAL(18,4) NULL,
    [FreightTotal] DECIMAL(18,4) NULL,
    [FreightPaidTotal] DECIMAL(18,4) NULL,
    [FreightStlTag] INT NOT NULL DEFAULT 0,
    [InvoiceMode] INT NOT NULL DEFAULT 0,
    [InvoiceTotal] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [AuditStatus] INT NOT NULL DEFAULT 0,
    [VerifyElyID] INT NOT NULL DEFAULT 0,
    [VerifyDate] NVARCHAR(500) NULL,
    [IsInvoice] BIT NULL,
    [BeforeAPTotal] DECIMAL(18,4) NOT NULL DEFAULT 0
)
GO
CREATE TABLE [PD_PchDetail] (
    [DID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillNo] BIGINT NOT NULL DEFAULT 0,
    [BillDate] DATETIME NULL,
    [OrdDID] BIGINT NULL,
    [BarCode] NVARCHAR(500) NULL,
    [GoodsID] BIGINT NULL,
    [Ppt1ID] INT NULL,
    [Ppt2ID] INT NULL,
    [WhsID] INT NOT NULL DEFAULT 0,
    [WhsPtID] INT NOT NULL DEFAULT 0,
    [UnitID] INT NULL,
    [Convfactor] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Price] DECIMAL(18,4) NULL,
    [CostPrice] DECIMAL(18,4) NULL,
    [GoodsCostTotal] DECIMAL(18,4) NULL,
    [DiscPrice] DECIMAL(18,4) NULL,
    [TaxPrice] DECIMAL(18,4) NULL,
    [Qty] DECIMAL(18,4) NULL,
    [BSQty] DECIMAL(18,4) NULL,
    [Total] DECIMAL(18,4) NULL,
    [DiscTotal] DECIMAL(18,4) NULL,
    [TaxTotal] DECIMAL(18,4) NULL,
    [Discount] DECIMAL(18,4) NULL,
    [TaxRate] DECIMAL(18,4) NULL,
    [Tax] DECIMAL(18,4) NULL,
    [DeputyUnitQty] DECIMAL(18,4) NULL,
    [Gift] INT NULL,
    [Remark] NVARCHAR(MAX) NULL,
    [Freight] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [IsReconciled] BIT NOT NULL DEFAULT 0,
    [InPrice] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [InTotal] DECIMAL(18,4) NULL,
    [PriceID] INT NOT NULL DEFAULT 0,
    [InPutPrice] INT NOT NULL DEFAULT 0,
    [VerifyQty] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [ComQty] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [ComTotal] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [BatchNumber] NVARCHAR(500) NULL,
    [ProductDate] NVARCHAR(500) NULL,
    [EndDate] NVARCHAR(500) NULL,
    [GoodsNO] NVARCHAR(500) NULL
)
GO
CREATE TABLE [PD_PchOrdBill] (
    [BillNo] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillCode] NVARCHAR(500) NULL,
    [BillDate] DATETIME NULL,
    [DlvDate] DATETIME NULL,
    [BTypeID] INT NULL,
    [DeptID] INT NOT NULL DEFAULT 0,
    [ElyID] INT NOT NULL DEFAULT 0,
    [WhsID] INT NOT NULL DEFAULT 0,
    [BillQty] DECIMAL(18,4) NULL,
    [BTDTotal] DECIMAL(18,4) NULL,
    [Total] DECIMAL(18,4) NULL,
    [Creator] INT NOT NULL DEFAULT 0,
    [CreateTime] DATETIME NULL,
    [Summary] NVARCHAR(MAX) NULL,
    [Description] NVARCHAR(MAX) NULL,
    [Stt] INT NOT NULL DEFAULT 0,
    [StopTag] INT NOT NULL DEFAULT 0,
    [AuditStatus] INT NULL,
    [IsDraft] BIT NULL
)
GO
CREATE TABLE [PD_PchOrdDetail] (
    [DID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillNo] BIGINT NOT NULL DEFAULT 0,
    [BillDate] DATETIME NULL,
    [BarCode] NVARCHAR(500) NULL,
    [GoodsID] BIGINT NULL,
    [Ppt1ID] INT NULL,
    [Ppt2ID] INT NULL,
    [WhsID] INT NOT NULL DEFAULT 0,
    [WhsPtID] INT NOT NULL DEFAULT 0,
    [UnitID] INT NULL,
    [Convfactor] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Price] DECIMAL(18,4) NULL,
    [DiscPrice] DECIMAL(18,4) NULL,
    [TaxPrice] DECIMAL(18,4) NULL,
    [Qty] DECIMAL(18,4) NULL,
    [BSQty] DECIMAL(18,4) NULL,
    [Total] DECIMAL(18,4) NULL,
    [DiscTotal] DECIMAL(18,4) NULL,
    [TaxTotal] DECIMAL(18,4) NULL,
    [Discount] DECIMAL(18,4) NULL,
    [TaxRate] DECIMAL(18,4) NULL,
    [Tax] DECIMAL(18,4) NULL,
    [ComQty] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [DeputyUnitQty] DECIMAL(18,4) NULL,
    [ComTotal] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Stt] INT NOT NULL DEFAULT 0,
    [Gift] INT NULL,
    [StopTag] INT NOT NULL DEFAULT 0,
    [Remark] NVARCHAR(MAX) NULL,
    [PriceID] INT NOT NULL DEFAULT 0,
    [GoodsNO] NVARCHAR(500) NULL
)
GO
CREATE TABLE [PD_PchRetBill] (
    [BillNo] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillCode] NVARCHAR(500) NULL,
    [BillDate] DATETIME NULL,
    [DlvDate] DATETIME NULL,
    [BTypeID] INT NULL,
    [BTypeCode] NVARCHAR(500) NULL,
    [DeptID] INT NOT NULL DEFAULT 0,
    [ElyID] INT NOT NULL DEFAULT 0,
    [WhsID] INT NOT NULL DEFAULT 0,
    [BillQty] DECIMAL(18,4) NULL,
    [BTDTotal] DECIMAL(18,4) NULL,
    [Total] DECIMAL(18,4) NULL,
    [Privilege] DECIMAL(18,4) NULL,
    [PayRecTotal] DECIMAL(18,4) NULL,
    [FinanceID] INT NULL,
    [IsAccounts] BIT NOT NULL DEFAULT 0,
    [PaidTotal] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Creator] INT NOT NULL DEFAULT 0,
    [CreateTime] DATETIME NULL,
    [PosElyID] INT NOT NULL DEFAULT 0,
    [PosTime] DATETIME NULL,
    [Summary] NVARCHAR(MAX) NULL,
    [Description] NVARCHAR(MAX) NULL,
    [Stt] INT NOT NULL DEFAULT 0,
    [Red] INT NOT NULL DEFAULT 0,
    [StlTag] INT NOT NULL DEFAULT 0,
    [IsDraft] BIT NOT NULL DEFAULT 0,
    [InvoiceMode] INT NOT NULL DEFAULT 0,
    [InvoiceTotal] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [AuditStatus] INT NOT NULL DEFAULT 0,
    [IsInvoice] BIT NULL,
    [BeforeAPTotal] DECIMAL(18,4) NOT NULL DEFAULT 0
)
GO
CREATE TABLE [PD_PchRetDetail] (
    [DID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillNo] BIGINT NOT NULL DEFAULT 0,
    [BillDate] DATETIME NULL,
    [BarCode] NVARCHAR(500) NULL,
    [GoodsID] BIGINT NULL,
    [Ppt1ID] INT NULL,
    [Ppt2ID] INT NULL,
    [WhsID] INT NOT NULL DEFAULT 0,
    [WhsPtID] INT NOT NULL DEFAULT 0,
    [UnitID] INT NULL,
    [Convfactor] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Price] DECIMAL(18,4) NULL,
    [CostPrice] DECIMAL(18,4) NULL,
    [GoodsCostTotal] DECIMAL(18,4) NULL,
    [DiscPrice] DECIMAL(18,4) NULL,
    [TaxPrice] DECIMAL(18,4) NULL,
    [Qty] DECIMAL(18,4) NULL,
    [BSQty] DECIMAL(18,4) NULL,
    [Total] DECIMAL(18,4) NULL,
    [DiscTotal] DECIMAL(18,4) NULL,
    [TaxTotal] DECIMAL(18,4) NULL,
    [Discount] DECIMAL(18,4) NULL,
    [TaxRate] DECIMAL(18,4) NULL,
    [Tax] DECIMAL(18,4) NULL,
    [DeputyUnitQty] DECIMAL(18,4) NULL,
    [Gift] INT NULL,
    [Remark] NVARCHAR(MAX) NULL,
    [IsReconciled] BIT NOT NULL DEFAULT 0,
    [PriceID] INT NOT NULL DEFAULT 0,
    [InPutPrice] INT NOT NULL DEFAULT 0,
    [PchDID] BIGINT NULL,
    [BatchNumber] NVARCHAR(500) NULL,
    [ProductDate] NVARCHAR(500) NULL,
    [EndDate] NVARCHAR(500) NULL,
    [IsSelectBatch] BIT NOT NULL DEFAULT 0,
    [GoodsNO] NVARCHAR(500) NULL
)
GO
CREATE TABLE [PD_PchRetSerial] (
    [ID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Serial] NVARCHAR(500) NULL,
    [BillDID] BIGINT NOT NULL DEFAULT 0,
    [CostPrice] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Remark] NVARCHAR(MAX) NULL
)
GO
CREATE TABLE [PD_PchSerial] (
    [ID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Serial] NVARCHAR(500) NULL,
    [BillDID] BIGINT NOT NULL DEFAULT 0,
    [CostPrice] DECIMAL(18,4) NULL,
    [Remark] NVARCHAR(MAX) NULL
)
GO
CREATE TABLE [PD_SellBill] (
    [BillNo] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillCode] NVARCHAR(500) NULL,
    [BillDate] DATETIME NULL,
    [DlvDate] DATETIME NULL,
    [BTypeID] INT NULL,
    [DeptID] INT NULL,
    [ElyID] INT NULL,
    [WhsID] INT NULL,
    [LogistBTypeID] INT NULL,
    [LogistBillNo] NVARCHAR(500) NULL,
    [Freight] DECIMAL(18,4) NULL,
    [FreightTotal] DECIMAL(18,4) NULL,
    [FreightFinanceID] INT NULL,
    [FreightType] BIT NULL,
    [BillQty] DECIMAL(18,4) NULL,
    [BTDTotal] DECIMAL(18,4) NULL,
    [Total] DECIMAL(18,4) NULL,
    [Privilege] DECIMAL(18,4) NULL,
    [PayRecTotal] DECIMAL(18,4) NULL,
    [FinanceID] INT NULL,
    [IsAccounts] BIT NULL,
    [PaidTotal] DECIMAL(18,4) NULL,
    [FreightPaidTotal] DECIMAL(18,4) NULL,
    [Creator] INT NULL,
    [CreateTime] DATETIME NULL,
    [PosElyID] INT NULL,
    [PosTime] DATETIME NULL,
    [Summary] NVARCHAR(MAX) NULL,
    [Description] NVARCHAR(MAX) NULL,
    [Stt] INT NULL,
    [Red] INT NULL,
    [StlTag] INT NULL,
    [FreightStlTag] INT NULL,
    [IsDraft] BIT NULL,
    [IsOS] INT NULL,
    [InvoiceMode] INT NULL,
    [InvoiceTotal] DECIMAL(18,4) NULL,
    [AuditStatus] INT NULL,
    [VerifyElyID] INT NULL,
    [VerifyDate] NVARCHAR(500) NULL,
    [IsInvoice] BIT NULL,
    [VipCardID] INT NULL,
    [DeductionCent] DECIMAL(18,4) NULL,
    [IsDeduction] BIT NULL,
    [ExchangeCent] DECIMAL(18,4) NULL,
    [BeforeARTotal] DECIMAL(18,4) NULL
)
GO
CREATE TABLE [PD_SellDetail] (
    [DID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillNo] BIGINT NOT NULL DEFAULT 0,
    [BillDate] DATETIME NULL,
    [OrdDID] BIGINT NULL,
    [BarCode] NVARCHAR(500) NULL,
    [GoodsID] BIGINT NULL,
    [Ppt1ID] INT NULL,
    [Ppt2ID] INT NULL,
    [WhsID] INT NULL,
    [WhsPtID] INT NULL,
    [UnitID] INT NULL,
    [Convfactor] DECIMAL(18,4) NULL,
    [Price] DECIMAL(18,4) NULL,
    [CostPrice] DECIMAL(18,4) NULL,
    [GoodsCostTotal] DECIMAL(18,4) NULL,
    [DiscPrice] DECIMAL(18,4) NULL,
    [TaxPrice] DECIMAL(18,4) NULL,
    [Qty] DECIMAL(18,4) NULL,
    [BSQty] DECIMAL(18,4) NULL,
    [DeputyUnitQty] DECIMAL(18,4) NULL,
    [Total] DECIMAL(18,4) NULL,
    [DiscTotal] DECIMAL(18,4) NULL,
    [TaxTotal] DECIMAL(18,4) NULL,
    [Discount] DECIMAL(18,4) NULL,
    [TaxRate] DECIMAL(18,4) NULL,
    [Tax] DECIMAL(18,4) NULL,
    [Gift] INT NULL,
    [Remark] NVARCHAR(MAX) NULL,
    [IsReconciled] BIT NULL,
    [PriceID] INT NULL,
    [InPutPrice] INT NULL,
    [VerifyQty] DECIMAL(18,4) NULL,
    [ComQty] DECIMAL(18,4) NULL,
    [ComTotal] DECIMAL(18,4) NULL,
    [BatchNumber] NVARCHAR(500) NULL,
    [ProductDate] NVARCHAR(500) NULL,
    [EndDate] NVARCHAR(500) NULL,
    [IsSelectBatch] BIT NULL,
    [GoodsNO] NVARCHAR(500) NULL
)
GO
CREATE TABLE [PD_SellOrdBill] (
    [BillNo] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillCode] NVARCHAR(500) NULL,
    [BillDate] DATETIME NULL,
    [DlvDate] DATETIME NULL,
    [BTypeID] INT NULL,
    [DeptID] INT NOT NULL DEFAULT 0,
    [ElyID] INT NOT NULL DEFAULT 0,
    [WhsID] INT NOT NULL DEFAULT 0,
    [BillQty] DECIMAL(18,4) NULL,
    [BTDTotal] DECIMAL(18,4) NULL,
    [Total] DECIMAL(18,4) NULL,
    [Creator] INT NOT NULL DEFAULT 0,
    [CreateTime] DATETIME NULL,
    [Summary] NVARCHAR(MAX) NULL,
    [Description] NVARCHAR(MAX) NULL,
    [Stt] INT NOT NULL DEFAULT 0,
    [StopTag] INT NOT NULL DEFAULT 0,
    [IsDraft] BIT NULL,
    [AuditStatus] INT NULL
)
GO
CREATE TABLE [PD_SellOrdDetail] (
    [DID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillNo] BIGINT NOT NULL DEFAULT 0,
    [BillDate] DATETIME NULL,
    [BarCode] NVARCHAR(500) NULL,
    [GoodsID] BIGINT NULL,
    [Ppt1ID] INT NULL,
    [Ppt2ID] INT NULL,
    [WhsID] INT NOT NULL DEFAULT 0,
    [WhsPtID] INT NOT NULL DEFAULT 0,
    [UnitID] INT NULL,
    [Convfactor] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Price] DECIMAL(18,4) NULL,
    [DiscPrice] DECIMAL(18,4) NULL,
    [TaxPrice] DECIMAL(18,4) NULL,
    [Qty] DECIMAL(18,4) NULL,
    [BSQty] DECIMAL(18,4) NULL,
    [DeputyUnitQty] DECIMAL(18,4) NULL,
    [Total] DECIMAL(18,4) NULL,
    [DiscTotal] DECIMAL(18,4) NULL,
    [TaxTotal] DECIMAL(18,4) NULL,
    [Discount] DECIMAL(18,4) NULL,
    [TaxRate] DECIMAL(18,4) NULL,
    [Tax] DECIMAL(18,4) NULL,
    [ComQty] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [ComTotal] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Stt] INT NOT NULL DEFAULT 0,
    [Gift] INT NULL,
    [StopTag] INT NOT NULL DEFAULT 0,
    [Remark] NVARCHAR(MAX) NULL,
    [PriceID] INT NOT NULL DEFAULT 0,
    [GoodsNO] NVARCHAR(500) NULL
)
GO
CREATE TABLE [PD_SellRetBill] (
    [BillNo] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillCode] NVARCHAR(500) NULL,
    [BillDate] DATETIME NULL,
    [DlvDate] DATETIME NULL,
    [BTypeID] INT NULL,
    [DeptID] INT NOT NULL DEFAULT 0,
    [ElyID] INT NOT NULL DEFAULT 0,
    [WhsID] INT NOT NULL DEFAULT 0,
    [BillQty] DECIMAL(18,4) NULL,
    [BTDTotal] DECIMAL(18,4) NULL,
    [Total] DECIMAL(18,4) NULL,
    [Privilege] DECIMAL(18,4) NULL,
    [PayRecTotal] DECIMAL(18,4) NULL,
    [FinanceID] INT NULL,
    [IsAccounts] BIT NULL,
    [PaidTotal] DECIMAL(18,4) NULL,
    [Creator] INT NOT NULL DEFAULT 0,
    [CreateTime] DATETIME NULL,
    [PosElyID] INT NOT NULL DEFAULT 0,
    [PosTime] DATETIME NULL,
    [Summary] NVARCHAR(MAX) NULL,
    [Description] NVARCHAR(MAX) NULL,
    [Stt] INT NOT NULL DEFAULT 0,
    [Red] INT NOT NULL DEFAULT 0,
    [StlTag] INT NOT NULL DEFAULT 0,
    [IsDraft] BIT NOT NULL DEFAULT 0,
    [IsOS] INT NOT NULL DEFAULT 0,
    [InvoiceMode] INT NOT NULL DEFAULT 0,
    [InvoiceTotal] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [AuditStatus] INT NOT NULL DEFAULT 0,
    [IsInvoice] BIT NULL,
    [VipCardID] INT NULL,
    [IsDeduction] BIT NOT NULL DEFAULT 0,
    [DeductionCent] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [ExchangeCent] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [BeforeARTotal] DECIMAL(18,4) NOT NULL DEFAULT 0
)
GO
CREATE TABLE [PD_SellRetDetail] (
    [DID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillNo] BIGINT NOT NULL DEFAULT 0,
    [BillDate] DATETIME NULL,
    [BarCode] NVARCHAR(500) NULL,
    [GoodsID] BIGINT NULL,
    [Ppt1ID] INT NULL,
    [Ppt2ID] INT NULL,
    [WhsID] INT NOT NULL DEFAULT 0,
    [WhsPtID] INT NULL,
    [UnitID] INT NULL,
    [Convfactor] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Price] DECIMAL(18,4) NULL,
    [CostPrice] DECIMAL(18,4) NULL,
    [GoodsCostTotal] DECIMAL(18,4) NULL,
    [DiscPrice] DECIMAL(18,4) NULL,
    [TaxPrice] DECIMAL(18,4) NULL,
    [Qty] DECIMAL(18,4) NULL,
    [BSQty] DECIMAL(18,4) NULL,
    [DeputyUnitQty] DECIMAL(18,4) NULL,
    [Total] DECIMAL(18,4) NULL,
    [DiscTotal] DECIMAL(18,4) NULL,
    [TaxTotal] DECIMAL(18,4) NULL,
    [Discount] DECIMAL(18,4) NULL,
    [TaxRate] DECIMAL(18,4) NULL,
    [Tax] DECIMAL(18,4) NULL,
    [Gift] INT NULL,
    [Remark] NVARCHAR(MAX) NULL,
    [IsReconciled] BIT NOT NULL DEFAULT 0,
    [PriceID] INT NOT NULL DEFAULT 0,
    [InPutPrice] INT NOT NULL DEFAULT 0,
    [SellDID] BIGINT NULL,
    [BatchNumber] NVARCHAR(500) NULL,
    [ProductDate] NVARCHAR(500) NULL,
    [EndDate] NVARCHAR(500) NULL,
    [IsSelectBatch] BIT NOT NULL DEFAULT 0,
    [GoodsNO] NVARCHAR(500) NULL
)
GO
CREATE TABLE [PD_SellRetSerial] (
    [ID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Serial] NVARCHAR(500) NULL,
    [BillDID] BIGINT NOT NULL DEFAULT 0,
    [CostPrice] DECIMAL(18,4) NULL,
    [Remark] NVARCHAR(MAX) NULL
)
GO
CREATE TABLE [PD_SellSerial] (
    [ID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Serial] NVARCHAR(500) NULL,
    [BillDID] BIGINT NOT NULL DEFAULT 0,
    [CostPrice] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Remark] NVARCHAR(MAX) NULL
)
GO
CREATE TABLE [PD_StockBill] (
    [BillNo] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillCode] NVARCHAR(500) NULL,
    [BillDate] DATETIME NULL,
    [DeptID] INT NOT NULL DEFAULT 0,
    [ElyID] INT NOT NULL DEFAULT 0,
    [WhsID] INT NOT NULL DEFAULT 0,
    [BillQty] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Total] DECIMAL(18,4) NOT NULL DEFAULT 0,
    [Creator] INT NOT NULL DEFAULT 0,
    [CreateTime] DATETIME NULL,
    [Summary] NVARCHAR(MAX) NULL,
    [Description] NVARCHAR(MAX) NULL,
    [Stt] INT NOT NULL DEFAULT 0,
    [IsDraft] BIT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [PD_StockDetail] (
    [DID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillNo] BIGINT NOT NULL DEFAULT 0,
    [BarCode] NVARCHAR(500) NULL,
    [GoodsID] BIGINT NULL,
    [Ppt1ID] INT NULL,
    [Ppt2ID] INT NULL,
    [WhsID] INT NOT NULL DEFAULT 0,
    [WhsPtID] INT NOT NULL DEFAULT 0,
    [StockQty] DECIMAL(18,4) NULL,
    [CheckQty] DECIMAL(18,4) NULL,
    [PLQty] DECIMAL(18,4) NULL,
    [Remark] NVARCHAR(MAX) NULL,
    [BatchNumber] NVARCHAR(500) NULL,
    [ProductDate] NVARCHAR(500) NULL,
    [EndDate] NVARCHAR(500) NULL,
    [CostPrice] DECIMAL(18,4) NULL,
    [IsSelectBatch] BIT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [PD_StockSerial] (
    [Serial] NVARCHAR(500) NULL,
    [CostPrice] DECIMAL(18,4) NULL,
    [Remark] NVARCHAR(MAX) NULL,
    [ID] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillTypeID] INT NOT NULL DEFAULT 0,
    [BillDID] BIGINT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [SS_BillDetailDefined] (
    [ID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillType] INT NULL,
    [BillNo] INT NULL,
    [DetailType] INT NULL,
    [DetailID] INT NULL,
    [TaxtDefined1] NVARCHAR(500) NULL,
    [TaxtDefined2] NVARCHAR(500) NULL,
    [TaxtDefined3] NVARCHAR(500) NULL,
    [TaxtDefined4] NVARCHAR(500) NULL,
    [TaxtDefined5] NVARCHAR(500) NULL,
    [TaxtDefined6] NVARCHAR(500) NULL,
    [TaxtDefined7] NVARCHAR(500) NULL,
    [TaxtDefined8] NVARCHAR(500) NULL,
    [TaxtDefined9] NVARCHAR(500) NULL,
    [TaxtDefined10] NVARCHAR(500) NULL,
    [TaxtDefined11] NVARCHAR(500) NULL,
    [TaxtDefined12] NVARCHAR(500) NULL,
    [TaxtDefined13] NVARCHAR(500) NULL,
    [TaxtDefined14] NVARCHAR(500) NULL,
    [TaxtDefined15] NVARCHAR(500) NULL,
    [NumberDefined1] DECIMAL(18,4) NULL,
    [NumberDefined2] DECIMAL(18,4) NULL,
    [NumberDefined3] DECIMAL(18,4) NULL,
    [NumberDefined4] DECIMAL(18,4) NULL,
    [NumberDefined5] DECIMAL(18,4) NULL,
    [NumberDefined6] DECIMAL(18,4) NULL,
    [NumberDefined7] DECIMAL(18,4) NULL,
    [NumberDefined8] DECIMAL(18,4) NULL,
    [NumberDefined9] DECIMAL(18,4) NULL,
    [NumberDefined10] DECIMAL(18,4) NULL,
    [DateDefined1] DATETIME NULL,
    [DateDefined2] DATETIME NULL,
    [DateDefined3] DATETIME NULL
)
GO
CREATE TABLE [SS_BillIndexDefined] (
    [ID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillType] INT NULL,
    [BillNo] INT NULL,
    [TaxtDefined1] NVARCHAR(500) NULL,
    [TaxtDefined2] NVARCHAR(500) NULL,
    [TaxtDefined3] NVARCHAR(500) NULL,
    [TaxtDefined4] NVARCHAR(500) NULL,
    [TaxtDefined5] NVARCHAR(500) NULL,
    [TaxtDefined6] NVARCHAR(500) NULL,
    [TaxtDefined7] NVARCHAR(500) NULL,
    [TaxtDefined8] NVARCHAR(500) NULL,
    [TaxtDefined9] NVARCHAR(500) NULL,
    [TaxtDefined10] NVARCHAR(500) NULL,
    [TaxtDefined11] NVARCHAR(500) NULL,
    [TaxtDefined12] NVARCHAR(500) NULL,
    [TaxtDefined13] NVARCHAR(500) NULL,
    [TaxtDefined14] NVARCHAR(500) NULL,
    [TaxtDefined15] NVARCHAR(500) NULL,
    [NumberDefined1] DECIMAL(18,4) NULL,
    [NumberDefined2] DECIMAL(18,4) NULL,
    [NumberDefined3] DECIMAL(18,4) NULL,
    [NumberDefined4] DECIMAL(18,4) NULL,
    [NumberDefined5] DECIMAL(18,4) NULL,
    [NumberDefined6] DECIMAL(18,4) NULL,
    [NumberDefined7] DECIMAL(18,4) NULL,
    [NumberDefined8] DECIMAL(18,4) NULL,
    [NumberDefined9] DECIMAL(18,4) NULL,
    [NumberDefined10] DECIMAL(18,4) NULL,
    [DateDefined1] DATETIME NULL,
    [DateDefined2] DATETIME NULL,
    [DateDefined3] DATETIME NULL
)
GO
CREATE TABLE [SS_OtherCfg] (
    [ID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [CfgName] NVARCHAR(500) NULL,
    [CfgValue] INT NOT NULL DEFAULT 0,
    [Remark] NVARCHAR(MAX) NULL
)
GO
CREATE TABLE [SS_SysCfg] (
    [CfgName] NVARCHAR(500) NOT NULL PRIMARY KEY,
    [CfgValue] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [BD_Whs_Type] (
    [WhsTypeID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [TypeCode] NVARCHAR(500) NULL,
    [TypeName] NVARCHAR(500) NULL,
    [ParID] INT NULL,
    [Lvl] INT NOT NULL DEFAULT 0,
    [Path] NVARCHAR(500) NULL,
    [SonNum] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [BD_Goods_NO] (
    [ID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [GoodsID] BIGINT NULL,
    [BTypeID] INT NULL,
    [GoodsNO] NVARCHAR(500) NULL
)
GO
CREATE TABLE [BD_Goods_DftWhs] (
    [ID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [GoodsID] BIGINT NULL,
    [WhsID] INT NULL
)
GO
CREATE TABLE [BD_Goods_BType] (
    [ID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [GoodsID] BIGINT NULL,
    [BTypeID] INT NULL
)
GO
CREATE TABLE [SS_BillMultiWhsSet] (
    [ID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillTypeID] INT NOT NULL DEFAULT 0,
    [IsUseMultiWhs] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [SS_AuditSet] (
    [ID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [BillTypeID] INT NOT NULL DEFAULT 0,
    [DeptID] NVARCHAR(500) NOT NULL DEFAULT '',
    [SignElyID] INT NOT NULL DEFAULT 0,
    [SpecElyID] INT NOT NULL DEFAULT 0,
    [Range] INT NOT NULL DEFAULT 0,
    [IfUse] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [SS_AuditSetDetail] (
    [ID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SetID] INT NOT NULL DEFAULT 0,
    [StepID] INT NOT NULL DEFAULT 0,
    [StepName] NVARCHAR(500) NULL,
    [Type] INT NOT NULL DEFAULT 0,
    [Level] INT NOT NULL DEFAULT 0,
    [ElyID] NVARCHAR(500) NULL,
    [AuditType] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [SS_AuditStepReason] (
    [ID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SetDID] INT NOT NULL DEFAULT 0,
    [ItemsID] INT NOT NULL DEFAULT 0,
    [Value] NVARCHAR(500) NULL
)
GO
-- ==== end of JalleDex Web API tables ====
-- ==== D9App tables ====
-- D9App's own tables in the account set (MdD9_*: its users and settings), the account set's version
-- (D9ZTInfo), and the host's role tables that the phone reports' user limits read (SS_Oper_Role, SS_Role
-- and the rights of a role: SS_Whs_Jur, SS_WhsType_Jur, SS_Btype_Jur, SS_BtypeType_Jur, SS_Finance_Jur).
CREATE TABLE [MdD9_User] (
    [NUM] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [STypeID_] NVARCHAR(50) NULL,
    [LoginID] NVARCHAR(50) NULL,
    [LoginName] NVARCHAR(50) NULL,
    [PassWord] NVARCHAR(100) NULL,
    [TypeID_] NVARCHAR(50) NULL,
    [SysType] INT NOT NULL DEFAULT 0,
    [IsStop] INT NOT NULL DEFAULT 0,
    [Deleted] INT NOT NULL DEFAULT 0,
    [LoginSet] NVARCHAR(50) NULL,
    [LoginCode] NVARCHAR(50) NULL,
    [BindingPnoneMode] NVARCHAR(50) NULL,
    [LoginTimeControl] NVARCHAR(200) NULL,
    [ETypeID_] NVARCHAR(50) NULL,
    [EFullName] NVARCHAR(100) NULL,
    [DefKTypeID] NVARCHAR(50) NULL,
    [DefKTypeName] NVARCHAR(100) NULL,
    [DefKTypeIDIn] NVARCHAR(50) NULL,
    [DefKTypeNameIn] NVARCHAR(100) NULL,
    [DefETypeID] NVARCHAR(50) NULL,
    [DefETypeName] NVARCHAR(100) NULL,
    [MoveBillOutKTypeID] NVARCHAR(50) NULL,
    [MoveBillOutKTypeName] NVARCHAR(100) NULL,
    [DistributionLoginID] NVARCHAR(50) NULL,
    [XiwaMaxTime] NVARCHAR(30) NULL,
    [IxverixMaxTime] NVARCHAR(30) NULL
)
GO
CREATE TABLE [MdD9_Sysdata] (
    [SysID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SysValues] INT NOT NULL DEFAULT 0,
    [TypeClass] NVARCHAR(100) NULL,
    [SortNum] NVARCHAR(20) NULL,
    [ValueType] NVARCHAR(20) NULL,
    [TypeName] NVARCHAR(100) NULL,
    [FullName] NVARCHAR(100) NULL,
    [ReadOnly] INT NOT NULL DEFAULT 0,
    [TypeValues] NVARCHAR(MAX) NULL,
    [Comment] NVARCHAR(500) NULL,
    [Say] NVARCHAR(500) NULL,
    [EnumValue] NVARCHAR(500) NULL,
    [MinValue] NVARCHAR(50) NULL,
    [MaxValue] NVARCHAR(50) NULL,
    [Deleted] INT NOT NULL DEFAULT 0,
    [XiwaMaxTime] NVARCHAR(30) NULL,
    [TypeImage] VARBINARY(MAX) NULL
)
GO
CREATE TABLE [D9ZTInfo] (
    [Version] NVARCHAR(50) NULL,
    [VersionCategory] NVARCHAR(50) NULL
)
GO
CREATE TABLE [SS_Role] (
    [RoleID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [RoleName] NVARCHAR(100) NULL,
    [WhsLimitTag] INT NOT NULL DEFAULT 2,
    [BtypeLimitTag] INT NOT NULL DEFAULT 2,
    [FinanceLimitTag] INT NOT NULL DEFAULT 2
)
GO
CREATE TABLE [SS_Oper_Role] (
    [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [OperID] INT NOT NULL DEFAULT 0,
    [RoleID] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [SS_Whs_Jur] (
    [RoleID] INT NOT NULL DEFAULT 0,
    [WhsID] INT NOT NULL DEFAULT 0,
    [Flag] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [SS_WhsType_Jur] (
    [RoleID] INT NOT NULL DEFAULT 0,
    [WhsTypeID] INT NOT NULL DEFAULT 0,
    [LimitTag] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [SS_Btype_Jur] (
    [RoleID] INT NOT NULL DEFAULT 0,
    [BtypeID] INT NOT NULL DEFAULT 0,
    [Flag] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [SS_BtypeType_Jur] (
    [RoleID] INT NOT NULL DEFAULT 0,
    [BtypeTypeID] INT NOT NULL DEFAULT 0,
    [LimitTag] INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE [SS_Finance_Jur] (
    [RoleID] INT NOT NULL DEFAULT 0,
    [FinanceID] INT NOT NULL DEFAULT 0,
    [Flag] INT NOT NULL DEFAULT 0
)
GO
