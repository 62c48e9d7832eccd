-- Housing database: the assembly rows that the station saves and the operator login check.
-- Run it once in the database named in Database.ini, for example:
--   sqlcmd -S localhost -Q "CREATE DATABASE Housing"
--   sqlcmd -S localhost -d Housing -i Schema.sql

CREATE TABLE dbo.Housing_Assembly
(
    IC_SN nvarchar(50) NOT NULL CONSTRAINT PK_Housing_Assembly PRIMARY KEY,
    PCB_Barcode nvarchar(50) NOT NULL,
    Maker nvarchar(10) NOT NULL,
    Model nvarchar(10) NOT NULL,
    Variant_1 nvarchar(10) NOT NULL,
    Variant_2 nvarchar(10) NOT NULL,
    Operator nvarchar(10) NOT NULL,
    Production_Date datetime2 NOT NULL,
    Line nvarchar(5) NOT NULL,
    Lot_No nvarchar(8) NOT NULL,
    Jig_No nvarchar(10) NOT NULL,
    PT_Vol_1 decimal(3, 2) NULL,
    PT_Current_1 decimal(3, 2) NULL,
    Result nvarchar(5) NULL,
    Spare_1 nvarchar(30) NULL,
    Spare_2 nvarchar(30) NULL,
    Spare_3 nvarchar(30) NULL,
    Spare_4 nvarchar(30) NULL
);
GO

CREATE TABLE dbo.Housing_Operator
(
    Operator nvarchar(10) NOT NULL,
    Password nvarchar(50) COLLATE Latin1_General_CS_AS NOT NULL,
    ProcessName nvarchar(30) NOT NULL,
    CONSTRAINT PK_Housing_Operator PRIMARY KEY (Operator, ProcessName)
);
GO

-- Returns 1 when the operator, password and process exist, else 0.
CREATE PROCEDURE dbo.CheckOperator
    @Operator nvarchar(10),
    @Password nvarchar(50),
    @ProcessName nvarchar(30)
AS
BEGIN
    SET NOCOUNT ON;

    SELECT CASE WHEN EXISTS
    (
        SELECT 1
        FROM dbo.Housing_Operator
        WHERE Operator = @Operator
            AND Password = @Password
            AND ProcessName = @ProcessName
    ) THEN 1 ELSE 0 END;
END;
GO
