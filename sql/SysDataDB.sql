-- System database (SysDataDB) that the GarveVio licence library validates against: the licence
-- ("dog") record of each account set, keyed by the account set's database name (DbName).
-- Plain columns and their encrypted twins (En...) are kept side by side; the library checks one
-- against the other. Ships empty: no licence row.
CREATE TABLE D9AccountList (
    AId INT IDENTITY(1,1) PRIMARY KEY,
    UserCode NVARCHAR(50) NULL,
    FullName NVARCHAR(100) NULL,
    DbName NVARCHAR(100) NULL,
    DogNumber NVARCHAR(50) NULL,
    RegistionCode NVARCHAR(200) NULL,
    RegDate DATETIME NULL,
    ExpiringDate DATETIME NULL,
    EnExpiringDate NVARCHAR(200) NULL,
    RyDays INT NULL,
    EnRyDays NVARCHAR(200) NULL,
    RyDate DATETIME NULL,
    EnRyDate NVARCHAR(200) NULL,
    OffLineFlag INT NULL,
    EnOffLineFlag NVARCHAR(200) NULL,
    Deleted INT NULL DEFAULT 0,
    UserNumber INT NULL,
    EnUserNumber NVARCHAR(200) NULL,
    VersionNo NVARCHAR(50) NULL,
    IsSysEdit BIT NULL DEFAULT 0,
    RegisterName NVARCHAR(200) NULL,
    LimitDays INT NULL,
    limitday INT NULL,
    regFlag INT NULL DEFAULT 0,
    ztVersion INT NULL,
    DogServerDate DATETIME NULL,
    AccountNumber INT NULL,
    EnFinDate NVARCHAR(200) NULL,
    islimitlogin INT NULL DEFAULT 0,
    lastLoginTime DATETIME NULL,
    lastLoginUser NVARCHAR(50) NULL,
    dogLog NVARCHAR(MAX) NULL,
    showVerificationCode INT NULL,
    d9phonecode NVARCHAR(50) NULL,
    remark NVARCHAR(500) NULL,
    DealerID INT NULL,
    PhoneNum NVARCHAR(50) NULL,
    CloudExpiringDate DATETIME NULL,
    CloudFeeDate NVARCHAR(30) NULL,
    CreateDate DATETIME NULL,
    DealerPhoneNum NVARCHAR(50) NULL,
    DealerQQ NVARCHAR(50) NULL,
    DealerName NVARCHAR(100) NULL,
    DealerServiceTime NVARCHAR(100) NULL,
    DealerWebsite NVARCHAR(200) NULL
);

CREATE TABLE DealerInfo (
    DealerID INT PRIMARY KEY,
    YearsLimit INT NULL
);
