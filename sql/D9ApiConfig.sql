-- API configuration database (connection string D9ApiDbConn in the JalleDex Web.config): the companies
-- that may take a token (MasterApiConfig, with their validity window, entered by the operator), the
-- account-set servers named in their tokens (ServerConfig, password stored DES-encrypted), the callable
-- APIs and which company may call which. Ships empty.
CREATE TABLE [MasterApiConfig] (
    [MasterID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [CompanyId] NVARCHAR(500) NOT NULL,
    [CompanyName] NVARCHAR(500) NULL,
    [StartDate] DATETIME NOT NULL,
    [EndDate] DATETIME NOT NULL
)
GO
CREATE TABLE [ServerConfig] (
    [Sid] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [MasterID] INT NOT NULL DEFAULT 0,
    [ServerName] NVARCHAR(500) NULL,
    [DatabaseName] NVARCHAR(500) NULL,
    [Account] NVARCHAR(500) NULL,
    [PassWord] NVARCHAR(500) NULL,
    [AccountSetName] NVARCHAR(500) NULL
)
GO
CREATE TABLE [ApiConfig] (
    [ApiId] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ApiName] NVARCHAR(500) NULL,
    [ApiUrl] NVARCHAR(500) NULL,
    [ApiRemark] NVARCHAR(MAX) NULL,
    [ApiCreateTime] DATETIME NULL
)
GO
CREATE TABLE [AuthorizeConfig] (
    [AuthorizeID] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [MasterID] INT NOT NULL DEFAULT 0,
    [ApiId] INT NOT NULL DEFAULT 0,
    [IsAllows] INT NOT NULL DEFAULT 0
)
GO
