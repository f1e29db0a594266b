-- Schema of the main database (TrsfExecutionConnectionString), in T-SQL.
create table TrsfExec_Config (
    id int identity(1,1) primary key,
    srv_MsTimeDelay int not null,
    dateCreated nvarchar(14) null,
    dateTreated nvarchar(14) null,
    srv_minutesToNotifyMaintenance int not null,
    srv_autoSwitch bit not null default 0,
    scheduledTime nvarchar(2) not null,
    ContactPhoneNumber nvarchar(20) null
)
GO
create table SysConfig (
    ID int identity(1,1) primary key,
    mobileNbrsToAlert nvarchar(500) null
)
GO
create table SMS_Config (
    ID int identity(1,1) primary key,
    SMSSender nvarchar(255) null,
    SMSSenderID nvarchar(50) null,
    SMSUsername nvarchar(50) null,
    SMSPassword nvarchar(255) null
)
GO
create table SysAccounts (
    ID int identity(1,1) primary key,
    Description nvarchar(255) not null,
    AccountNo nvarchar(255) not null,
    Balance decimal(18,2) null,
    Status nvarchar(20) not null,
    DateChanged nvarchar(15) null
)
GO
create table TrsfExec_SrvDetails (
    id int identity(1,1) primary key,
    srv_name nvarchar(50) not null,
    srv_status nvarchar(3) not null,
    srv_dateCreated nvarchar(17) null,
    srv_dateProcessed nvarchar(17) null,
    srv_TreatedBy int null,
    priority int not null,
    isProduction bit not null default 0
)
GO
create table Utilities (
    id int identity(1,1) primary key,
    utilityKey nvarchar(100) not null,
    utilityValue nvarchar(max) null,
    isProduction bit not null default 0
)
GO
create table ExPay_API_Tokens (
    id int identity(1,1) primary key,
    token_type nvarchar(50) null,
    access_token nvarchar(max) null,
    expires_in nvarchar(17) null,
    scope nvarchar(255) null,
    refresh_Token nvarchar(max) null,
    DateCreated nvarchar(17) null,
    refresh_token_expires_in nvarchar(50) null,
    consented_on nvarchar(50) null
)
GO
create table transactions (
    ID int identity(1,1) primary key,
    TranID int null,
    TranSimID bigint not null,
    Type nvarchar(20) null,
    Status nvarchar(20) null,
    SenderID int null,
    ReceiverID bigint not null default 0,
    MerchantUserID bigint not null default 0,
    SenderName nvarchar(255) null,
    ReceiverName nvarchar(255) null,
    SenderAccount nvarchar(255) null,
    ReceiverAccount nvarchar(255) null,
    SenderPhone nvarchar(255) null,
    ReceiverPhone nvarchar(255) null,
    SenderLocation nvarchar(255) null,
    ReceiverLocation nvarchar(255) null,
    SenderBankID nvarchar(50) null,
    ReceiverBankID nvarchar(50) null,
    Amount decimal(18,2) not null default 0,
    Tips decimal(18,2) not null default 0,
    Currency nvarchar(3) null,
    DrCurrency nvarchar(3) null,
    CrCurrency nvarchar(3) null,
    DrAmount decimal(18,2) not null default 0,
    CrAmount decimal(18,2) not null default 0,
    Rate decimal(18,6) not null default 1,
    CrossRate decimal(18,6) not null default 1,
    DrCharge decimal(18,2) not null default 0,
    CrCharge decimal(18,2) not null default 0,
    AuthenticationCode nvarchar(50) null,
    ChannelID int null,
    TimeStampCreated nvarchar(15) null,
    TimeStampTreated nvarchar(15) null,
    ReferenceNo nvarchar(50) null,
    ErrCode int null,
    ErrDesc nvarchar(255) null,
    Comments nvarchar(255) null,
    isReconciled int not null default 0
)
GO
-- An external transfer of a transaction (TUN = transactions.TranSimID), to the bank named here.
create table External_Transfer (
    id int identity(1,1) primary key,
    TUN nvarchar(50) not null,
    BankName nvarchar(255) not null,
    BIC nvarchar(11) null,
    ReasonForTransfer nvarchar(255) null,
    isSent bit not null default 0
)
GO
create table External_Payments (
    id int identity(1,1) primary key,
    PaymentType nvarchar(50) null,
    MapToTrans nvarchar(50) null,
    PaymentId nvarchar(100) null,
    PaymentStatus nvarchar(100) null,
    PaymentIBAN nvarchar(50) null,
    ContactPhoneNumber nvarchar(50) null,
    TotalAmount decimal(18,2) null,
    TotalAmountCCY nvarchar(3) null,
    ExchangeRate nvarchar(50) null,
    ExpiryDate nvarchar(50) null,
    ResponseMessage nvarchar(max) null,
    BeneficiaryDetails nvarchar(max) null,
    TransactionDetails nvarchar(max) null,
    Charges nvarchar(max) null,
    Auth nvarchar(max) null,
    TransactionHistoryList nvarchar(max) null,
    DateCreated nvarchar(17) null,
    DateModified nvarchar(17) null
)
GO
create table MAIL_Parameters (
    id int identity(1,1) primary key,
    SMTP_IP nvarchar(255) not null,
    SMTP_Port int not null,
    MAIL_FROM nvarchar(255) not null
)
GO
-- The transfers whose External_Transfer row is not yet sent.
create procedure GetTransfersHistory as
select t.ID, t.TranID, t.TranSimID, t.Type, t.Status, t.SenderID, t.ReceiverID, t.MerchantUserID,
       t.SenderName, t.ReceiverName, t.SenderAccount, t.ReceiverAccount, t.SenderPhone, t.ReceiverPhone,
       t.SenderLocation, t.ReceiverLocation, t.SenderBankID, t.ReceiverBankID, t.Amount, t.Tips,
       t.Currency, t.DrCurrency, t.CrCurrency, t.DrAmount, t.CrAmount, t.Rate, t.CrossRate,
       t.DrCharge, t.CrCharge, t.AuthenticationCode, t.ChannelID, t.TimeStampCreated, t.TimeStampTreated,
       t.ReferenceNo, t.ErrCode, t.ErrDesc, t.Comments, t.isReconciled,
       e.BankName, e.BIC, e.ReasonForTransfer
from transactions t
join External_Transfer e on e.TUN = t.TranSimID
where e.isSent = 0
GO
