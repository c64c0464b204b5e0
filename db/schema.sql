-- elriDor database: the tables and stored procedures the service reaches, in plain T-SQL that
-- SQL Server and the stand-in in stubs/SqlServer both run. Times are local-time text,
-- yyyyMMddHHmmssfff (17 digits), except MERCHANT_SO.LastSOExecutionDate (yyMMddHHmmssfff).
-- Comma lists of TranSimIDs are matched with CONCAT(',', list, ',') LIKE CONCAT('%,', id, ',%').

USE Logs
GO
CREATE TABLE SOExec_Logs (id INT IDENTITY(1,1) PRIMARY KEY, srv_Name NVARCHAR(100), eventName NVARCHAR(200), eventType NVARCHAR(200), description NVARCHAR(MAX), date VARCHAR(17));
CREATE TABLE ExPay_API_Requests (id INT IDENTITY(1,1) PRIMARY KEY, methodType NVARCHAR(10), URL NVARCHAR(500), contentType NVARCHAR(100), body NVARCHAR(MAX), headers NVARCHAR(MAX), response NVARCHAR(MAX), requireAuthorization BIT, DateCreated VARCHAR(17), httpStatus NVARCHAR(50));
GO
USE SOExec
GO
-- Configuration
CREATE TABLE SOExec_Config (id INT IDENTITY(1,1) PRIMARY KEY, srv_EOBDMsTimeDelay INT, srv_RTMsTimeDelay INT, srv_ScheduledMsTimeDelay INT, srv_RecMsTimeDelay INT, srv_EOWMsTimeDelay INT, srv_EOMMsTimeDelay INT, srv_EODMsTimeDelay INT, srv_minutesToNotifyMaintenance INT, srv_autoSwitch BIT, EOBDTime VARCHAR(2), EOWTime VARCHAR(2), ScheduledTime VARCHAR(2), EODTime VARCHAR(2), ExtTrsfTime VARCHAR(2), EOMTime VARCHAR(4), EOWDay NVARCHAR(10), EOMDay INT, ContactPhoneNumber NVARCHAR(20), dateCreated VARCHAR(14), dateTreated VARCHAR(14));
-- status ON lets the jobs work; anything else (e.g. MAINTENANCE) stops them.
CREATE TABLE SOExec_SrvDetails (id INT IDENTITY(1,1) PRIMARY KEY, srv_name NVARCHAR(100), isProduction BIT, status NVARCHAR(20));
CREATE TABLE SysConfig (id INT IDENTITY(1,1) PRIMARY KEY, mobileNbrsToAlert NVARCHAR(500), emailsToAlert NVARCHAR(500), ixriRioOpEmail NVARCHAR(200), ixriRioITEmail NVARCHAR(200));
CREATE TABLE SMS_Config (id INT IDENTITY(1,1) PRIMARY KEY, SMSSender NVARCHAR(500), SMSPassword NVARCHAR(200), SMSUsername NVARCHAR(100), SMSSenderID NVARCHAR(50));
CREATE TABLE MAIL_Parameters (id INT IDENTITY(1,1) PRIMARY KEY, SMTP_IP NVARCHAR(200), SMTP_Port INT, MAIL_FROM NVARCHAR(200));
CREATE TABLE Utilities (id INT IDENTITY(1,1) PRIMARY KEY, utilityKey NVARCHAR(100), utilityValue NVARCHAR(500), isProduction BIT);
-- AccountNo is AES text; the account whose Description contains IXRIRIO pays the standing orders.
CREATE TABLE SysAccounts (id INT IDENTITY(1,1) PRIMARY KEY, Description NVARCHAR(200), AccountNo NVARCHAR(500));
CREATE TABLE Blob_SAS_Tokens (id INT IDENTITY(1,1) PRIMARY KEY, SAS_Token NVARCHAR(1000), Token_Status NVARCHAR(20), System NVARCHAR(20));
-- Banks by IBAN: country code and the bank code that follows the check digits.
CREATE TABLE BANKS (id INT IDENTITY(1,1) PRIMARY KEY, CountryCode VARCHAR(2), BankCode NVARCHAR(20), IBAN_BIC NVARCHAR(20), Institution_name NVARCHAR(200), ChargingOption NVARCHAR(10), LimitAmount DECIMAL(18,2));

