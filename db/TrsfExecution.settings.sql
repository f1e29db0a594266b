-- The rows a local run needs; the stand-in runs this after TrsfExecution.sql when it makes the file.
-- The bank stand-in listens on localhost:8085, the mail stand-in on localhost:8025.
insert into TrsfExec_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, srv_TreatedBy, priority, isProduction)
values ('torreRio_1', 'ON', '20260801000000000', null, 0, 1, 0);

insert into TrsfExec_Config (srv_MsTimeDelay, dateCreated, dateTreated, srv_minutesToNotifyMaintenance, srv_autoSwitch, scheduledTime, ContactPhoneNumber)
values (10000, '20260801000000', null, 5, 1, '14', '+35722000000');

insert into SysConfig (mobileNbrsToAlert) values ('+35799000001');

insert into SMS_Config (SMSSender, SMSSenderID, SMSUsername, SMSPassword)
values ('http://localhost:8087/SmsService.asmx', 'IXRIRIO', 'torreRio', 'torreRio');

-- The account the payments are debited from; AccountNo is AES-encrypted under the empty key text.
insert into SysAccounts (Description, AccountNo, Balance, Status, DateChanged)
values ('IXRIRIO settlement account', 'U2FsdGVkX18sCgeec9rWw9xeG1K3qRg3JGc+RWdMJ4bLNwb+rlblTcw8cYS5Tn4S', 0, 'active', '260801000000000');

insert into Utilities (utilityKey, utilityValue, isProduction) values
('astroBankApiURL', 'http://localhost:8085', 0), ('astroBankApiURL', 'http://localhost:8085', 1),
('client_id', 'torrerio-client', 0), ('client_id', 'torrerio-client', 1),
('client_secret', 'torrerio-secret', 0), ('client_secret', 'torrerio-secret', 1),
('grant_type', 'password', 0), ('grant_type', 'password', 1),
('scope', 'payments', 0), ('scope', 'payments', 1),
('username', 'torrerio', 0), ('username', 'torrerio', 1),
('password', 'torrerio-password', 0), ('password', 'torrerio-password', 1),
('POSTToken', '/oauth2/token', 0), ('POSTToken', '/oauth2/token', 1),
('POSTInitiatePayment', '/payments/initiate', 0), ('POSTInitiatePayment', '/payments/initiate', 1),
('POSTSubmitPayment', '/payments/PaymentID/submit', 0), ('POSTSubmitPayment', '/payments/PaymentID/submit', 1);

insert into MAIL_Parameters (SMTP_IP, SMTP_Port, MAIL_FROM) values ('localhost', 8025, 'torrerio@company.example');
