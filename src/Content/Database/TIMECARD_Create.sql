CREATE DATABASE [TIMECARD];
GO
USE [TIMECARD];
GO
CREATE TABLE [dbo].[tblSETTINGS] ([Key] NVARCHAR(255) NOT NULL PRIMARY KEY, [StringValue] NVARCHAR(MAX) NULL, [DateValue] DATETIME NULL);
CREATE TABLE [dbo].[tblPERSON] ([Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY, [Username] NVARCHAR(255) NOT NULL);
CREATE TABLE [dbo].[tblREGISTRATIONDATA] ([Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY, [CompanyName] NVARCHAR(255) NULL, [Firstname] NVARCHAR(255) NULL, [Surname] NVARCHAR(255) NULL, [Street] NVARCHAR(255) NULL, [PostCode] NVARCHAR(20) NULL, [City] NVARCHAR(255) NULL, [Country] NVARCHAR(255) NULL, [Email] NVARCHAR(255) NULL, [eRegistrationDataType] INT NOT NULL);
CREATE TABLE [dbo].[tblPARTNER] ([Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY, [PartnerToken] NVARCHAR(50) NULL, [RegistrationDataId] INT NULL REFERENCES [dbo].[tblREGISTRATIONDATA] ([Id]));
CREATE TABLE [dbo].[tblREPORTTEMPLATE] ([Name] NVARCHAR(255) NOT NULL PRIMARY KEY, [Data] VARBINARY(MAX) NOT NULL);
INSERT INTO [dbo].[tblSETTINGS] ([Key], [StringValue]) VALUES (N'timecard.database.version', N'10.00.00.00');
INSERT INTO [dbo].[tblSETTINGS] ([Key], [StringValue]) VALUES (N'timecard.database.save', N'<ProgramData>\ExampleVendor\timeCard 10\Backup');
GO
CREATE VIEW [dbo].[viewSettingsKeyname] AS SELECT N'timecard.trec.close.date' AS [KeyCloseDate], N'timecard.ldap.path' AS [KeyLDAPPath], N'timecard.domain.name' AS [KeyDomainName];
GO
CREATE PROCEDURE [dbo].[uspAddRmmUser] AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM [dbo].[tblPERSON] WHERE [Username] = N'rmm-agent')
        INSERT INTO [dbo].[tblPERSON] ([Username]) VALUES (N'rmm-agent');
    SELECT [Username] FROM [dbo].[tblPERSON] WHERE [Username] = N'rmm-agent';
END
GO