-- Bank API
CREATE TABLE ExPay_API_Tokens (id INT IDENTITY(1,1) PRIMARY KEY, token_type NVARCHAR(50), access_token NVARCHAR(MAX), expires_in VARCHAR(17), scope NVARCHAR(200), refresh_Token NVARCHAR(MAX), DateCreated VARCHAR(17), refresh_token_expires_in NVARCHAR(50), consented_on NVARCHAR(50));
CREATE TABLE External_Payments (id INT IDENTITY(1,1) PRIMARY KEY, PaymentType NVARCHAR(50), MapToTrans NVARCHAR(MAX), PaymentId NVARCHAR(100), PaymentStatus NVARCHAR(100), PaymentIBAN NVARCHAR(100), ContactPhoneNumber NVARCHAR(50), TotalAmount DECIMAL(18,2), TotalAmountCCY NVARCHAR(10), ExchangeRate NVARCHAR(50), ExpiryDate NVARCHAR(50), ResponseMessage NVARCHAR(MAX), BeneficiaryDetails NVARCHAR(MAX), TransactionDetails NVARCHAR(MAX), Charges NVARCHAR(MAX), Auth NVARCHAR(MAX), TransactionHistoryList NVARCHAR(MAX), DateCreated VARCHAR(17), DateModified VARCHAR(17));

