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
('password', 'elridor&pass', 0), ('password', 'elridor&pass', 1),
('POSTToken', '/oauth2/token', 0), ('POSTToken', '/oauth2/token', 1),
('POSTInitiatePayment', '/payments', 0), ('POSTInitiatePayment', '/payments', 1),
('POSTSubmitPayment', '/payments/PaymentID/submit', 0), ('POSTSubmitPayment', '/payments/PaymentID/submit', 1),
('GETPayment', '/payments/PaymentID', 0), ('GETPayment', '/payments/PaymentID', 1);

-- Azurite's blob service (account devstoreaccount1, the emulator's published development key):
-- an account SAS for blob containers and objects, valid until 2099, with the logo container's name.
INSERT INTO Blob_SAS_Tokens (SAS_Token, Token_Status, System) VALUES ('http://localhost:10000/devstoreaccount1/merchantlogos?sv=2018-03-28&ss=b&srt=sco&sp=rwdlac&st=2026-01-01T00:00:00Z&se=2099-12-31T00:00:00Z&spr=https,http&sig=rbYZiq5fjRRmnoreeuGPCluHvuTkMg0PBjbRzXkT%2BBI%3D', 'Active', 'BO');

-- SO report layout. SOReport_ReportBuilder: the PDF template first (ReportDynamicEngine takes row 0),
-- then the XLS template ({staticexcelso}), then the tokens it fills in: data sets, tablix, the
-- embedded logo (its own Value) and the parameters.
INSERT INTO SOReport_ReportBuilder (SODynamicReportXML, Value) VALUES ('{staticpdfso}', '<?xml version="1.0" encoding="utf-8"?>
<Report xmlns="http://schemas.microsoft.com/sqlserver/reporting/2010/01/reportdefinition" xmlns:rd="http://schemas.microsoft.com/SQLServer/reporting/reportdesigner">
{DataSetsSources}
<ReportSections><ReportSection><Body><ReportItems>{Tablix}</ReportItems><Height>7in</Height><Style /></Body><Width>11in</Width>
<Page><PageHeight>21cm</PageHeight><PageWidth>29.7cm</PageWidth><LeftMargin>1cm</LeftMargin><RightMargin>1cm</RightMargin><Style /></Page></ReportSection></ReportSections>
{ReportParametersAndLayout}
{EmbeddedImageData}
<rd:ReportUnitType>Inch</rd:ReportUnitType>
</Report>');
INSERT INTO SOReport_ReportBuilder (SODynamicReportXML, Value) VALUES ('{staticexcelso}', '<?xml version="1.0" encoding="utf-8"?>
<Report xmlns="http://schemas.microsoft.com/sqlserver/reporting/2010/01/reportdefinition" xmlns:rd="http://schemas.microsoft.com/SQLServer/reporting/reportdesigner">
{DataSetsSources}
<ReportSections><ReportSection><Body><ReportItems>{Tablix}</ReportItems><Height>7in</Height><Style /></Body><Width>29.4in</Width>
<Page><PageHeight>21cm</PageHeight><PageWidth>29.7cm</PageWidth><LeftMargin>1cm</LeftMargin><RightMargin>1cm</RightMargin><Style /></Page></ReportSection></ReportSections>
{ReportParametersAndLayout}
{EmbeddedImageData}
<rd:ReportUnitType>Inch</rd:ReportUnitType>
</Report>');
INSERT INTO SOReport_ReportBuilder (SODynamicReportXML, Value) VALUES ('{DataSourcesSets}', '');
INSERT INTO SOReport_ReportBuilder (SODynamicReportXML, Value) VALUES ('{Tablix}', '');
INSERT INTO SOReport_ReportBuilder (SODynamicReportXML, Value) VALUES ('{EmbeddedImageData}', '<EmbeddedImages><EmbeddedImage Name="ixriRioLogo"><MIMEType>image/png</MIMEType><ImageData>iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4//8/AAX+Av4N70a4AAAAAElFTkSuQmCC</ImageData></EmbeddedImage></EmbeddedImages>');
INSERT INTO SOReport_ReportBuilder (SODynamicReportXML, Value) VALUES ('{ReportParametersAndLayout}', '');

-- The boxes above the table: the SO reference groups the rows; bankname shows the bank's name.
INSERT INTO SOReport_firstTextBox (TextBoxName, TextBoxValue, isGroupingField) VALUES ('Merchant', 'MerchantName', 0), ('SO Reference', 'SOReference', 1), ('Bank', 'bankname', 0);

-- The default columns (uspGetDSOPaymentDetails' fields), in their order.
INSERT INTO SOReport_Default (ColumnName, ValueField, ExpressionString, isCustomizedColumnName, isCustomizedColumnValue, HasVisibility, isDefault, isGroupingField, Ordering, isMandatory, EndOfReport) VALUES
('Transaction', 'TranSimID', NULL, 0, 0, 0, 1, 0, 1, 1, 0),
('Time', 'TranTime', NULL, 0, 0, 0, 1, 0, 2, 1, 0),
('Sender', 'SenderName', NULL, 0, 0, 0, 1, 0, 3, 0, 0),
('Details', 'ReasonForTransfer', NULL, 0, 0, 0, 1, 0, 4, 0, 0),
('Amount', 'Amount', NULL, 0, 0, 0, 1, 0, 5, 1, 0),
('Commission', 'Commission', NULL, 0, 0, 0, 1, 0, 6, 1, 0),
('Fee', 'Fee', NULL, 0, 0, 0, 1, 0, 7, 1, 0),
('Net Amount', 'NetAmount', NULL, 0, 0, 0, 1, 0, 8, 1, 0);
