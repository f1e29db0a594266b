-- Schema of the logs database (LogsConnectionString), in T-SQL.
create table TrsfExec_Logs (
    id int identity(1,1) primary key,
    srv_Name nvarchar(50) null,
    eventName nvarchar(100) null,
    eventType nvarchar(255) null,
    description nvarchar(max) null,
    date nvarchar(17) null
)
GO
create table ExPay_API_Requests (
    id int identity(1,1) primary key,
    methodType nvarchar(10) null,
    URL nvarchar(500) null,
    contentType nvarchar(100) null,
    body nvarchar(max) null,
    headers nvarchar(max) null,
    response nvarchar(max) null,
    requireAuthorization bit null,
    DateCreated nvarchar(17) null,
    httpStatus nvarchar(50) null
)
GO
create table Modules_Notifications (
    id int identity(1,1) primary key,
    module_name nvarchar(100) null,
    subject nvarchar(255) null,
    body nvarchar(max) null,
    priority int null,
    date datetime null,
    isNotificationPopUp bit null,
    isRead bit null,
    dateGenerated nvarchar(17) null
)
GO
