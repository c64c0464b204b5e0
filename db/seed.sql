-- Configuration rows for running the service here: every address points at a stand-in on this
-- machine (SQL Server 14330, bank API 18081, SMS 18082, SMTP 2525, Azurite blob 10000).
-- Merchants, standing orders, transactions and wallets are the user's data (README).

INSERT INTO SOExec_Config (srv_EOBDMsTimeDelay, srv_RTMsTimeDelay, srv_ScheduledMsTimeDelay, srv_RecMsTimeDelay, srv_EOWMsTimeDelay, srv_EOMMsTimeDelay, srv_EODMsTimeDelay, srv_minutesToNotifyMaintenance, srv_autoSwitch, EOBDTime, EOWTime, ScheduledTime, EODTime, ExtTrsfTime, EOMTime, EOWDay, EOMDay, ContactPhoneNumber, dateCreated, dateTreated)
VALUES (60000, 60000, 60000, 60000, 60000, 60000, 60000, 30, 0, '18', '17', '10', '06', '14', '0800', 'FRIDAY', 1, '96170000000', '20261201000000', NULL);

INSERT INTO SOExec_SrvDetails (srv_name, isProduction, status) VALUES ('elriDor', 0, 'ON');

INSERT INTO SysConfig (mobileNbrsToAlert, emailsToAlert, ixriRioOpEmail, ixriRioITEmail)
VALUES ('96170000001', 'alerts@elridor.local', 'operations@elridor.local', 'it@elridor.local');

-- SMSPassword is the AES text (key "") of the SMS service password, smspass.
INSERT INTO SMS_Config (SMSSender, SMSPassword, SMSUsername, SMSSenderID)
VALUES ('http://localhost:18082/ElbaridService.asmx', 'QHNKnoltE5JTnhZxzXrO2Q==', 'elridor', 'ELRIDOR');

INSERT INTO MAIL_Parameters (SMTP_IP, SMTP_Port, MAIL_FROM) VALUES ('localhost', 2525, 'elridor@elridor.local');

-- The platform's own account (AES text, key ""): GB38ASTR00000099887766.
INSERT INTO SysAccounts (Description, AccountNo) VALUES ('IXRIRIO settlement account', 'p7zmkbsS9/rVYAbGdPzh0HsX8PM+CeNBtj9ZIkQEsGs=');

INSERT INTO BANKS (CountryCode, BankCode, IBAN_BIC, Institution_name, ChargingOption, LimitAmount) VALUES ('GB', 'ASTR', 'ASTRGB2L', 'ASTRO BANK', 'OUR', NULL);
INSERT INTO BANKS (CountryCode, BankCode, IBAN_BIC, Institution_name, ChargingOption, LimitAmount) VALUES ('GB', 'EXTB', 'EXTBGB2L', 'EXTERNAL BANK', 'OUR', 1000);

-- Bank API: base URL + path, joined as they are; the submit and get paths hold PaymentID.
INSERT INTO Utilities (utilityKey, utilityValue, isProduction) VALUES
('astroBankApiURL', 'http://localhost:18081', 0), ('astroBankApiURL', 'http://localhost:18081', 1),
('client_id', 'elridor-client', 0), ('client_id', 'elridor-client', 1),
('client_secret', 'elridor-secret', 0), ('client_secret', 'elridor-secret', 1),
('grant_type', 'password', 0), ('grant_type', 'password', 1),
('scope', 'payments', 0), ('scope', 'payments', 1),
('username', 'elridor', 0), ('username', 'elridor', 1),
('password', 'elridor-pass', 0), ('password', 'elridor-pass', 1),
('POSTToken', '/oauth2/token', 0), ('POSTToken', '/oauth2/token', 1),
('POSTInitiatePayment', '/payments', 0), ('POSTInitiatePayment', '/payments', 1),
('POSTSubmitPayment', '/payments/PaymentID/submit', 0), ('POSTSubmitPayment', '/payments/PaymentID/submit', 1),
('GETPayment', '/payments/PaymentID', 0), ('GETPayment', '/payments/PaymentID', 1);

-- Azurite's blob service (account devstoreaccount1, the emulator's published development key):
-- an account SAS for blob containers and objects, valid until 2099, with the logo container's name.
INSERT INTO Blob_SAS_Tokens (SAS_Token, Token_Status, System) VALUES ('http://localhost:10000/devstoreaccount1/merchantlogos?sv=2018-03-28&ss=b&srt=sco&sp=rwdlac&st=2026-01-01T00:00:00Z&se=2099-12-31T00:00:00Z&spr=https,http&sig=rbYZiq5fjRRmnoreeuGPCluHvuTkMg0PBjbRzXkT%2BBI%3D', 'Active', 'BO');
