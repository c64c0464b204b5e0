/*
 * Runs the end-of-business-day standing-order batch each time EOBDTimer fires. The handler
 * disables the timer and reloads configuration into the shared Global instance through a chain of
 * getters and setters. It goes on only while processing is on and the current hour matches
 * EOBDTime. It then loads merchant payment rows, folds prepaid wallet-to-shop rows together,
 * groups everything into one record per standing order with its commission, filters by minimum
 * amounts, and settles each record through a prepaid, wallet or bank-payment path. Per-record
 * results feed counters for a final report, and the timer interval and enabled flag are reset on
 * every exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.ServiceProcess;
using System.Timers;
using elriDor.Model;

namespace elriDor
{
    public partial class elriDor : ServiceBase
    {
        #region TRIGGER FUNCTIONS

        #region  EOBD

        /// <summary>
        /// Elapsed handler for EOBDTimer. Its signature matches ElapsedEventHandler, and sender and
        /// e are never read. Every outcome ends in the finally block, which decides whether the
        /// timer fires again. The Interval left behind by the branch taken sets the next delay:
        /// srv_EOBDMsTimeDelay on normal paths, and defaultEOBDTimerDelay after a missing config, a
        /// failed data load or an exception.
        /// </summary>
        public void EOBDWorkProcess(object sender, ElapsedEventArgs e)
        {
            // The try covers the whole tick, including the per-record loop. An exception while
            // settling one record therefore ends the tick there. Records already handled keep
            // their side effects, such as stored standing orders and sent mails, later records are
            // not settled in this tick, and the summary at the end is skipped.
            try
            {
               
                // isError and errorMessage collect the result of the load chain below. Only an
                // else branch of that chain sets isError to true, and the check after the hour
                // test turns it into an ERROR log and the default retry delay.
                Boolean isError = false;
                string errorMessage = "";
                // Disabling first stops the timer from raising Elapsed again while this tick is
                // still working. A System.Timers.Timer left enabled fires again once Interval
                // passes, even if the handler has not returned, so a long batch could overlap with
                // itself. The finally block switches it back on.
                EOBDTimer.Enabled = false;
                // EOBDTimerTick is a counter field kept across ticks. It is only used in log
                // lines, where the coming tick is shown as EOBDTimerTick + 1.
                EOBDTimerTick++;
                Global.getInstance("true").Log("EOBDPROCESS", "IN", "CURRENT EOBD TICK = " + EOBDTimerTick,
                    DateTime.Now);
                // A null config, or one with a zero srv_EOBDMsTimeDelay, skips the whole run and
                // falls to the else branch at the end, which retries after defaultEOBDTimerDelay.
                SOExec_Config soExecConfigInstance = Global.getInstance("true").getSOConfig();
                if (soExecConfigInstance != null && soExecConfigInstance.srv_EOBDMsTimeDelay != 0)
                {
                    // Copies the standing-order settings into a name-keyed dictionary and hands it
                    // to Global. The dictionary is rebuilt from the config object on each tick, so
                    // every tick passes the values it has just read.
                    Dictionary<String, Object> soConfigUtils = new Dictionary<string, object>()
                    {
                        {"srv_RTMsTimeDelay", soExecConfigInstance.srv_RTMsTimeDelay},
                        {"srv_EOWMsTimeDelay", soExecConfigInstance.srv_EOWMsTimeDelay},
                        {"srv_EOBDMsTimeDelay", soExecConfigInstance.srv_EOBDMsTimeDelay},
                        {"srv_RecMsTimeDelay", soExecConfigInstance.srv_RecMsTimeDelay},
                        {"srv_ScheduledMsTimeDelay", soExecConfigInstance.srv_ScheduledMsTimeDelay},
                        {"srv_autoSwitch", soExecConfigInstance.srv_autoSwitch},
                        {"EOWTime", soExecConfigInstance.EOWTime},
                        {"EOBDTime", soExecConfigInstance.EOBDTime},
                        {"ScheduledTime", soExecConfigInstance.ScheduledTime},
                        {"EOWDay", soExecConfigInstance.EOWDay},
                        {"ExtTrsfTime", soExecConfigInstance.ExtTrsfTime},
                        {"srv_minutesToNotifyMaintenance", soExecConfigInstance.srv_minutesToNotifyMaintenance},
                        {"ContactPhoneNumber", soExecConfigInstance.ContactPhoneNumber},
                        {"srv_EOMMsTimeDelay", soExecConfigInstance.srv_EOMMsTimeDelay},
                        {"EOMTime", soExecConfigInstance.EOMTime},
                        {"EOMDay", soExecConfigInstance.EOMDay},
                        {"srv_EODMsTimeDelay", soExecConfigInstance.srv_EODMsTimeDelay},
                        {"EODTime", soExecConfigInstance.EODTime}
                    };
                    // After this call, the run reads EOBDTime, ExtTrsfTime and srv_EOBDMsTimeDelay
                    // from Global, not from the config object.
                    Global.getInstance("true").setSOConfigUtilities(soConfigUtils);
                    // The normal next-tick delay is set here, before any work is done. Later
                    // branches only replace it with defaultEOBDTimerDelay on failure. The timer is
                    // disabled at this point, so the new Interval takes effect when the finally
                    // block enables it again.
                    EOBDTimer.Interval = Global.getInstance("true").srv_EOBDMsTimeDelay;
                    //CHeck Maintenance and whether we are on live or not
                    bool isProcessON = Global.getInstance("true").checkSrvMaintenanceAndProcess();
                    // With processing off, the whole batch is skipped and isError stays false. The
                    // tick ends with the OUT log and the normal interval set above.
                    if (isProcessON)
                    {
                        // The batch runs only within one clock hour: EOBDTime is parsed as an hour
                        // of the day and compared with DateTime.Now.Hour. With EOBDTime "18",
                        // every tick between 18:00 and 18:59 enters the batch, and ticks at other
                        // hours only log the wait message. A non-numeric EOBDTime makes int.Parse
                        // throw, and the catch retries after the default delay.
                        if (DateTime.Now.Hour == int.Parse(Global.getInstance("true").EOBDTime))
                        {
                            // Each step of the chain below loads one group of settings, checks it
                            // and passes it to Global through a setter before the next step runs.
                            // The first missing group sets isError with a message naming that
                            // group, and the remaining steps are skipped.
                            SysConfig sysConfigInstance = Global.getInstance("true").getSysConfig();
                            // The sys config counts as present only when mobileNbrsToAlert is
                            // non-empty. The alert e-mail fields are passed on even when they are
                            // empty.
                            if (sysConfigInstance != null &&
                                !string.IsNullOrEmpty(sysConfigInstance.mobileNbrsToAlert))
                            {
                                
                                // Alert targets are stored in Global before any alert can be sent.
                                // The mails and the SMS sent later in this tick use Global's
                                // emailsToAlert and mobileNbrsToAlert.
                                Dictionary<String, Object> sysConfigUtils = new Dictionary<string, object>()
                                {
                                    {"mobileNbrsToAlert", sysConfigInstance.mobileNbrsToAlert},
                                    {"emailsToAlert", sysConfigInstance.emailsToAlert},
                                    {"ixriRioITEmail", sysConfigInstance.ixriRioITEmail},
                                    {"ixriRioOpEmail", sysConfigInstance.ixriRioOpEmail}
                                };
                                Global.getInstance("true").setSysConfigUtilities(sysConfigUtils);
                                SMSConfig smsConfigInstance = Global.getInstance("true").getSMSConfig();
                                // SMS settings count as present only when SMSSender is non-empty.
                                // The sender ID, user name and password are passed on as they are,
                                // empty or not.
                                if (smsConfigInstance != null && !string.IsNullOrEmpty(smsConfigInstance.SMSSender))
                                {
                                    Dictionary<String, String> smsConfigUtils = new Dictionary<string, string>()
                                    {
                                        {"SMSSender", smsConfigInstance.SMSSender},
                                        {"SMSSenderID", smsConfigInstance.SMSSenderID},
                                        {"SMSUsername", smsConfigInstance.SMSUsername},
                                        {"SMSPassword", smsConfigInstance.SMSPassword}
                                    };
                                    // The SMS settings are stored before any SMS is sent. The only
                                    // SMS in this method is the alert for a failed code 5
                                    // reconciliation update inside the loop.
                                    Global.getInstance("true").setSMSConfigUtilities(smsConfigUtils);
                                    List<SysAccount> sysAccounts = Global.getInstance("true").getSysAccounts();
                                    // An empty account list is handled as a load failure. A
                                    // non-empty list without a matching description fails
                                    // differently, inside the initializer below.
                                    if (sysAccounts != null && sysAccounts.Count != 0)
                                    {
                                        // If no account description contains IXRIRIO, Find returns
                                        // null. The property access then throws, and the catch
                                        // retries after the default delay.
                                        Dictionary<String, String> accounts = new Dictionary<string, string>()
                                        {
                                            {
                                                "IXRIRIOAccountNo", sysAccounts
                                                    .Find(s => s.Description.ToUpper().Contains("IXRIRIO")).AccountNo
                                            },
                                            {
                                                "IXRIRIODescription", sysAccounts
                                                    .Find(s => s.Description.ToUpper().Contains("IXRIRIO"))
                                                    .Description
                                            }
                                        };
                                        // Both entries come from the same predicate, so they
                                        // describe the first account in list order whose
                                        // description matches.
                                        Global.getInstance("true").setAccounts(accounts);
                                        // The production flag arrives as a string. Null, empty and
                                        // "error" count as a failure. Any other text must be
                                        // accepted by Boolean.Parse, which takes "true" or "false"
                                        // in any letter case, with surrounding white space
                                        // allowed. Any other text throws a FormatException, and
                                        // the catch retries after the default delay.
                                        string soOnProduction = Global.getInstance("true").isServiceOnProduction();
                                        if (!string.IsNullOrEmpty(soOnProduction) &&
                                            !soOnProduction.Equals("error"))
                                        {
                                            Dictionary<String, Object> serviceUtils = new Dictionary<string, object>()
                                            {
                                                {"isProduction", Boolean.Parse(soOnProduction)}
                                            };
                                            // The parsed flag is passed to Global under
                                            // isProduction. Nothing in this method reads it, so it
                                            // matters only to the Global calls that follow.
                                            Global.getInstance("true").setServiceUtilities(serviceUtils);
                                            //Get Demo/Production API Utilities
                                            List<Utility> utilities = Global.getInstance("true").getAppUtilities();
                                            // An empty utility list stops the batch with an error.
                                            // A non-empty list that lacks any single key or
                                            // variant instead throws in the initializer below.
                                            if (utilities != null && utilities.Count != 0)
                                            {
                                                // Builds paired entries for each API setting. The
                                                // row with isProduction false goes under the plain
                                                // key, and the row with isProduction true goes under
                                                // the same key prefixed with PRODUCTION_, so both
                                                // sets are kept. The utility key astroBankApiURL is
                                                // stored under astroBankApiURI. Find takes the first
                                                // match in list order. A missing row makes Find
                                                // return null, .utilityValue then throws, and the
                                                // tick ends in the catch with the default delay.
                                                Dictionary<String, String> appDemoUtils = new Dictionary<string, string>()
                                                {
                                                    {
                                                        "astroBankApiURI", utilities
                                                            .Find(u => u.utilityKey.Equals("astroBankApiURL") && !u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "PRODUCTION_astroBankApiURI", utilities
                                                            .Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "client_id", utilities
                                                            .Find(u => u.utilityKey.Equals("client_id") && !u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "PRODUCTION_client_id", utilities
                                                            .Find(u => u.utilityKey.Equals("client_id") && u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "client_secret", utilities
                                                            .Find(u => u.utilityKey.Equals("client_secret") && !u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "PRODUCTION_client_secret", utilities
                                                            .Find(u => u.utilityKey.Equals("client_secret") && u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "grant_type", utilities
                                                            .Find(u => u.utilityKey.Equals("grant_type") && !u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "PRODUCTION_grant_type", utilities
                                                            .Find(u => u.utilityKey.Equals("grant_type") && u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "scope", utilities
                                                            .Find(u => u.utilityKey.Equals("scope") && !u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "PRODUCTION_scope", utilities
                                                            .Find(u => u.utilityKey.Equals("scope") && u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "username", utilities
                                                            .Find(u => u.utilityKey.Equals("username") && !u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "PRODUCTION_username", utilities
                                                            .Find(u => u.utilityKey.Equals("username") && u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "password", utilities
                                                            .Find(u => u.utilityKey.Equals("password") && !u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "PRODUCTION_password", utilities
                                                            .Find(u => u.utilityKey.Equals("password") && u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "POSTToken", utilities
                                                            .Find(u => u.utilityKey.Equals("POSTToken") && !u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "PRODUCTION_POSTToken", utilities
                                                            .Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "POSTInitiatePayment", utilities
                                                            .Find(u => u.utilityKey.Equals("POSTInitiatePayment") && !u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "PRODUCTION_POSTInitiatePayment", utilities
                                                            .Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "POSTSubmitPayment", utilities
                                                            .Find(u => u.utilityKey.Equals("POSTSubmitPayment") && !u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "PRODUCTION_POSTSubmitPayment", utilities
                                                            .Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "GETPayment", utilities
                                                            .Find(u => u.utilityKey.Equals("GETPayment") && !u.isProduction)
                                                            .utilityValue
                                                    },
                                                    {
                                                        "PRODUCTION_GETPayment", utilities
                                                            .Find(u => u.utilityKey.Equals("GETPayment") && u.isProduction)
                                                            .utilityValue
                                                    }
                                                };
                                                Global.getInstance("true").setUtilities(appDemoUtils);
                                                // With tracing on, Global's member variables are
                                                // logged after every setter above has run, so the
                                                // log shows the settings this batch works with.
                                                if (Global.getInstance("true").isTrace)
                                                {
                                                    Global.getInstance("true").Log("EOBDPROCESS",
                                                        "Class member variables",
                                                        Global.getInstance("true").getMemberVariables(),
                                                        DateTime.Now);
                                                }
                                    
                                                //Get Merchant Balances
                                                List<SOPaymentRecord> merchantTransactions = Global.getInstance("true")
                                                    .getMerchantPaymentsHistory(
                                                        "EOBD"); //Get Calculated commission from Pymnt_MerchantPayment
                                                // A null or empty history list is not an error. The
                                                // tick only logs a warning and keeps the normal
                                                // interval, so the next attempt comes after
                                                // srv_EOBDMsTimeDelay.
                                                if (merchantTransactions != null && merchantTransactions.Count != 0)
                                                {
                                                    //SEND SO TO BANK
                                                    List<SOPaymentRecord> groupedRecordsInitial = new List<SOPaymentRecord>(merchantTransactions);
                                        
                                                    //Also Support prepaid
                                                    List<SOPaymentRecord> prepaidRecords = merchantTransactions.Where(s => s.TranType.ToUpper().Equals("WALLETTOPHILOSHOPIC")).GroupBy(s =>
                                                        new
                                                        {
                                                            s.PhiloCardType,
                                                            s.TrxDate,
                                                            s.BeneficiaryAccount,
                                                            s.BeneficiaryName,
                                                            s.Currency,
                                                            s.Country,
                                                            s.DebitAccountNumber,
                                                            s.PurposeOfPaymentCode,
                                                            s.ExecutionDateOfPayment,
                                                            s.MerchantID,
                                                            s.SOID,
                                                            s.LastSOExecutionDate,
                                                            s.SOMinAmount_LimitDays,
                                                            s.isStaticCommission,
                                                            s.isPrepaid
                                                        }).Select(s => new SOPaymentRecord()
                                                    {
                                                        SOID = s.First().SOID,
                                                        PhiloCardType = s.First().PhiloCardType,
                                                        TrxDate = s.First().TrxDate,
                                                        MerchantID = s.First().MerchantID,
                                                        DebitAccountNumber = s.First().DebitAccountNumber,
                                                        BeneficiaryAccount = s.First().BeneficiaryAccount,
                                                        BeneficiaryName = s.First().BeneficiaryName,
                                                        Country = s.First().Country,
                                                        Currency = s.First().Currency,
                                                        PurposeOfPaymentCode = s.First().PurposeOfPaymentCode,
                                                        ExecutionDateOfPayment = s.First().ExecutionDateOfPayment,
                                                        isStaticCommission = s.First().isStaticCommission,
                                                        Amount = s.Sum(p => decimal.Parse(p.Amount)).ToString(),
                                                        Tips = 0,
                                                        TransactionUniqueNumber = s.First().MerchantID +
                                                                                  DateTime.Now.ToString("HHmmssfff"),
                                                        ReceiverPhone = s.First().ReceiverPhone,
                                                        Commission = s.Sum(p => decimal.Parse(p.Amount)) -
                                                                     Math.Round(s.Sum(p => decimal.Parse(p.Amount))
                                                                                * ((decimal) 1 -
                                                                                   s.First().PhiloDiscount /
                                                                                   100)
                                                                         , 2),
                                                        isPrepaid = s.First().isPrepaid,
                                                        isWalletSO = s.First().isWalletSO,
                                                        LastSOExecutionDate = s.First().LastSOExecutionDate,
                                                        SOMinAmount_LimitDays = s.First().SOMinAmount_LimitDays,
                                                        SOType = "EOBD",
                                                        fee = s.Sum(p => p.fee)
                                                    }).ToList();
                                                    // prepaidRecords, built just above from rows whose
                                                    // TranType, upper-cased, equals WALLETTOPHILOSHOPIC,
                                                    // holds one record per card type, transaction date
                                                    // and standing order. Its Commission is the group
                                                    // sum minus that sum times (1 - PhiloDiscount /
                                                    // 100), rounded to two places. For a sum of 100.00
                                                    // and a factor of 0.975, that is 100.00 - 97.50 =
                                                    // 2.50. Math.Round on a decimal rounds halves to
                                                    // even. Tips is reset to 0 and fee is summed. A null
                                                    // TranType, or an Amount that decimal.Parse rejects,
                                                    // throws and ends the tick.
                                                    if (prepaidRecords != null && prepaidRecords.Count > 0)
                                                    {
                                                        // This collapses the per-card, per-day prepaid
                                                        // groups into one record per standing order. The
                                                        // RemoveAll below then drops every wallet-to-shop
                                                        // row, so from here on merchantTransactions holds
                                                        // these merged records in place of all of them.
                                                        List<SOPaymentRecord> prepaidTransacMergedToMerchant =
                                                            prepaidRecords.GroupBy(s => new
                                                            {
                    
                                                                s.BeneficiaryAccount,
                                                                s.BeneficiaryName,
                                                                s.Currency,
                                                                s.Country,
                                                                s.DebitAccountNumber,
                                                                s.PurposeOfPaymentCode,
                                                                s.ExecutionDateOfPayment,
                                                                s.MerchantID,
                                                                s.SOID,
                                                                s.LastSOExecutionDate,
                                                                s.SOMinAmount_LimitDays,
                                                                s.isStaticCommission,
                                                                s.isWalletSO,
                                                                s.isPrepaid
                                                            }).Select(s => new SOPaymentRecord()
                                                            {
                                                                SOID = s.First().SOID,
                                                                MerchantID = s.First().MerchantID,
                                                                DebitAccountNumber = s.First().DebitAccountNumber,
                                                                BeneficiaryAccount = s.First().BeneficiaryAccount,
                                                                BeneficiaryName = s.First().BeneficiaryName,
                                                                Country = s.First().Country,
                                                                Currency = s.First().Currency,
                                                                PurposeOfPaymentCode = s.First().PurposeOfPaymentCode,
                                                                ExecutionDateOfPayment =
                                                                    s.First().ExecutionDateOfPayment,
                                                                isStaticCommission = s.First().isStaticCommission,
                                                                Amount = s.Sum(p => decimal.Parse(p.Amount)).ToString(),
                                                                Tips = 0,
                                                                TransactionUniqueNumber = s.First().MerchantID +
                                                                    DateTime.Now.ToString("HHmmssfff"),
                                                                ReceiverPhone = s.First().ReceiverPhone,
                                                                Commission = s.Sum(p => p.Commission),
                                                                isWalletSO = s.First().isWalletSO,
                                                                isPrepaid = s.First().isPrepaid,
                                                                LastSOExecutionDate = s.First().LastSOExecutionDate,
                                                                SOMinAmount_LimitDays =
                                                                    s.First().SOMinAmount_LimitDays,
                                                                SOType = "EOBD",
                                                                fee = s.Sum(p => p.fee)
                                                            }).ToList();
                                                        //Remove entries with tranType=WalletToPhiloShopic
                                                        //and add the new prepaidTransacMergedToMerchant
                                                        merchantTransactions.RemoveAll(p =>
                                                            p.TranType.ToUpper().Equals("WALLETTOPHILOSHOPIC"));
                                                        // The merged records are appended after the rows
                                                        // that remain. From here on, every row in
                                                        // merchantTransactions is either an original row of
                                                        // another type or one merged prepaid record per
                                                        // standing order.
                                                        merchantTransactions.AddRange(prepaidTransacMergedToMerchant);
                                            
                                                    }

                                                    //Calculate Commission
                                                    Dictionary<String, Decimal> commissionCumulations =
                                                        Global.getInstance("true").getMerchantCommissionCumulation();
                                                    // commissionCumulations maps a merchant id, as text,
                                                    // to its commission total. In the grouping below,
                                                    // Commission is the stored Commission sum when
                                                    // isStaticCommission is true, and 0 when the first
                                                    // row's Commission is 0. Otherwise each row adds
                                                    // Math.Max(Math.Round((Amount - Tips) * rate / 100,
                                                    // 2), 0.01), where rate is the row's Commission, or
                                                    // 0 once the merchant total is above a non-zero
                                                    // CommissionLimit. Rows of 50.00 and 25.00 net of
                                                    // tips at rate 2 give 1.00 + 0.50 = 1.50. Above the
                                                    // limit, each row still costs 0.01.
                                                    if (commissionCumulations != null &&
                                                        commissionCumulations.Count != 0)
                                                    {
                                                        // Groups the rows into one record per standing order
                                                        // and beneficiary, with n as the group's position.
                                                        // Amount is the sum of Amount minus Tips, and Tips
                                                        // holds the tip total, so later sums add tips back
                                                        // after commission. "50.00" with tip 5 plus "30.00"
                                                        // with tip 0 gives Amount "75.00" and Tips 5.
                                                        // TransactionUniqueNumber is MerchantID followed by
                                                        // the time as HHmmssfff, shifted by n milliseconds:
                                                        // merchant 42 at 14:05:09.120 with n = 2 gives
                                                        // 42140509122. A limited row whose merchant is
                                                        // missing from commissionCumulations throws
                                                        // KeyNotFoundException.
                                                        List<SOPaymentRecord> groupedRecords = merchantTransactions
                                                            .GroupBy(pr => new
                                                            {
                                                                pr.BeneficiaryAccount,
                                                                pr.BeneficiaryName,
                                                                pr.Currency,
                                                                pr.Country,
                                                                pr.DebitAccountNumber,
                                                                pr.PurposeOfPaymentCode,
                                                                pr.ExecutionDateOfPayment,
                                                                pr.MerchantID,
                                                                pr.SOID,
                                                                pr.LastSOExecutionDate,
                                                                pr.SOMinAmount_LimitDays,
                                                                pr.isStaticCommission,
                                                                pr.isWalletSO,
                                                                pr.isPrepaid
                                                            })
                                                            .Select((pr, n) => new SOPaymentRecord()
                                                            {
                                                                SOID = pr.First().SOID,
                                                                MerchantID = pr.First().MerchantID,
                                                                DebitAccountNumber = pr.First().DebitAccountNumber,
                                                                BeneficiaryAccount = pr.First().BeneficiaryAccount,
                                                                BeneficiaryName = pr.First().BeneficiaryName,
                                                                Country = pr.First().Country,
                                                                Currency = pr.First().Currency,
                                                                PurposeOfPaymentCode = pr.First().PurposeOfPaymentCode,
                                                                ExecutionDateOfPayment =
                                                                    pr.First().ExecutionDateOfPayment,
                                                                isStaticCommission = pr.First().isStaticCommission,
                                                                Amount = pr.Sum(p => decimal.Parse(p.Amount) - p.Tips)
                                                                    .ToString(),
                                                                Tips = pr.Sum(p => p.Tips),
                                                                TransactionUniqueNumber = pr.First().MerchantID +
                                                                    DateTime.Now.AddMilliseconds(n).ToString("HHmmssfff"),
                                                                ReceiverPhone = pr.First().ReceiverPhone,
                                                                Commission = pr.First().isStaticCommission == true 
                                                                    ? pr.Sum(p => p.Commission) : (pr.First().Commission) == 0 
                                                                    ? 0 : pr.Sum(p => 
                                                                        Math.Max(Math.Round((decimal.Parse(p.Amount) - p.Tips) * ((p.CommissionLimit == 0 ? p.Commission : ((commissionCumulations[p.MerchantID.ToString()]) > p.CommissionLimit ? 0 : p.Commission))/100), 2), (decimal).01)),
                                                                isWalletSO = pr.First().isWalletSO,
                                                                isPrepaid = pr.First().isPrepaid,
                                                                LastSOExecutionDate = pr.First().LastSOExecutionDate,
                                                                SOMinAmount_LimitDays =
                                                                    pr.First().SOMinAmount_LimitDays,
                                                                SOType = "EOBD",
                                                                TranType = pr.First().TranType,
                                                                fee = pr.Sum(p => p.fee)
                                                            }).ToList();
                                                        //FILTER THOSE LESS THAN SOMIN 
                                                        Dictionary<String, Decimal> SOMinAmounts =
                                                            Global.getInstance("true").getSOMinAmounts();
                                                        // A null or empty SOMinAmounts map stops the batch
                                                        // before any record is settled. The map is keyed by
                                                        // merchant id text, like commissionCumulations.
                                                        if (SOMinAmounts != null && SOMinAmounts.Count != 0)
                                                        {
                                                            // A record is kept when Amount - Commission + Tips
                                                            // reaches the merchant's minimum, or when
                                                            // LastSOExecutionDate plus SOMinAmount_LimitDays is
                                                            // not later than now; fee plays no part. 75.00 -
                                                            // 1.50 + 5 = 78.50 against a minimum of 100 is
                                                            // dropped, unless, for instance, the last run was
                                                            // ten days ago with a seven-day limit. The minimum
                                                            // is looked up first, so a merchant missing from
                                                            // SOMinAmounts throws even when the date test would
                                                            // pass. Dropped records get no status, counter or
                                                            // notification here.
                                                            groupedRecords = groupedRecords
                                                                .Where(r => ((decimal.Parse(r.Amount) - r.Commission +
                                                                              r.Tips) >=
                                                                             SOMinAmounts[r.MerchantID.ToString()]) ||
                                                                            (r.LastSOExecutionDate
                                                                                 .AddDays(r.SOMinAmount_LimitDays) <=
                                                                             DateTime.Now))
                                                                .ToList();
                                                            // isError is still false on every path that reaches
                                                            // this line, so the block always runs.
                                                            if (!isError)
                                                            {
                                                                decimal totalAmount = groupedRecords
                                                                    .Select(r =>
                                                                        decimal.Parse(r.Amount) - r.Commission -
                                                                        r.fee + r.Tips).Sum();
                                                                int totalNbrOfRecords = groupedRecords.Count;
                                                                // firstStandingOrder and the three variables after
                                                                // it describe one record's outcome and are reset at
                                                                // the top of each loop pass. The flags and counters
                                                                // declared after them span the whole batch and feed
                                                                // the summary after the loop.
                                                                StandingOrder firstStandingOrder = null;
                                                                Boolean isFirstStandingOrderCaught = false;
                                                                string firstStandingOrderErrorMessage = "";
                                                                string SuccessInfoMessage = "";
                                                                int i = 0;
                                                                // isEOBDTran becomes true once any record passes the
                                                                // business-day test, and only then is a summary
                                                                // mailed or logged. isEOBDExecuted starts true, and
                                                                // any record that fails or is left pending sets it
                                                                // to false.
                                                                Boolean isEOBDTran = false;
                                                                Boolean isEOBDExecuted = true;
                                                                // Each counter matches one line of the summary text.
                                                                // A completed record whose push to SO history failed
                                                                // counts both as executed and as a DB error. Records
                                                                // stopped by a non-business day add to no counter.
                                                                int nbrExecuted = 0;
                                                                int nbrPending = 0;
                                                                int nbrAPIError = 0;
                                                                int nbrAPISubmitError = 0;
                                                                int nbrSubmitProcessError = 0;
                                                                int nbrDBError = 0;
                                                                int nbrWalletSOIBANError = 0;
                                                                int nbrReturnStatusError = 0;

                                                                // Records are settled one at a time, in list order.
                                                                // Each pass ends either with a SUCCESS log or with
                                                                // an ERROR log plus a back-office notification,
                                                                // depending on isFirstStandingOrderCaught.
                                                                for (i = 0; i < groupedRecords.Count; i++)
                                                                {
                                                                    firstStandingOrder = null;
                                                                    isFirstStandingOrderCaught = false;
                                                                    firstStandingOrderErrorMessage = "";
                                                                    SuccessInfoMessage = "";
                                                                    //GET BIC
                                                                    string bicAndName = Global.getInstance("")
                                                                        .getBICFromIBAN(groupedRecords[i].BeneficiaryAccount,
                                                                            groupedRecords[i].Amount);
                                                                    // getBICFromIBAN receives the beneficiary account
                                                                    // and the record's Amount text. A null or empty
                                                                    // answer counts as a DB error with the message
                                                                    // "bicandname empty", and the loop moves on to the
                                                                    // next record.
                                                                    if (!string.IsNullOrEmpty(bicAndName))
                                                                    {
                                                                        // The BIC lookup result must hold at least three
                                                                        // comma-separated fields: BIC, bank name and
                                                                        // charging option. With fewer, such as "error", the
                                                                        // record counts as having an empty BIC.
                                                                        string[] arrBICNameCharging = bicAndName.Split(new string[] { "," }, StringSplitOptions.None);
                                                                        // All three fields must exist and the first two must
                                                                        // be non-empty, while the charging option may be
                                                                        // empty. For "B1,Bank A,C1", the record gets B1 as
                                                                        // both BankBIC and BeneficiaryBank, Bank A as
                                                                        // BankName and C1 as ChargingOption. Any fields
                                                                        // after the third are ignored.
                                                                        if (arrBICNameCharging.Length > 2 && !string.IsNullOrEmpty(arrBICNameCharging[0]) && !string.IsNullOrEmpty(arrBICNameCharging[1]))
                                                                        {
                                                                            groupedRecords[i].BankBIC = arrBICNameCharging[0];
                                                                            groupedRecords[i].BeneficiaryBank = arrBICNameCharging[0];
                                                                            groupedRecords[i].BankName = arrBICNameCharging[1];
                                                                            groupedRecords[i].ChargingOption = arrBICNameCharging[2];
                                                                            // A transfer is internal when the bank name contains
                                                                            // ASTRO in any letter case, and external otherwise.
                                                                            // isETb is always the negation of isIBT.
                                                                            Boolean isIBT = groupedRecords[i].BankName.ToUpper().Contains("ASTRO");
                                                                            Boolean isETb = !groupedRecords[i].BankName.ToUpper().Contains("ASTRO");
                                                                            // ExtTrsfTime is read as a cutoff hour that is
                                                                            // included: with "15", an external transfer may run
                                                                            // at 15:59 but not at 16:00. A non-numeric value
                                                                            // makes int.Parse throw, and the tick ends in the
                                                                            // catch.
                                                                            Boolean isReconciliationTime = DateTime.Now.Hour <= int.Parse(Global.getInstance("true").ExtTrsfTime);
                                                                            Boolean isBusinessDay = Global.getInstance("true").IsBusinessDay(DateTime.Now);
                                                                            // A record goes on to settlement on a business day,
                                                                            // or on any day when the beneficiary name contains
                                                                            // CSCBANK in any letter case. Otherwise only the
                                                                            // not-a-business-day log below is written. No
                                                                            // counter, flag or notification changes, and the
                                                                            // pass ends in the SUCCESS log with an empty
                                                                            // message.
                                                                            if (Global.getInstance("true").IsBusinessDay(DateTime.Now) || (groupedRecords[i].BeneficiaryName.ToUpper().Contains("CSCBANK")))
                                                                            {
                                                                                isEOBDTran = true;
                                                                                // Internal transfers run at any hour once past the
                                                                                // test above. External ones also need a business day
                                                                                // and the cutoff hour. So on a non-business day, a
                                                                                // CSCBANK record with an external bank is counted as
                                                                                // pending.
                                                                                if (isIBT || (isETb && isReconciliationTime && isBusinessDay))
                                                                                {
                                                                                    // Matches the original rows behind this record by
                                                                                    // MerchantID, by SOID and by beneficiary account,
                                                                                    // compared after trimming and lower-casing. The
                                                                                    // predicate reads groupedRecords[i] through the
                                                                                    // captured loop variable. This works because FindAll
                                                                                    // runs at once, before i changes.
                                                                                    Predicate<SOPaymentRecord> tran = p =>
                                                                                        p.MerchantID ==
                                                                                        groupedRecords[i].MerchantID &&
                                                                                        p.SOID == groupedRecords[i].SOID &&
                                                                                        p.BeneficiaryAccount.ToLower()
                                                                                            .Trim().Equals(groupedRecords[i].BeneficiaryAccount.ToLower().Trim());
                                                                                    // groupedRecordsInitial is the copy of the history
                                                                                    // list made before the prepaid rows were merged and
                                                                                    // removed, so prepaid standing orders still find
                                                                                    // their separate wallet-to-shop rows here. The copy
                                                                                    // is a new list that holds the same record objects.
                                                                                    List<SOPaymentRecord> tranTransimIDS = groupedRecordsInitial.FindAll(tran);
                                                                                    string lstTransimidS = "";
                                                                                    // Joins the matched rows' TransactionUniqueNumber
                                                                                    // values with commas. For rows T1, T2 and T3, the
                                                                                    // loop builds "T1,T2,T3," and TrimEnd removes the
                                                                                    // trailing comma. With no match, the result is an
                                                                                    // empty string.
                                                                                    foreach (SOPaymentRecord t in tranTransimIDS)
                                                                                    {
                                                                                        lstTransimidS = lstTransimidS + t.TransactionUniqueNumber + ",";
                                                                                        //Also Send comma seperated transactionunique numbers mapped to SO
                                                                                    }
                                                                                    // MapToTrans goes with the record into the
                                                                                    // settlement calls. It is reused for the SO report,
                                                                                    // for the StandingOrder and for the reconciliation
                                                                                    // status update, so all of them refer to the same
                                                                                    // list of ids.
                                                                                    groupedRecords[i].MapToTrans = lstTransimidS.TrimEnd(',');

                                        
                                                                                    // reconciliationStatus stays empty when no branch
                                                                                    // below sets it, for example when the wallet balance
                                                                                    // text lacks the !#! separator. An empty status
                                                                                    // fails every test after settlement, so it is
                                                                                    // counted as an initiation API error with an empty
                                                                                    // message.
                                                                                    string reconciliationStatus = "";
                                                                                    // The settlement path is chosen in this order:
                                                                                    // prepaid, then wallet, then bank payment. A record
                                                                                    // flagged both prepaid and wallet therefore takes
                                                                                    // the prepaid path.
                                                                                    if (groupedRecords[i].isPrepaid)
                                                                                    {
                                                                                        // When this tick built prepaid groups, the call
                                                                                        // receives the record's Commission and its net
                                                                                        // amount. Otherwise both go in as zero.
                                                                                        if (prepaidRecords != null && prepaidRecords.Count > 0)
                                                                                        {
                                                                                            // The net amount is Amount - Commission - fee +
                                                                                            // Tips, the same formula used for the wallet limit
                                                                                            // check and the StandingOrder total. Amount "75.00",
                                                                                            // Commission 1.50, fee 0.50 and Tips 5 give 78.00.
                                                                                            decimal correctAmunt = decimal
                                                                                                    .Parse(groupedRecords[i]
                                                                                                        .Amount) -
                                                                                                groupedRecords[i]
                                                                                                    .Commission -
                                                                                                groupedRecords[i].fee +
                                                                                                groupedRecords[i].Tips;
                                                                                            // With tracing on, logs Amount, Commission and Tips
                                                                                            // for this record. fee is also subtracted from the
                                                                                            // net amount but is not in this line.
                                                                                            if (Global.getInstance("").isTrace)
                                                                                            {
                                                                                                Global.getInstance("").Log("EOBDProcess", "INFO","Amount: " + decimal.Parse(groupedRecords[i].Amount)
                                                                                                                                                 + ", Commission: " + groupedRecords[i].Commission + ",Tips: " + groupedRecords[i].Tips, DateTime.Now);
                                                                                            }

                                                                                            // The third argument is the number of original rows
                                                                                            // mapped to the record. FindAll returns an empty
                                                                                            // list, not null, when nothing matches, so the Count
                                                                                            // side of the test is always taken.
                                                                                            reconciliationStatus =
                                                                                            Global.getInstance("true")
                                                                                                .reconcilePrepaidSO(
                                                                                                    groupedRecords[i],
                                                                                                    "EOBD",
                                                                                                    tranTransimIDS == null
                                                                                                        ? 0
                                                                                                        : tranTransimIDS
                                                                                                            .Count,
                                                                                                    "",groupedRecords[i].Commission, correctAmunt);
                                                                                        }
                                        
                                                                                        else
                                                                                        {
                                                                                            // Reached when the record is flagged isPrepaid
                                                                                            // although this tick built no prepaid groups.
                                                                                            // Commission and net amount go in as zero.
                                                                                            reconciliationStatus =
                                                                                                Global.getInstance("true")
                                                                                                    .reconcilePrepaidSO(
                                                                                                        groupedRecords[i],
                                                                                                        "EOBD",
                                                                                                        tranTransimIDS == null
                                                                                                            ? 0
                                                                                                            : tranTransimIDS.Count,
                                                                                                        "",decimal.Zero, decimal.Zero);
                                                                                        }


                                                                                        // Here a status counts as reconciled when, trimmed
                                                                                        // and upper-cased, it ends with SUCCESS. The outcome
                                                                                        // test after settlement needs the whole status,
                                                                                        // upper-cased but not trimmed, to equal SUCCESS. So
                                                                                        // a status such as "Prepaid SUCCESS" sends the
                                                                                        // report here but is then counted among the
                                                                                        // initiation API errors.
                                                                                        if (reconciliationStatus.ToUpper()
                                                                                            .Trim().EndsWith("SUCCESS"))
                                                                                        {
                                                                                            bool isIxriRioCommission =
                                                                                                groupedRecords[i].fee >
                                                                                                Decimal.Zero;
                                                                                            // Sends a report for the mapped ids and the bank
                                                                                            // name. Only the exact reply "Sent" counts as
                                                                                            // delivered. Any other reply, including null, logs a
                                                                                            // warning and mails emailsToAlert. The report result
                                                                                            // changes neither reconciliationStatus nor any
                                                                                            // counter.
                                                                                            string SOReportStatus = Global
                                                                                                .getInstance("true")
                                                                                                .sendSOReport(
                                                                                                    groupedRecords[i]
                                                                                                        .MapToTrans,
                                                                                                    "MapToTrans",
                                                                                                    groupedRecords[i]
                                                                                                        .BankName, ""); //Email to accounting team , eg: TransimIDs 12121[,12122, 43212]112233 reconciled                                                         
                                                                                            if (!string.IsNullOrEmpty(
                                                                                                    SOReportStatus) &&
                                                                                                SOReportStatus.Equals(
                                                                                                    "Sent"))
                                                                                            {
                                                                                                Global.getInstance("true")
                                                                                                    .Log("RecPROCESS",
                                                                                                        "SUCCESS",
                                                                                                        "TransimIDs " +
                                                                                                        groupedRecords[i]
                                                                                                            .MapToTrans +
                                                                                                        " reconciled, Report Status : " +
                                                                                                        SOReportStatus,
                                                                                                        DateTime.Now);
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                Global.getInstance("true")
                                                                                                    .Log("RecPROCESS",
                                                                                                        "WARNING", "TransimIDs " +
                                                                                                                   groupedRecords[i]
                                                                                                                       .MapToTrans +
                                                                                                                   " reconciled, Report Status : " +
                                                                                                                   SOReportStatus,
                                                                                                        DateTime.Now);
                                                                                                // This mail goes to Global's emailsToAlert under the
                                                                                                // subject "SOReport not sent". The record still goes
                                                                                                // through the outcome tests with its reconciliation
                                                                                                // status unchanged.
                                                                                                Global.getInstance("true")
                                                                                                    .SendNewMailReport(
                                                                                                        Global.getInstance(
                                                                                                            "true").emailsToAlert,
                                                                                                        "SOReport not sent",
                                                                                                        "TransimIDs " +
                                                                                                        groupedRecords[i]
                                                                                                            .MapToTrans +
                                                                                                        " Report Status : " +
                                                                                                        SOReportStatus);
                                                                                            }
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            // A status that does not end in SUCCESS is logged
                                                                                            // and mailed here. The same status then reaches the
                                                                                            // failure branch after settlement, where it becomes
                                                                                            // the error message and is logged and notified
                                                                                            // again.
                                                                                            Global.getInstance("true")
                                                                                                .Log("RecPROCESS",
                                                                                                    "WARNING", "TransimIDs " +
                                                                                                               groupedRecords[i]
                                                                                                                   .MapToTrans +
                                                                                                               " reconciliationStatus: " +
                                                                                                               reconciliationStatus,
                                                                                                    DateTime.Now);
                                                                                            Global.getInstance("true")
                                                                                                .SendNewMailReport(
                                                                                                    Global.getInstance(
                                                                                                        "true").emailsToAlert,
                                                                                                    "SO Not Reconciled",
                                                                                                    "TransimIDs " +
                                                                                                    groupedRecords[i]
                                                                                                        .MapToTrans +
                                                                                                    " reconciliationStatus: " +
                                                                                                    reconciliationStatus);
                                                                                        }

                                                                                    }
                                                                                    else if (groupedRecords[i].isWalletSO)
                                                                                    {
                                                                                        // Looks the wallet up with user id 0 and the
                                                                                        // beneficiary account passed through
                                                                                        // encDec.AesEncryptString. Only a wallet with a
                                                                                        // non-zero MaxBalanceAmount is settled. A null
                                                                                        // wallet or a zero maximum sets the "Couldnt get
                                                                                        // user wallet details" status.
                                                                                        Wallet walletDetails =
                                                                                            Global.getInstance("true")
                                                                                                .getUserWalletByUserIDOrIBAN(
                                                                                                    0,
                                                                                                    encDec.AesEncryptString(
                                                                                                        groupedRecords[i]
                                                                                                            .BeneficiaryAccount,
                                                                                                        ""));
                                                                                        if (walletDetails != null &&
                                                                                            walletDetails.MaxBalanceAmount !=
                                                                                            Decimal.Zero)
                                                                                        {
                                                                                            // getUserBalance returns a single string. Only text
                                                                                            // containing !#! is read further; otherwise the
                                                                                            // status stays empty and the record ends as an
                                                                                            // initiation API error.
                                                                                            string balance =
                                                                                                Global.getInstance("")
                                                                                                    .getUserBalance(
                                                                                                        walletDetails.UserID);
                                                                                            if (!string.IsNullOrEmpty(balance) &&
                                                                                                balance.Contains("!#!"))
                                                                                            {
                                                                                                // The text is split into balance, daily total and
                                                                                                // monthly total: "120.50!#!30!#!200" gives 120.50,
                                                                                                // 30 and 200. With only one !#!, there is no third
                                                                                                // part, so arrBalance[2] throws
                                                                                                // IndexOutOfRangeException and the tick ends in the
                                                                                                // catch.
                                                                                                string[] arrBalance =
                                                                                                    balance.Split(
                                                                                                        new string[]
                                                                                                            {"!#!"},
                                                                                                        StringSplitOptions
                                                                                                            .None);
                                                                                                bool
                                                                                                    isParsedUserBalanceAmount =
                                                                                                        Decimal.TryParse(
                                                                                                            arrBalance[0],
                                                                                                            out decimal
                                                                                                                UserBalanceAmount);
                                                                                                bool
                                                                                                    isParsedDailyTotalAmount =
                                                                                                        Decimal.TryParse(
                                                                                                            arrBalance[1],
                                                                                                            out decimal
                                                                                                                DailyTotalAmount);
                                                                                                bool
                                                                                                    isParsedMonthlyTotalAmount =
                                                                                                        Decimal.TryParse(
                                                                                                            arrBalance[2],
                                                                                                            out decimal
                                                                                                                MonthlyTotalAmount);
                                                                                                // All three parts must parse with Decimal.TryParse,
                                                                                                // which uses the current culture. The parsed values
                                                                                                // are not compared here. The limit decision is left
                                                                                                // to CheckReceiverLimit, and a failed parse sets the
                                                                                                // "Couldnt get user balance" status.
                                                                                                if (isParsedUserBalanceAmount &&
                                                                                                    isParsedDailyTotalAmount &&
                                                                                                    isParsedMonthlyTotalAmount)
                                                                                                {
                                                                                                    // Asks whether the wallet owner may receive the
                                                                                                    // record's net amount as a MerchantToWallet credit.
                                                                                                    // The reply is compared after Trim and ToUpper, so
                                                                                                    // "LimitOK" and " LIMITOK " both select the same
                                                                                                    // case.
                                                                                                    string limitsOK = Global
                                                                                                        .getInstance("")
                                                                                                        .CheckReceiverLimit(
                                                                                                            "MerchantToWallet",
                                                                                                            walletDetails
                                                                                                                .UserID,
                                                                                                            decimal.Parse(
                                                                                                                groupedRecords[
                                                                                                                        i]
                                                                                                                    .Amount)
                                                                                                            -
                                                                                                            groupedRecords[
                                                                                                                    i]
                                                                                                                .Commission -
                                                                                                            groupedRecords[
                                                                                                                    i]
                                                                                                                .fee +
                                                                                                            groupedRecords[
                                                                                                                    i]
                                                                                                                .Tips);
                                                                                                    // A null or empty reply sets the "Couldnt check
                                                                                                    // limits" status without a mail. An unknown
                                                                                                    // non-empty reply takes the default case, which
                                                                                                    // mails before setting the same status.
                                                                                                    if (!string.IsNullOrEmpty(
                                                                                                        limitsOK))
                                                                                                    {
                                                                                                        switch (limitsOK
                                                                                                            .Trim()
                                                                                                            .ToUpper())
                                                                                                        {
                                                                                                            // A full wallet only sets a status and sends a mail.
                                                                                                            // No money moves, and the status later counts as an
                                                                                                            // initiation API error.
                                                                                                            case "MAXBALANCEREACHED":
                                                                                                            {
                                                                                                                reconciliationStatus =
                                                                                                                    "MerchantID " +
                                                                                                                    groupedRecords[i]
                                                                                                                        .MerchantID +
                                                                                                                    " reached max balance";
                                                                                                                Global.getInstance(
                                                                                                                        "true")
                                                                                                                    .SendNewMailReport(
                                                                                                                        Global.getInstance(
                                                                                                                            "true")
                                                                                                                            .emailsToAlert,
                                                                                                                        "WalletSO MaxBalance Reached",
                                                                                                                        "Merchant ID " +
                                                                                                                        groupedRecords[
                                                                                                                                i]
                                                                                                                            .MerchantID +
                                                                                                                        " reached his maximum allowed balance. SO Wallet of EUR " +
                                                                                                                        groupedRecords[
                                                                                                                                i]
                                                                                                                            .Amount +
                                                                                                                        " will not be executed");
                                                                                                                break;
                                                                                                            }
                                                                                                            // The three limit cases share one body. Replace runs
                                                                                                            // on the raw reply and is case-sensitive:
                                                                                                            // "DAILYLIMITREACHED" leaves DAILYLIMIT in the
                                                                                                            // status, while "DailyLimitReached" stays as it is.
                                                                                                            // The status text starts with UserID but carries the
                                                                                                            // MerchantID.
                                                                                                            case "MONTHLYLIMITREACHED":
                                                                                                            case "WEEKLYLIMITREACHED":
                                                                                                            case "DAILYLIMITREACHED":
                                                                                                            {
                                                                                                                reconciliationStatus =
                                                                                                                    "UserID " +
                                                                                                                    groupedRecords[
                                                                                                                            i]
                                                                                                                        .MerchantID +
                                                                                                                    " reached " +
                                                                                                                    limitsOK.Replace(
                                                                                                                        "REACHED",
                                                                                                                        "");
                                                                                                                Global.getInstance(
                                                                                                                        "true")
                                                                                                                    .SendNewMailReport(
                                                                                                                        Global.getInstance(
                                                                                                                            "true")
                                                                                                                            .emailsToAlert,
                                                                                                                        "WalletSO Limit Reached",
                                                                                                                        "Merchant ID " +
                                                                                                                        groupedRecords[
                                                                                                                                i]
                                                                                                                            .MerchantID +
                                                                                                                        ", " +
                                                                                                                        limitsOK +
                                                                                                                        ". SO Wallet of EUR " +
                                                                                                                        groupedRecords[
                                                                                                                                i]
                                                                                                                            .Amount +
                                                                                                                        " will not be executed");
                                                                                                                break;
                                                                                                            }
                                                                                                            // Only this case moves money. reconcileWalletSO
                                                                                                            // receives the record, the wallet's UserID, FullName
                                                                                                            // and MobileNo, and the number of mapped rows. Its
                                                                                                            // return value goes through the same outcome tests
                                                                                                            // as the other paths.
                                                                                                            case "LIMITOK":
                                                                                                            {
                                                                                                                //Insert Debit  if message is limitOK
                                                                                                                reconciliationStatus =
                                                                                                                    Global
                                                                                                                        .getInstance(
                                                                                                                            "true")
                                                                                                                        .reconcileWalletSO(
                                                                                                                            groupedRecords[
                                                                                                                                i],
                                                                                                                            walletDetails
                                                                                                                                .UserID,
                                                                                                                            "EOBD",
                                                                                                                            walletDetails
                                                                                                                                .FullName,
                                                                                                                            walletDetails
                                                                                                                                .MobileNo,
                                                                                                                            tranTransimIDS ==
                                                                                                                            null
                                                                                                                                ? 0
                                                                                                                                : tranTransimIDS
                                                                                                                                    .Count,
                                                                                                                            "");
                                                                                                                break;
                                                                                                            }
                                                                                                            // Any other reply is mailed together with the
                                                                                                            // wallet's UserID and the net amount, and the record
                                                                                                            // gets the "Couldnt check limits" status.
                                                                                                            default:
                                                                                                            {
                                                                                                                Global
                                                                                                                    .getInstance(
                                                                                                                        "")
                                                                                                                    .SendNewMailReport(
                                                                                                                        Global
                                                                                                                            .getInstance(
                                                                                                                                "")
                                                                                                                            .emailsToAlert,
                                                                                                                        "CheckReceiverLimit",
                                                                                                                        "Returned :" +
                                                                                                                        limitsOK +
                                                                                                                        " for Type: MerchantToWallet, UserID:" +
                                                                                                                        walletDetails
                                                                                                                            .UserID +
                                                                                                                        ", CrAmount" +
                                                                                                                        (decimal.Parse(
                                                                                                                             groupedRecords[
                                                                                                                                     i]
                                                                                                                                 .Amount)
                                                                                                                         -
                                                                                                                         groupedRecords[
                                                                                                                                 i]
                                                                                                                             .Commission -
                                                                                                                         groupedRecords[
                                                                                                                                 i]
                                                                                                                             .fee +
                                                                                                                         groupedRecords[
                                                                                                                                 i]
                                                                                                                             .Tips));
                                                                                                                reconciliationStatus =
                                                                                                                    "MerchantID  " +
                                                                                                                    groupedRecords[i]
                                                                                                                        .MerchantID +
                                                                                                                    ", Couldnt check limits";
                                                                                                                break;
                                                                                                            }
                                                                                                        }
                                                                                                    }
                                                                                                    else
                                                                                                    {
                                                                                                        reconciliationStatus =
                                                                                                            "MerchantID  " +
                                                                                                            groupedRecords[i]
                                                                                                                .MerchantID +
                                                                                                            ", Couldnt check limits";
                                                                                                    }

                                                                                                }
                                                                                                else
                                                                                                {
                                                                                                    reconciliationStatus =
                                                                                                        "MerchantID " +
                                                                                                        groupedRecords[i]
                                                                                                            .MerchantID +
                                                                                                        ", Couldnt get user balance";
                                                                                                }

                                                                                            }
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            reconciliationStatus =
                                                                                                "MerchantID " +
                                                                                                groupedRecords[i]
                                                                                                    .MerchantID +
                                                                                                ", Couldnt get user wallet details";
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // Bank-payment path. The IXRIRIOAccountNo held by
                                                                                        // Global is decrypted, and its last ten characters
                                                                                        // are compared with the last ten of the beneficiary
                                                                                        // account. Equal endings make the record
                                                                                        // ERRORWALLETIBAN, and no payment is started.
                                                                                        // Substring throws ArgumentOutOfRangeException when
                                                                                        // either string is shorter than ten characters,
                                                                                        // which ends the tick in the catch.
                                                                                        string checkIxriRioAccNo =
                                                                                            encDec.AesDecryptString(
                                                                                                Global.getInstance("true")
                                                                                                    .IXRIRIOAccountNo,
                                                                                                "");
                                                                                        if (!(checkIxriRioAccNo.Substring(
                                                                                                checkIxriRioAccNo.Length -
                                                                                                10)).Equals(groupedRecords[i]
                                                                                            .BeneficiaryAccount.Substring(
                                                                                                groupedRecords[i]
                                                                                                    .BeneficiaryAccount
                                                                                                    .Length - 10)))
                                                                                        {
                                                                                            //initiating payment to Bank ETB Or IBT
                                                                                            reconciliationStatus =
                                                                                                Global.getInstance("true")
                                                                                                    .initiatePayment(
                                                                                                        groupedRecords[i],
                                                                                                        "EOBD");
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            // This status is counted in nbrWalletSOIBANError and
                                                                                            // reported with a fixed message in place of the
                                                                                            // status text.
                                                                                            reconciliationStatus = "ERRORWALLETIBAN";
                                                                                        }
                        
                                                                                    }

                                                                                    // Three statuses go on to bookkeeping: one that
                                                                                    // contains "Payment Initiation And Submission
                                                                                    // Completed", and one that equals SUBMIT API ERROR
                                                                                    // or SUCCESS after upper-casing. Every other status
                                                                                    // goes to the failure branch, including the wallet
                                                                                    // limit messages and the failed reconciliation
                                                                                    // texts.
                                                                                    if (reconciliationStatus.Contains(
                                                                                            "Payment Initiation And Submission Completed") ||
                                                                                        reconciliationStatus.ToUpper()
                                                                                            .Equals("SUBMIT API ERROR") ||
                                                                                        reconciliationStatus.ToUpper()
                                                                                            .Equals("SUCCESS"))
                                                                                    {
                                                                                        // All three results start as "true". A SUCCESS
                                                                                        // status skips the StandingOrder block below, so it
                                                                                        // is counted as executed with a message that reports
                                                                                        // true for both updates, even though neither update
                                                                                        // ran for it here.
                                                                                        string pushingSOSuccess = "true";
                                                                                        string updateLastSoDAteSuccess = "true";
                                                                                        string updateTransactionReconciliationStatus = "true";
                    
                                                                                        // The completion text and SUBMIT API ERROR both lead
                                                                                        // to a stored StandingOrder, whichever path produced
                                                                                        // them. A plain SUCCESS skips this block.
                                                                                        if (reconciliationStatus.Contains(
                                                                                                "Payment Initiation And Submission Completed") ||
                                                                                            reconciliationStatus
                                                                                                .ToUpper()
                                                                                                .Equals("SUBMIT API ERROR"))
                                                                                        {
                                                                                            // The StandingOrder mirrors the grouped record.
                                                                                            // TotalAmount is the net amount, Amount - Commission
                                                                                            // - fee + Tips. TotalFee and TotalCommission copy
                                                                                            // the record's fee and Commission, and MapToTrans
                                                                                            // and TotalNbrOfRecords describe the mapped original
                                                                                            // rows. SOUniqueNumber reuses the record's
                                                                                            // TransactionUniqueNumber, which is also quoted in
                                                                                            // the code 5 SMS below. XLSFilePath is left empty.
                                                                                            firstStandingOrder =
                                                                                                new StandingOrder();
                                                                                            firstStandingOrder.IBAN =
                                                                                                groupedRecords[i]
                                                                                                    .BeneficiaryAccount;
                                                                                            firstStandingOrder.MerchantID =
                                                                                                groupedRecords[i]
                                                                                                    .MerchantID;
                                                                                            firstStandingOrder.MerchantSOID =
                                                                                                groupedRecords[i].SOID;
                                                                                            firstStandingOrder.SOType =
                                                                                                "EOBD";
                                                                                            firstStandingOrder
                                                                                                    .XLSFilePath =
                                                                                                ""; //Excel file
                                                                                            firstStandingOrder
                                                                                                    .TotalAmount =
                                                                                                decimal.Parse(
                                                                                                    groupedRecords[i]
                                                                                                        .Amount) -
                                                                                                groupedRecords[i]
                                                                                                    .Commission -
                                                                                                groupedRecords[i].fee +
                                                                                                groupedRecords[i].Tips;
                                                                                            firstStandingOrder
                                                                                                    .TotalFee =
                                                                                                groupedRecords[i].fee;
                                                                                            firstStandingOrder
                                                                                                    .MapToTrans =
                                                                                                lstTransimidS.TrimEnd(
                                                                                                    ',');
                                                                                            firstStandingOrder
                                                                                                    .TotalCommission =
                                                                                                groupedRecords[i]
                                                                                                    .Commission;
                                                                                            firstStandingOrder
                                                                                                    .TotalNbrOfRecords =
                                                                                                tranTransimIDS == null
                                                                                                    ? 0
                                                                                                    : tranTransimIDS
                                                                                                        .Count;
                                                                                            firstStandingOrder
                                                                                                    .SOUniqueNumber =
                                                                                                groupedRecords[i]
                                                                                                    .TransactionUniqueNumber;
                                                                                            // Only a reply of "true", after Trim and ToLower,
                                                                                            // leads to the two updates below. Any other reply
                                                                                            // skips both, so their variables keep their "true"
                                                                                            // defaults. A null reply makes Trim throw and ends
                                                                                            // the tick.
                                                                                            pushingSOSuccess =
                                                                                                Global.getInstance("true")
                                                                                                    .pushStandingOrder(
                                                                                                        firstStandingOrder);
                                                                                            //STORE PUSH SO BUT CHECK RETURN VALUES
                                                                                            if (pushingSOSuccess.Trim()
                                                                                                .ToLower()
                                                                                                .Equals("true"))
                                                                                            {
                                                                                                // A failed last-SO-date update, shown by a null,
                                                                                                // empty, false or error reply, is only logged. The
                                                                                                // standing order still counts as executed or
                                                                                                // submitted.
                                                                                                updateLastSoDAteSuccess = Global
                                                                                                    .getInstance("true")
                                                                                                    .updateMerchantLastSODate(
                                                                                                        firstStandingOrder
                                                                                                            .MerchantID);
                                                                                                if (string.IsNullOrEmpty(
                                                                                                        updateLastSoDAteSuccess) ||
                                                                                                    updateLastSoDAteSuccess
                                                                                                        .Trim()
                                                                                                        .ToLower()
                                                                                                        .Equals("false") ||
                                                                                                    updateLastSoDAteSuccess
                                                                                                        .Trim()
                                                                                                        .ToLower()
                                                                                                        .Equals("error"))
                                                                                                {
                                                                                                    Global.getInstance(
                                                                                                            "true")
                                                                                                        .Log("EOBDPROCESS",
                                                                                                            "WARNING",
                                                                                                            "Failed to update lastSODate  for merchant id : " +
                                                                                                            firstStandingOrder
                                                                                                                .MerchantID +
                                                                                                            ". Check Why Could not update",
                                                                                                            DateTime.Now);
                                                                                                }

                                                                                                // The mapped transaction ids are flagged in one call
                                                                                                // for the whole comma-separated list: code 5 after
                                                                                                // SUBMIT API ERROR, and code 1 otherwise.
                                                                                                if (reconciliationStatus
                                                                                                    .ToUpper()
                                                                                                    .Equals(
                                                                                                        "SUBMIT API ERROR"))
                                                                                                {
                                                                                                    updateTransactionReconciliationStatus =
                                                                                                        Global.getInstance(
                                                                                                                "true")
                                                                                                            .updateTransactionReconciliationStatus(
                                                                                                                lstTransimidS
                                                                                                                    .TrimEnd(
                                                                                                                        ','),
                                                                                                                5);
                                                                                                    // For code 5, any reply other than true, after
                                                                                                    // trimming and lower-casing, also sends an SMS to
                                                                                                    // mobileNbrsToAlert naming the SOUniqueNumber and
                                                                                                    // the status. The warning log below then runs as
                                                                                                    // well when the reply is empty, false or error.
                                                                                                    if (!updateTransactionReconciliationStatus
                                                                                                            .Trim()
                                                                                                            .ToLower()
                                                                                                            .Equals(
                                                                                                                "true"))
                                                                                                    {
                                                                                                        Global.getInstance(
                                                                                                                "")
                                                                                                            .SendDirectSMS(
                                                                                                                Global.getInstance(
                                                                                                                    "true")
                                                                                                                    .mobileNbrsToAlert,
                                                                                                                "EOBD-SOUniqueNumber : " +
                                                                                                                firstStandingOrder
                                                                                                                    .SOUniqueNumber +
                                                                                                                " returned " +
                                                                                                                reconciliationStatus +
                                                                                                                " but was not flagged (5). Failed to Update isReconciled.");
                                                                                                    }

                                                                                                }
                                                                                                else
                                                                                                {
                                                                                                    // A failed code 1 update sends no SMS. It only
                                                                                                    // reaches the warning log below.
                                                                                                    updateTransactionReconciliationStatus =
                                                                                                        Global.getInstance(
                                                                                                                "true")
                                                                                                            .updateTransactionReconciliationStatus(
                                                                                                                lstTransimidS
                                                                                                                    .TrimEnd(
                                                                                                                        ','),
                                                                                                                1);
                                                                                                }

                                                                                                // Null, empty, false and error all count as a failed
                                                                                                // update here. The record's outcome is not changed;
                                                                                                // the result only shows up in the log and in the
                                                                                                // success or error message text.
                                                                                                if (string.IsNullOrEmpty(
                                                                                                        updateTransactionReconciliationStatus) ||
                                                                                                    updateTransactionReconciliationStatus
                                                                                                        .Trim()
                                                                                                        .ToLower()
                                                                                                        .Equals(
                                                                                                            "false") ||
                                                                                                    updateTransactionReconciliationStatus
                                                                                                        .Trim()
                                                                                                        .ToLower()
                                                                                                        .Equals("error")
                                                                                                )
                                                                                                {
                                                                                                    Global.getInstance(
                                                                                                            "true")
                                                                                                        .Log("EOBDPROCESS",
                                                                                                            "WARNING",
                                                                                                            "Failed to update isReconciled  for transaction transimids : " +
                                                                                                            lstTransimidS
                                                                                                                .TrimEnd(
                                                                                                                    ',') +
                                                                                                            ". Check Why Could not update",
                                                                                                            DateTime.Now);
                                                                                                }
                                                                                            }
                                                                                        }

                                                                                        // Outcome counting: the completion text or SUCCESS
                                                                                        // adds to nbrExecuted even when the push to SO
                                                                                        // history failed. That failure also adds to
                                                                                        // nbrDBError and marks the record as failed. For
                                                                                        // example, a completed payment whose
                                                                                        // pushStandingOrder returned false counts once as
                                                                                        // executed and once as a DB error.
                                                                                        if (reconciliationStatus.Contains(
                                                                                                "Payment Initiation And Submission Completed") ||
                                                                                            reconciliationStatus.ToUpper()
                                                                                                .Equals("SUCCESS"))
                                                                                        {
                                                                                            nbrExecuted++;
                                                                                            if (pushingSOSuccess.Trim()
                                                                                                .ToLower().Equals("true")
                                                                                            ) //lastSODate update might fail, but so executed
                                                                                            {
                                                                                                // The message reports the raw results of both
                                                                                                // updates. An executed record may therefore log
                                                                                                // SUCCESS while showing isReconciled false or
                                                                                                // lastSOUpdated error.
                                                                                                SuccessInfoMessage =
                                                                                                    "SO  generated and pushed to SO History. isReconciled :  " +
                                                                                                    updateTransactionReconciliationStatus +
                                                                                                    " , lastSOUpdated : " +
                                                                                                    updateLastSoDAteSuccess;
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                // The record has been paid but has no history entry.
                                                                                                // It still counts toward nbrExecuted, which decides
                                                                                                // whether the summary goes out by mail.
                                                                                                nbrDBError++;
                                                                                                isEOBDExecuted = false;
                                                                                                isFirstStandingOrderCaught = true;
                                                                                                firstStandingOrderErrorMessage =
                                                                                                    "SO  generated but was NOT pushed to SO History. isReconciled :  " +
                                                                                                    updateTransactionReconciliationStatus +
                                                                                                    " , lastSOUpdated : " +
                                                                                                    updateLastSoDAteSuccess;
                                                                                            }
                                                                                        }
                                                                                        else if (reconciliationStatus
                                                                                            .ToUpper().Equals(
                                                                                                "SUBMIT API ERROR")
                                                                                        ) //not resolved to update lastSOdate or reconciled
                                                                                        {
                                                                                            // SUBMIT API ERROR always adds to nbrAPISubmitError
                                                                                            // and always marks the record as failed. A failed
                                                                                            // push adds a DB error on top. When choosing between
                                                                                            // mail and log, the summary treats a count here like
                                                                                            // an executed record.
                                                                                            nbrAPISubmitError++;
                                                                                            if (pushingSOSuccess.Trim()
                                                                                                .ToLower().Equals("true")
                                                                                            ) //lastSODate update might fail, but so executed
                                                                                            {
                                                                                                isEOBDExecuted = false;
                                                                                                isFirstStandingOrderCaught = true;
                                                                                                firstStandingOrderErrorMessage =
                                                                                                    "SUBMIT API ERROR: SO  generated and pushed to SO History. isReconciled to 5:  " +
                                                                                                    updateTransactionReconciliationStatus +
                                                                                                    " , lastSOUpdated : " +
                                                                                                    updateLastSoDAteSuccess;
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                nbrDBError++;
                                                                                                isEOBDExecuted = false;
                                                                                                isFirstStandingOrderCaught = true;
                                                                                                firstStandingOrderErrorMessage =
                                                                                                    "SUBMIT API ERROR: SO  generated but was NOT pushed to SO History. isReconciled to 5:  " +
                                                                                                    updateTransactionReconciliationStatus +
                                                                                                    " , lastSOUpdated : " +
                                                                                                    updateLastSoDAteSuccess;
                                                                                            }

                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            isEOBDExecuted = false;
                                                                                            isFirstStandingOrderCaught = true;
                                                                                            firstStandingOrderErrorMessage =
                                                                                                "Invalid returnStatus, Sould not happen: " +
                                                                                                reconciliationStatus;
                                                                                            nbrReturnStatusError++;
                                                                                        }

                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // Failures are told apart by their text. A status
                                                                                        // containing "Error in submit function processing"
                                                                                        // counts as a submit process error, and the exact
                                                                                        // ERRORWALLETIBAN counts as a wallet IBAN error.
                                                                                        // Everything else counts as an initiation API error,
                                                                                        // including the wallet limit and balance messages,
                                                                                        // failed reconciliations and an empty status. The
                                                                                        // status itself, or a fixed text for the wallet
                                                                                        // case, becomes the error message.
                                                                                        if (reconciliationStatus.Contains(
                                                                                                "Error in submit function processing"))
                                                                                        {
                                                                                            nbrSubmitProcessError++;
                                                                                            isEOBDExecuted = false;
                                                                                            isFirstStandingOrderCaught = true;
                                                                                            firstStandingOrderErrorMessage =
                                                                                                reconciliationStatus;
                                                                                        }
                                                                                        else if (reconciliationStatus
                                                                                            .Equals("ERRORWALLETIBAN"))
                                                                                        {
                                                                                            // The fixed text replaces ERRORWALLETIBAN in the log
                                                                                            // and notification, so the raw status never appears
                                                                                            // there.
                                                                                            isEOBDExecuted = false;
                                                                                            isFirstStandingOrderCaught = true;
                                                                                            firstStandingOrderErrorMessage =
                                                                                                "WALLET IBAN AND NOT CHECKED AS WALLET SO";
                                                                                            nbrWalletSOIBANError++;
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            isEOBDExecuted = false;
                                                                                            isFirstStandingOrderCaught = true;
                                                                                            firstStandingOrderErrorMessage =
                                                                                                reconciliationStatus;
                                                                                            nbrAPIError++;
                                                                                        }

                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    // A pending external transfer marks the batch as not
                                                                                    // fully executed and adds to nbrPending. It gets no
                                                                                    // error message and no notification, and the pass
                                                                                    // ends in the SUCCESS log with an empty message.
                                                                                    isEOBDExecuted = false;
                                                                                    isError = false;
                                                                                    Global.getInstance("true")
                                                                                        .Log("EOBDPROCESS",
                                                                                            "WARNING",
                                                                                            "Inter Bank Transfer - Waiting for hour  : " + Global.getInstance("true").ExtTrsfTime + " and/or weekdays",
                                                                                            DateTime.Now);
                                                                                    nbrPending++;
                                                                                }
                        
                            
                                                                            }
                                                                            else
                                                                            {
                                                                                // Written once for each record that fails the
                                                                                // business-day test, so a non-business day logs this
                                                                                // line for each such record. The next-tick figures
                                                                                // use the Interval already set for this tick.
                                                                                Global.getInstance("true")
                                                                                    .Log("EOBDPROCESS", "OUT",
                                                                                        "TODAY IS NOT A BUSINESS DAY - NEXT TICK = " +
                                                                                        (EOBDTimerTick + 1) + " IN " +
                                                                                        EOBDTimer.Interval + " ms",
                                                                                        DateTime.Now);
                                                                            }

                                                                        }
                                                                        else
                                                                        {
                                                                            // A failed BIC parse counts as a DB error. It stops
                                                                            // settlement for this record only, and the loop
                                                                            // continues with the next one.
                                                                            isEOBDExecuted = false;
                                                                            isFirstStandingOrderCaught = true;
                                                                            firstStandingOrderErrorMessage =
                                                                                "BIC empty or Name empty";
                                                                            nbrDBError++;
                                                                        }

                                                                    }
                                                                    else
                                                                    {
                                                                        isEOBDExecuted = false;
                                                                        isFirstStandingOrderCaught = true;
                                                                        firstStandingOrderErrorMessage = "bicandname empty";
                                                                        nbrDBError++;
                                                                    }

                                                                    // Each failed record is logged as ERROR and pushed
                                                                    // to the back office as a notification. A false or
                                                                    // error reply from pushBOModuleNotification is only
                                                                    // logged, with NOT NOTIFIED in the text. The loop
                                                                    // goes on either way.
                                                                    if (isFirstStandingOrderCaught)
                                                                    {
                                                                        Global.getInstance("true")
                                                                            .Log("EOBDPROCESS", "ERROR",
                                                                                firstStandingOrderErrorMessage,
                                                                                DateTime.Now);
                                                                        // The notification carries subject "EOBD SO", module
                                                                        // name "Standing Order", priority 1 and the current
                                                                        // time, with the record's error text as the body.
                                                                        ModuleNotification moduleNotification =
                                                                            new ModuleNotification();
                                                                        moduleNotification.subject = "EOBD SO";
                                                                        moduleNotification.body =
                                                                            firstStandingOrderErrorMessage;
                                                                        moduleNotification.date = DateTime.Now;
                                                                        moduleNotification.module_name =
                                                                            "Standing Order";
                                                                        moduleNotification.priority = 1;
                                                                        string notificationStatus = Global.getInstance("true")
                                                                            .pushBOModuleNotification(
                                                                                moduleNotification);
                                                                        if (notificationStatus.ToLower().Trim()
                                                                            .Equals("false") ||
                                                                            notificationStatus.ToLower().Equals("error")
                                                                        )
                                                                        {
                                                                            Global.getInstance("true")
                                                                                .Log("EOBDPROCESS", "ERROR",
                                                                                    "For Loop -NOT NOTIFIED => " +
                                                                                    firstStandingOrderErrorMessage,
                                                                                    DateTime.Now);
                                                                        }
                                                                        else
                                                                        {
                                                                            Global.getInstance("true")
                                                                                .Log("EOBDPROCESS", "ERROR",
                                                                                    "For Loop -NOTIFIED => " +
                                                                                    firstStandingOrderErrorMessage,
                                                                                    DateTime.Now);
                                                                        }

                                                                    }
                                                                    else
                                                                    {
                                                                        // Executed records log their SuccessInfoMessage.
                                                                        // Records left pending or stopped on a non-business
                                                                        // day also end here, with an empty message.
                                                                        Global.getInstance("true")
                                                                            .Log("EOBDPROCESS", "SUCCESS",
                                                                                SuccessInfoMessage, DateTime.Now);
                                                                    }

                                                                }

                                                                // The summary runs only when at least one record
                                                                // passed the business-day test. If every record
                                                                // succeeded, a short "EOBD SO Executed" mail goes
                                                                // out. Otherwise the mail lists every counter when
                                                                // anything was executed or submitted, and the
                                                                // counters are only logged when nothing was. For
                                                                // example, two executed records and one pending
                                                                // record send the counter mail with Executed: 2 and
                                                                // Pending: 1.
                                                                if (isEOBDTran)
                                                                {
                                                                    if (isEOBDExecuted)
                                                                    {
                                                                        Global.getInstance("true")
                                                                            .SendNewMailReport(
                                                                                Global.getInstance("true").emailsToAlert,
                                                                                "EOBD SO Executed", "EOBD SO executed");
                                                                    }
                                                                    else
                                                                    {
                                                                        // Records removed by the minimum-amount filter
                                                                        // appear in no counter, and one record can add to
                                                                        // two counters. The listed numbers therefore need
                                                                        // not add up to the records loaded.
                                                                        if (nbrExecuted > 0 || nbrAPISubmitError > 0)
                                                                        {
                                                                            Global.getInstance("true").SendNewMailReport(
                                                                                Global.getInstance("true").emailsToAlert,
                                                                                "EOBD SO executed",
                                                                                "Executed: " + nbrExecuted +
                                                                                Environment.NewLine +
                                                                                "Pending: " + nbrPending +
                                                                                Environment.NewLine +
                                                                                "APIError(Initiation): " + nbrAPIError +
                                                                                Environment.NewLine +
                                                                                "APIError(Submit): " + nbrAPISubmitError +
                                                                                Environment.NewLine +
                                                                                "SubmitProcessError: " +
                                                                                nbrSubmitProcessError +
                                                                                Environment.NewLine +
                                                                                "DBError(Couldnt push SO or update IsRec): " +
                                                                                nbrDBError + Environment.NewLine +
                                                                                "WalletSOIBANError: " + nbrWalletSOIBANError +
                                                                                Environment.NewLine +
                                                                                "Exception(Invalid Return Status): " +
                                                                                nbrReturnStatusError);
                                                                        }
                                                                        else
                                                                        {
                                                                            Global.getInstance("true").Log("EOBDProcess",
                                                                                "LOG ERRORS",
                                                                                "EOBD SO Results:" + Environment.NewLine +
                                                                                "Executed: " + nbrExecuted +
                                                                                Environment.NewLine +
                                                                                "Pending: " + nbrPending +
                                                                                Environment.NewLine +
                                                                                "APIError(Initiation): " + nbrAPIError +
                                                                                Environment.NewLine +
                                                                                "APIError(Submit): " + nbrAPISubmitError +
                                                                                Environment.NewLine +
                                                                                "SubmitProcessError: " +
                                                                                nbrSubmitProcessError +
                                                                                Environment.NewLine +
                                                                                "DBError(Couldnt push SO or update IsRec): " +
                                                                                nbrDBError + Environment.NewLine +
                                                                                "WalletSOIBANError: " + nbrWalletSOIBANError +
                                                                                Environment.NewLine +
                                                                                "Exception(Invalid Return Status): " +
                                                                                nbrReturnStatusError, DateTime.Now);
                                                                        }

                                                                    }
                                                                }

                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Setting isError here makes the shared check below
                                                            // log the message and retry after
                                                            // defaultEOBDTimerDelay. No record is settled in
                                                            // this tick.
                                                            isError = true;
                                                            errorMessage = "Couldn't get SOMinAMounts";
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // A null or empty commission map stops the batch
                                                        // before grouping. Even rows without any
                                                        // CommissionLimit wait for the retry.
                                                        isError = true;
                                                        errorMessage = "Couldn't get CommissionCumulation";
                                                    }

                                                }
                                                else
                                                {
                                                    // An empty history is a normal outcome: isError
                                                    // stays false, and the next tick comes after
                                                    // srv_EOBDMsTimeDelay.
                                                    isError = false;
                                                    Global.getInstance("true").Log("EOBDPROCESS", "WARNING",
                                                        "Merchant Transactions list empty or null", DateTime.Now);
                                                }

                                            }
                                            else
                                            {
                                                // This and the load failures below set isError with
                                                // a message naming the missing data. The shared
                                                // check after the hour test logs it and switches the
                                                // next tick to defaultEOBDTimerDelay in place of
                                                // srv_EOBDMsTimeDelay.
                                                isError = true;
                                                errorMessage = "Couldn't get utilities from DB";
                                            }
                                        }
                                        else
                                        {
                                            isError = true;
                                            errorMessage = "Couldn't check if service is on production from DB";
                                        }
                                    }
                                    else
                                    {
                                        isError = true;
                                        errorMessage = "Couldn't get sys accounts from DB";
                                    }


                                }
                                else
                                {
                                    isError = true;
                                    errorMessage = "Couldn't get sms config from DB";
                                }
                            }
                            else
                            {
                                isError = true;
                                errorMessage = "Couldn't get sys config from DB";
                            }
                        }
                        else
                        {
                            //EOBD TIME
                            isError = false;
                            // Outside the EOBD hour, the tick only logs this wait message. isError
                            // stays false, and the normal interval is kept.
                            Global.getInstance("true")
                                .Log("EOBDPROCESS", "WARNING", "Waiting for hour  : " + Global.getInstance("true").EOBDTime,
                                    DateTime.Now);
                        }

                        // Reached on every tick while processing is on, including after the batch
                        // has run. Only a load failure that set isError changes the interval.
                        if (isError)
                        {
                            Global.getInstance("true").Log("EOBDPROCESS", "ERROR", errorMessage, DateTime.Now);
                            EOBDTimer.Interval = Global.getInstance("true").defaultEOBDTimerDelay;
                        }
                        else
                        {
                            isError = false;
                        }
                        
                    }
                    // The OUT log is written whether processing was on or not. It shows the
                    // Interval in effect for the coming tick.
                    Global.getInstance("true").Log("EOBDPROCESS", "OUT",
                        "isProcessON = " + isProcessON + " NEXT TICK = " + (EOBDTimerTick + 1) + " IN " +
                        EOBDTimer.Interval + " ms", DateTime.Now);
                    // The finally block overwrites this value, setting Enabled from isStopped.
                    EOBDTimer.Enabled = true;
                }
                else
                {
                    // Missing config or a zero srv_EOBDMsTimeDelay: nothing runs, and the retry
                    // uses defaultEOBDTimerDelay.
                    EOBDTimer.Interval = Global.getInstance("true").defaultEOBDTimerDelay;
                    Global.getInstance("true").Log("EOBDPROCESS", "ERROR",
                        "Couldnt get so configuration-Didnt Run The Service  NEXT TICK = " + (EOBDTimerTick + 1) +
                        " IN " + EOBDTimer.Interval + " ms", DateTime.Now);
                    EOBDTimer.Enabled = true;
                }
            }
            catch (Exception exception)
            {
                // Any exception lands here, from a config parse to a failed lookup or split inside
                // the loop. Only the exception message is logged, and the retry uses the default
                // delay.
                EOBDTimer.Interval = Global.getInstance("true").defaultEOBDTimerDelay;
                Global.getInstance("true")
                    .Log("EOBDPROCESS", "ERROR", "Exception Message : " + exception.Message, DateTime.Now);
                EOBDTimer.Enabled = true;
            }
            finally
            {
                // The timer is re-enabled on every path, so the service keeps ticking after
                // failures until it is stopped.
                EOBDTimer.Enabled = !isStopped;
            }
        }

        #endregion
        #endregion
    }
}