-- Merchants, their standing orders and transactions (the user's data)
CREATE TABLE MERCHANTS (MerchantID INT PRIMARY KEY, MerchantName NVARCHAR(200), MerchantEmail NVARCHAR(200), ImageUrl NVARCHAR(500), additionalInfo NVARCHAR(MAX), type NVARCHAR(50));
-- One ACTIVE standing order per merchant. IBAN is AES text (key <IBAN_AES_KEY>); commission is a
-- percentage unless isStaticCommission.
CREATE TABLE MERCHANT_SO (ID INT IDENTITY(1,1) PRIMARY KEY, MERCHANTID INT NOT NULL, SOType NVARCHAR(20), IBAN NVARCHAR(500), Name NVARCHAR(200), country NVARCHAR(50), currency NVARCHAR(10), commission DECIMAL(18,2) DEFAULT 0, isStaticCommission BIT DEFAULT 0, CommissionLimit DECIMAL(18,2) DEFAULT 0, PhiloDiscount DECIMAL(18,2) DEFAULT 0, SOMINAMOUNT DECIMAL(18,2) NOT NULL DEFAULT 0, SOMinAmount_LimitDays INT DEFAULT 0, isWalletSO BIT DEFAULT 0, isPrepaid BIT DEFAULT 0, AgreementEffectDate NVARCHAR(20), CommissionExpiryDate NVARCHAR(20), CommissionAgreementEffectDate NVARCHAR(20), LastSOExecutionDate VARCHAR(15), STATUS NVARCHAR(20) DEFAULT 'ACTIVE');
-- isReconciled: 0 open, 1 reconciled, 5 bank submission error. CrAmount includes Tips;
-- RealCommission is the transaction's commission amount. ReceiverPhone is AES text (<PHONE_AES_KEY>).
CREATE TABLE MERCHANT_TRANSACTIONS (TranSimID INT IDENTITY(1,1) PRIMARY KEY, MerchantID INT NOT NULL, CrAmount DECIMAL(18,2) NOT NULL, Tips DECIMAL(18,2) DEFAULT 0, Fee DECIMAL(18,2) DEFAULT 0, RealCommission DECIMAL(18,2) DEFAULT 0, TranType NVARCHAR(50) NOT NULL, SenderName NVARCHAR(200), ReasonForTransfer NVARCHAR(200), ReceiverPhone NVARCHAR(500), PhiloCardType NVARCHAR(50), TrxDate NVARCHAR(20), TranTime VARCHAR(17), isReconciled INT DEFAULT 0);
-- One row per paid standing order; GetPendingStandingOrders finds its payment by MapToTrans.
CREATE TABLE SO_History (ID INT IDENTITY(1,1) PRIMARY KEY, MerchantID INT, MerchantSOID INT, IBAN NVARCHAR(100), SOType NVARCHAR(20), XLSFilePath NVARCHAR(500), TotalAmount DECIMAL(18,2), TotalFee DECIMAL(18,2), TotalCommission DECIMAL(18,2), MapToTrans NVARCHAR(MAX), TotalNbrOfRecords INT, SOUniqueNumber NVARCHAR(50), IsExecuted BIT DEFAULT 0, DateCreated VARCHAR(17));
-- What each reconciled standing order paid out to its merchant.
CREATE TABLE MERCHANT_PAYOUTS (id INT IDENTITY(1,1) PRIMARY KEY, MerchantID INT, TranSimIDs NVARCHAR(MAX), Commission DECIMAL(18,2), Amount DECIMAL(18,2), SOType NVARCHAR(20), DateCreated VARCHAR(17));
CREATE TABLE Merchant_CustomBranch (id INT IDENTITY(1,1) PRIMARY KEY, MerchantID INT, BranchCode NVARCHAR(50), BranchName NVARCHAR(200));

-- Wallets. number is AES text of the wallet IBAN (key AES_KEY_16_CHARS).
CREATE TABLE user_master (UserID INT PRIMARY KEY, fname NVARCHAR(100), lname NVARCHAR(100), mobileNo NVARCHAR(50));
CREATE TABLE WALLETS (id INT IDENTITY(1,1) PRIMARY KEY, UserID INT, number NVARCHAR(500), status NVARCHAR(20), Type NVARCHAR(50), Balance DECIMAL(18,2) DEFAULT 0, HeldBalance DECIMAL(18,2) DEFAULT 0, CreditLimit DECIMAL(18,2) DEFAULT 0, MaxBalanceAmount DECIMAL(18,2) DEFAULT 0, MaxMonthlyAmountReceived DECIMAL(18,2) DEFAULT 0, MaxWeeklyAmountReceived DECIMAL(18,2) DEFAULT 0, MaxDailyAmountReceived DECIMAL(18,2) DEFAULT 0);
CREATE TABLE WALLET_CREDITS (id INT IDENTITY(1,1) PRIMARY KEY, UserID INT, Amount DECIMAL(18,2), TranSimIDs NVARCHAR(MAX), SOUniqueNumber NVARCHAR(50), WalletIBAN NVARCHAR(500), DateCreated VARCHAR(17));

-- Notifications
CREATE TABLE Alert_Notified (id INT IDENTITY(1,1) PRIMARY KEY, Identifier NVARCHAR(200), Description NVARCHAR(MAX), Generator NVARCHAR(200), DateCreated VARCHAR(17));
CREATE TABLE BO_ModuleNotifications (id INT IDENTITY(1,1) PRIMARY KEY, subject NVARCHAR(200), body NVARCHAR(MAX), date VARCHAR(17), module_name NVARCHAR(100), priority INT);

-- SO report layout
CREATE TABLE SOReport_ReportBuilder (id INT IDENTITY(1,1) PRIMARY KEY, SODynamicReportXML NVARCHAR(100), Value NVARCHAR(MAX));
CREATE TABLE SOReport_firstTextBox (id INT IDENTITY(1,1) PRIMARY KEY, TextBoxName NVARCHAR(100), TextBoxValue NVARCHAR(200), isGroupingField INT);
CREATE TABLE SOReport_Default (id INT IDENTITY(1,1) PRIMARY KEY, ColumnName NVARCHAR(100), ValueField NVARCHAR(100), ExpressionString NVARCHAR(MAX), isCustomizedColumnName INT, isCustomizedColumnValue INT, HasVisibility INT, isDefault INT, isGroupingField INT, Ordering INT, isMandatory INT, EndOfReport BIT);
CREATE TABLE SOReport_Customized (id INT IDENTITY(1,1) PRIMARY KEY, MerchantID INT, ColumnName NVARCHAR(100), ValueField NVARCHAR(100), AD_Key NVARCHAR(100), AD_DefaultValue NVARCHAR(200), ExpressionString NVARCHAR(MAX), isAD_DefaultValueStatic BIT, Default_ColumnID INT, toDecrypt INT, HideFromReport INT, Ordering INT, isMandatory INT, EndOfReport INT, isGroupingField INT);
GO

-- The open transactions of the ACTIVE standing orders of @SOType, with their SO's settings.
CREATE PROCEDURE GetMerchantPaymentsHistory @SOType NVARCHAR(20)
AS
BEGIN
    SELECT t.MerchantID, so.ID AS SOID, so.SOMinAmount_LimitDays, t.CrAmount, so.IBAN AS iban, so.Name, so.country, so.currency,
           so.commission, t.Tips, t.RealCommission, so.CommissionLimit, so.PhiloDiscount, t.Fee, so.AgreementEffectDate,
           so.CommissionExpiryDate, so.CommissionAgreementEffectDate, t.TranType, t.SenderName, t.ReasonForTransfer, so.isWalletSO,
           so.isStaticCommission, so.isPrepaid, t.TranSimID, t.ReceiverPhone, so.LastSOExecutionDate, t.PhiloCardType, t.TrxDate
    FROM MERCHANT_TRANSACTIONS t
    INNER JOIN MERCHANT_SO so ON so.MERCHANTID = t.MerchantID AND upper(so.STATUS) = 'ACTIVE'
    WHERE upper(so.SOType) = upper(@SOType) AND t.isReconciled = 0
    ORDER BY t.TranSimID;
END
GO

-- Each active merchant's commission of this month's reconciled standing orders.
CREATE PROCEDURE GetMerchantCommissionCumulation
AS
BEGIN
    SELECT so.MERCHANTID AS MerchantUserID, COALESCE(SUM(p.Commission), 0) AS commissionSum
    FROM MERCHANT_SO so
    LEFT JOIN MERCHANT_PAYOUTS p ON p.MerchantID = so.MERCHANTID AND SUBSTRING(p.DateCreated, 1, 6) = FORMAT(GETDATE(), 'yyyyMM')
    WHERE upper(so.STATUS) = 'ACTIVE'
    GROUP BY so.MERCHANTID;
END
GO

-- The bank of an IBAN: one row, or none when no bank (or more than one) matches.
CREATE PROCEDURE GetBICFromIBAN @BeneficiaryIBAN NVARCHAR(100)
AS
BEGIN
    SELECT ChargingOption, LimitAmount, IBAN_BIC, Institution_name
    FROM BANKS
    WHERE CountryCode = SUBSTRING(@BeneficiaryIBAN, 1, 2) AND BankCode = SUBSTRING(@BeneficiaryIBAN, 5, LEN(BankCode));
END
GO

-- Standing orders paid through the bank whose payment is not final yet.
CREATE PROCEDURE GetPendingStandingOrders
AS
BEGIN
    SELECT h.MerchantID, h.ID, h.MerchantSOID, h.TotalNbrOfRecords, h.IBAN, h.SOType, h.MapToTrans, h.XLSFilePath, h.SOUniqueNumber,
           p.PaymentId, p.PaymentStatus, h.TotalAmount, h.TotalFee, h.TotalCommission, h.DateCreated, h.IsExecuted
    FROM SO_History h
    INNER JOIN External_Payments p ON p.MapToTrans = h.MapToTrans
    WHERE h.IsExecuted = 0 AND upper(COALESCE(p.PaymentStatus, '')) NOT IN ('EXECUTED', 'CANCELLED', 'FAILED', 'REJECTED')
    ORDER BY h.ID;
END
GO

-- A bank payment was executed: its transactions are reconciled, its SO is executed and the
-- payout is recorded. Returns the merchant's paid-out total, or no row when nothing matched.
CREATE PROCEDURE reconcileSO @TranSimIDS NVARCHAR(MAX), @TotalVeltavelCommission DECIMAL(18,2), @TotalVeltavelSOAmount DECIMAL(18,2), @TelvedorMerchantID INT
AS
BEGIN
    UPDATE SO_History SET IsExecuted = 1 WHERE MapToTrans = @TranSimIDS AND MerchantID = @TelvedorMerchantID;
    UPDATE MERCHANT_TRANSACTIONS SET isReconciled = 1
    WHERE MerchantID = @TelvedorMerchantID AND CONCAT(',', @TranSimIDS, ',') LIKE CONCAT('%,', TranSimID, ',%');
    INSERT INTO MERCHANT_PAYOUTS (MerchantID, TranSimIDs, Commission, Amount, SOType, DateCreated)
    SELECT @TelvedorMerchantID, @TranSimIDS, @TotalVeltavelCommission, @TotalVeltavelSOAmount, 'BANK', FORMAT(GETDATE(), 'yyyyMMddHHmmssfff')
    FROM SO_History WHERE MapToTrans = @TranSimIDS AND MerchantID = @TelvedorMerchantID AND IsExecuted = 1
    AND EXISTS (SELECT 1 FROM MERCHANT_TRANSACTIONS t WHERE t.MerchantID = @TelvedorMerchantID AND CONCAT(',', @TranSimIDS, ',') LIKE CONCAT('%,', t.TranSimID, ',%'));
    SELECT SUM(Amount) AS PaidOut FROM MERCHANT_PAYOUTS
    WHERE MerchantID = @TelvedorMerchantID AND EXISTS (SELECT 1 FROM MERCHANT_PAYOUTS x WHERE x.TranSimIDs = @TranSimIDS AND x.MerchantID = @TelvedorMerchantID)
    HAVING COUNT(*) > 0;
END
GO

-- A prepaid standing order is settled without a bank payment: its transactions are reconciled
-- and the SO is recorded as executed. Returns the number reconciled, or no row.
CREATE PROCEDURE ReconcilePrepaidSO @TranSimIDS NVARCHAR(MAX), @MerchantSOID INT, @MerchantID INT, @SOType NVARCHAR(20), @SOUniqueNumber NVARCHAR(50), @TotalNbrOfRecords INT, @TotalVeltavelCommission DECIMAL(18,2), @TotalVeltavelSOAmount DECIMAL(18,2), @XLSFilePath NVARCHAR(500)
AS
BEGIN
    INSERT INTO SO_History (MerchantID, MerchantSOID, IBAN, SOType, XLSFilePath, TotalAmount, TotalFee, TotalCommission, MapToTrans, TotalNbrOfRecords, SOUniqueNumber, IsExecuted, DateCreated)
    SELECT @MerchantID, @MerchantSOID, '', @SOType, COALESCE(@XLSFilePath, ''), @TotalVeltavelSOAmount, SUM(Fee), @TotalVeltavelCommission, @TranSimIDS, @TotalNbrOfRecords, @SOUniqueNumber, 1, FORMAT(GETDATE(), 'yyyyMMddHHmmssfff')
    FROM MERCHANT_TRANSACTIONS WHERE MerchantID = @MerchantID AND isReconciled = 0 AND CONCAT(',', @TranSimIDS, ',') LIKE CONCAT('%,', TranSimID, ',%')
    HAVING COUNT(*) > 0;
    INSERT INTO MERCHANT_PAYOUTS (MerchantID, TranSimIDs, Commission, Amount, SOType, DateCreated)
    SELECT @MerchantID, @TranSimIDS, @TotalVeltavelCommission, @TotalVeltavelSOAmount, 'PREPAID', FORMAT(GETDATE(), 'yyyyMMddHHmmssfff')
    FROM SO_History WHERE SOUniqueNumber = @SOUniqueNumber AND MerchantID = @MerchantID;
    UPDATE MERCHANT_TRANSACTIONS SET isReconciled = 1
    WHERE MerchantID = @MerchantID AND CONCAT(',', @TranSimIDS, ',') LIKE CONCAT('%,', TranSimID, ',%')
    AND EXISTS (SELECT 1 FROM SO_History WHERE SOUniqueNumber = @SOUniqueNumber AND MerchantID = @MerchantID);
    SELECT COUNT(*) AS Reconciled FROM MERCHANT_TRANSACTIONS
    WHERE MerchantID = @MerchantID AND isReconciled = 1 AND CONCAT(',', @TranSimIDS, ',') LIKE CONCAT('%,', TranSimID, ',%')
    AND EXISTS (SELECT 1 FROM SO_History WHERE SOUniqueNumber = @SOUniqueNumber AND MerchantID = @MerchantID)
    HAVING COUNT(*) > 0;
END
GO

-- A wallet standing order credits the wallet with the transactions' net amount (CrAmount less
-- RealCommission and Fee), reconciles them and records the SO. Returns the new balance, or no row.
CREATE PROCEDURE reconcileWalletSO @TranSimIDS NVARCHAR(MAX), @WalletUserID INT, @MerchantSOID INT, @MerchantID INT, @SOType NVARCHAR(20), @SOUniqueNumber NVARCHAR(50), @WalletUserName NVARCHAR(200), @WalletIBAN NVARCHAR(500), @WalletMobileNo NVARCHAR(50), @TotalNbrOfRecords INT, @XLSFilePath NVARCHAR(500)
AS
BEGIN
    INSERT INTO WALLET_CREDITS (UserID, Amount, TranSimIDs, SOUniqueNumber, WalletIBAN, DateCreated)
    SELECT @WalletUserID, SUM(CrAmount - RealCommission - Fee), @TranSimIDS, @SOUniqueNumber, @WalletIBAN, FORMAT(GETDATE(), 'yyyyMMddHHmmssfff')
    FROM MERCHANT_TRANSACTIONS WHERE MerchantID = @MerchantID AND isReconciled = 0 AND CONCAT(',', @TranSimIDS, ',') LIKE CONCAT('%,', TranSimID, ',%')
    AND EXISTS (SELECT 1 FROM WALLETS WHERE UserID = @WalletUserID AND upper(status) = 'ACTIVE')
    HAVING COUNT(*) > 0;
    UPDATE WALLETS SET Balance = Balance + COALESCE((SELECT SUM(c.Amount) FROM WALLET_CREDITS c WHERE c.SOUniqueNumber = @SOUniqueNumber AND c.UserID = @WalletUserID), 0)
    WHERE UserID = @WalletUserID AND upper(status) = 'ACTIVE';
    INSERT INTO SO_History (MerchantID, MerchantSOID, IBAN, SOType, XLSFilePath, TotalAmount, TotalFee, TotalCommission, MapToTrans, TotalNbrOfRecords, SOUniqueNumber, IsExecuted, DateCreated)
    SELECT @MerchantID, @MerchantSOID, @WalletIBAN, @SOType, COALESCE(@XLSFilePath, ''), c.Amount, 0, 0, @TranSimIDS, @TotalNbrOfRecords, @SOUniqueNumber, 1, c.DateCreated
    FROM WALLET_CREDITS c WHERE c.SOUniqueNumber = @SOUniqueNumber AND c.UserID = @WalletUserID;
    UPDATE MERCHANT_TRANSACTIONS SET isReconciled = 1
    WHERE MerchantID = @MerchantID AND CONCAT(',', @TranSimIDS, ',') LIKE CONCAT('%,', TranSimID, ',%')
    AND EXISTS (SELECT 1 FROM WALLET_CREDITS c WHERE c.SOUniqueNumber = @SOUniqueNumber AND c.UserID = @WalletUserID);
    SELECT w.Balance FROM WALLETS w
    WHERE w.UserID = @WalletUserID AND EXISTS (SELECT 1 FROM WALLET_CREDITS c WHERE c.SOUniqueNumber = @SOUniqueNumber AND c.UserID = @WalletUserID);
