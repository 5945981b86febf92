-- The web order database: the tables, the view and the stored procedures that the site reads and writes.
CREATE TABLE configuration (
    conf_id int IDENTITY(1,1) PRIMARY KEY,
    conf_name nvarchar(100) NOT NULL,
    conf_value nvarchar(200) NULL,
    conf_role_id int NULL,
    conf_company_id nvarchar(200) NULL
)
GO
CREATE TABLE FinancialYear_details (
    fyd_id int IDENTITY(1,1) PRIMARY KEY,
    fyd_tranyear nvarchar(20) NOT NULL,
    fyd_isdefault bit NOT NULL
)
GO
CREATE TABLE rep_master (
    rep_code int PRIMARY KEY,
    rep_name nvarchar(100) NOT NULL,
    rep_password nvarchar(50) NULL,
    rep_birthday nvarchar(20) NULL,
    rep_mapcustonly bit NOT NULL
)
GO
CREATE TABLE Customer_Master (
    Cus_Code int PRIMARY KEY,
    Cus_Name nvarchar(100) NOT NULL,
    Cus_Street nvarchar(100) NULL,
    Cus_Address nvarchar(100) NULL,
    Cus_Place nvarchar(50) NULL,
    Cus_Pin nvarchar(10) NULL,
    Cus_Mobile nvarchar(20) NULL,
    Cus_OfficePhone1 nvarchar(20) NULL,
    Cus_CrLimit decimal(18,2) NOT NULL,
    Cus_CrDays int NOT NULL,
    Cus_DueDays int NOT NULL,
    Cus_outstand_amount decimal(18,2) NOT NULL,
    Cus_outstand_bill_count int NOT NULL,
    Cus_repcode int NOT NULL,
    Cus_activemode int NOT NULL,
    Cus_CompanyID int NOT NULL,
    Custimestamp int NOT NULL
)
GO
CREATE TABLE Tax_Master (
    Tax_Code int PRIMARY KEY,
    Tax_Percent decimal(18,2) NOT NULL
)
GO
CREATE TABLE Product_Master (
    Prod_Code int PRIMARY KEY,
    Prod_Name nvarchar(200) NOT NULL,
    Prod_Recent_SalRate decimal(18,2) NOT NULL,
    Prod_Recent_MRP decimal(18,2) NOT NULL,
    Prod_MfrShortName nvarchar(50) NULL,
    Prod_BaseUnit int NOT NULL,
    Prod_Recent_SalTax int NOT NULL,
    Prod_CompanyID int NOT NULL,
    Prod_activemode int NOT NULL,
    Prodtimestamp int NOT NULL
)
GO
-- Stock on hand, and the days left before the nearest expiry of that stock.
CREATE TABLE Stock (
    Stk_ProdCode int PRIMARY KEY,
    Stk_Qty decimal(18,2) NOT NULL,
    Stk_ExpiryAge int NOT NULL
)
GO
CREATE TABLE Offer_Master (
    Off_ProdCode int PRIMARY KEY,
    Off_Text nvarchar(100) NOT NULL
)
GO
CREATE TABLE MobReceipt (
    MR_Id int IDENTITY(1,1) PRIMARY KEY,
    MR_Date nvarchar(20) NULL,
    MR_Custcode int NULL,
    MR_amount decimal(18,2) NULL,
    MR_chequeno nvarchar(50) NULL,
    MR_chequedate nvarchar(20) NULL,
    MR_RNo int NULL,
    MR_remark nvarchar(200) NULL,
    MR_Userid int NULL,
    MR_companyid int NULL
)
GO
-- Orders of every transaction type (13 = web order); Billno 0 is a temporary order.
CREATE TABLE TransactionHeader (
    Seqno int IDENTITY(1,1) PRIMARY KEY,
    TranType int NOT NULL,
    CompanyCode int NOT NULL,
    TranYear nvarchar(20) NOT NULL,
    Billno int NOT NULL,
    BillDate nvarchar(20) NULL,
    Code int NULL,
    Name nvarchar(100) NULL,
    DrName nvarchar(50) NULL,
    Remarks nvarchar(200) NULL,
    UserCode int NULL,
    GeneratedBy nvarchar(5) NULL,
    GrossAmount decimal(18,2) NULL,
    TaxAmount decimal(18,2) NULL,
    NetAmount decimal(18,2) NULL
)
GO
CREATE TABLE TransactionDetail (
    Seqno int NOT NULL,
    Sno int NOT NULL,
    RowSerial int NOT NULL,
    ProductCode int NOT NULL,
    Qty decimal(18,2) NOT NULL,
    Free decimal(18,2) NULL,
    PRate decimal(18,2) NULL,
    Rate decimal(18,2) NOT NULL,
    SRate decimal(18,2) NULL,
    MRPRate decimal(18,2) NULL,
    BaseUnit int NULL,
    TaxCode int NULL,
    TaxAmount decimal(18,2) NULL,
    Amount decimal(18,2) NULL
)
GO
CREATE VIEW QryGetWebProduct AS
SELECT P.Prod_Code, P.Prod_Name, P.Prod_Recent_SalRate, P.Prod_Recent_MRP, P.Prod_MfrShortName,
       isnull(S.Stk_Qty, 0) AS Qty, P.Prodtimestamp, P.Prod_activemode AS PStatus, P.Prod_CompanyID,
       isnull(O.Off_Text, '') AS Offer, isnull(T.Tax_Percent, 0) AS tax, isnull(S.Stk_ExpiryAge, 9999) AS prod_expiry_age
FROM Product_Master P
LEFT JOIN Stock S ON S.Stk_ProdCode = P.Prod_Code
LEFT JOIN Offer_Master O ON O.Off_ProdCode = P.Prod_Code
LEFT JOIN Tax_Master T ON T.Tax_Code = P.Prod_Recent_SalTax
GO
-- The mobile app's users are the reps.
CREATE PROCEDURE GetUserDetails @userid int, @Companyid nvarchar(200) = NULL
AS
SELECT rep_code AS Uid, rep_name AS Name, rep_password AS Password, rep_birthday AS birthday
FROM rep_master WHERE rep_code = @userid
GO
-- @CustId 0 = every customer; @RepCode 0 = the customers of every rep.
CREATE PROCEDURE getCustomerMasterData_WO @CustId int, @custtimestamp bigint, @Companyid nvarchar(200) = NULL, @RepCode int = 0
AS
SELECT Cus_Code, Cus_Name, Cus_Street, Cus_Address, Cus_Place, Cus_Pin, Cus_Mobile, Cus_OfficePhone1, Cus_CrLimit,
       Custimestamp, Cus_CompanyID, Cus_outstand_amount, Cus_activemode AS CStatus
FROM Customer_Master
WHERE (@CustId = 0 OR Cus_Code = @CustId) AND Custimestamp > @custtimestamp
  AND (@Companyid IS NULL OR ',' + @Companyid + ',' LIKE '%,' + cast(Cus_CompanyID AS varchar) + ',%')
  AND (cast(@RepCode AS int) = 0 OR Cus_repcode = @RepCode)
GO