END
GO

CREATE PROCEDURE GetUserBalanceNew @UserID INT
AS
BEGIN
    SELECT Balance, HeldBalance, CreditLimit FROM WALLETS WHERE UserID = @UserID AND upper(status) = 'ACTIVE';
END
GO

-- Whether a wallet may receive @CrAmount: its maximum balance, then what it received this month,
-- in the last 7 days and today, against its limits (0 = no limit).
CREATE PROCEDURE CheckReceiverLimit @TransactionType NVARCHAR(50), @UserID INT, @CrAmount DECIMAL(18,2), @ChannelID INT
AS
BEGIN
    SELECT CASE
        WHEN w.MaxBalanceAmount > 0 AND w.Balance + @CrAmount > w.MaxBalanceAmount THEN 'MAXBALANCEREACHED'
        WHEN w.MaxMonthlyAmountReceived > 0 AND @CrAmount + (SELECT COALESCE(SUM(c.Amount), 0) FROM WALLET_CREDITS c WHERE c.UserID = w.UserID AND SUBSTRING(c.DateCreated, 1, 6) = FORMAT(GETDATE(), 'yyyyMM')) > w.MaxMonthlyAmountReceived THEN 'MONTHLYLIMITREACHED'
        WHEN w.MaxWeeklyAmountReceived > 0 AND @CrAmount + (SELECT COALESCE(SUM(c.Amount), 0) FROM WALLET_CREDITS c WHERE c.UserID = w.UserID AND c.DateCreated >= FORMAT(DATEADD(day, -7, GETDATE()), 'yyyyMMddHHmmssfff')) > w.MaxWeeklyAmountReceived THEN 'WEEKLYLIMITREACHED'
        WHEN w.MaxDailyAmountReceived > 0 AND @CrAmount + (SELECT COALESCE(SUM(c.Amount), 0) FROM WALLET_CREDITS c WHERE c.UserID = w.UserID AND SUBSTRING(c.DateCreated, 1, 8) = FORMAT(GETDATE(), 'yyyyMMdd')) > w.MaxDailyAmountReceived THEN 'DAILYLIMITREACHED'
        ELSE 'LIMITOK' END AS Result
    FROM WALLETS w WHERE w.UserID = @UserID AND upper(w.status) = 'ACTIVE';
END
GO

-- Executed standing orders of a month (yyyyMM) or day (yyyyMMdd) per merchant and IBAN; with
-- @EODMerchantIDs (a comma list) only those merchants.
CREATE PROCEDURE getSOsPermerchant @CurrentDate NVARCHAR(8), @EODMerchantIDs NVARCHAR(MAX)
AS
BEGIN
    SELECT h.MerchantID, STRING_AGG(h.MapToTrans, ',') AS MapToTrans, SUM(h.TotalFee) AS TotalFee, h.IBAN
    FROM SO_History h
    WHERE h.IsExecuted = 1 AND SUBSTRING(h.DateCreated, 1, LEN(@CurrentDate)) = @CurrentDate
    AND (COALESCE(@EODMerchantIDs, '') = '' OR CONCAT(',', @EODMerchantIDs, ',') LIKE CONCAT('%,', h.MerchantID, ',%'))
    GROUP BY h.MerchantID, h.IBAN;
END
GO

-- The report rows of a standing order (@SOIdentifierType MapToTrans: the TranSimIDs; PaymentId:
-- its bank payment), one row per transaction with its merchant and SO.
CREATE PROCEDURE uspGetDSOPaymentDetails @SOIdentifierValue NVARCHAR(MAX), @SOIdentifierType NVARCHAR(20), @CurrentDate NVARCHAR(8)
AS
BEGIN
    SELECT t.MerchantID, m.MerchantName, m.MerchantEmail, m.ImageUrl, m.additionalInfo, m.type, h.SOUniqueNumber AS SOReference,
           t.TranSimID, t.TranTime, t.TrxDate, t.TranType, t.SenderName, t.ReasonForTransfer, t.CrAmount AS Amount, t.Tips,
           t.RealCommission AS Commission, t.Fee, t.CrAmount - t.RealCommission - t.Fee AS NetAmount
    FROM MERCHANT_TRANSACTIONS t
    INNER JOIN MERCHANTS m ON m.MerchantID = t.MerchantID
    LEFT JOIN SO_History h ON h.MerchantID = t.MerchantID AND CONCAT(',', h.MapToTrans, ',') LIKE CONCAT('%,', t.TranSimID, ',%')
    WHERE (@SOIdentifierType = 'MapToTrans' AND CONCAT(',', @SOIdentifierValue, ',') LIKE CONCAT('%,', t.TranSimID, ',%'))
       OR (@SOIdentifierType = 'PaymentId' AND EXISTS (SELECT 1 FROM External_Payments p WHERE p.PaymentId = @SOIdentifierValue AND CONCAT(',', p.MapToTrans, ',') LIKE CONCAT('%,', t.TranSimID, ',%')))
    ORDER BY t.TranSimID;
END
GO
