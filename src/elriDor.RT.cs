/*
 * The real-time payout job: RTWorkProcess runs on each RTTimer tick, loads configuration into one
 * Global instance, and hands that instance to loadRTSettings and then payRTTransactions, which
 * read settings, call the bank API, log and notify through it. The timer is switched off at the
 * start of a tick and back on in finally unless isStopped is set. Its next interval is chosen
 * during the tick: srv_RTMsTimeDelay normally, defaultRTTimerDelay after a configuration, loading
 * or commission error or an exception. Each transaction passes checks on its bank data, inter-bank
 * hours and the platform's own account before payment, and per-outcome counters decide the closing
 * mail or log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Timers;
using elriDor.Model;

namespace elriDor
{
    public partial class elriDor : ServiceBase
    {
        /// <summary>
        /// Timer callback of the real-time job. On every tick, with the service ON, it loads the
        /// same configuration chain as the other payout jobs and pays each RT transaction on its
        /// own through the bank API: one payment per bill, with no time-of-day gate. A paid
        /// transaction is recorded in SO history, its merchant's last SO date is set and it is
        /// flagged 1, or 5 after a SUBMIT API ERROR; failures are notified to the back office.
        /// </summary>
        public void RTWorkProcess(object sender, ElapsedEventArgs e)
        {
            // This instance carries every setting loaded in the tick; loadRTSettings fills it and
            // payRTTransactions reads it, so both must get this same object.
            Global rt = Global.getInstance("false");
            try
            {
                RTTimer.Enabled = false;
                RTTimerTick++;
                rt.Log("RTPROCESS", "IN", "CURRENT RT TICK = " + RTTimerTick, DateTime.Now);
                SOExec_Config config = rt.getSOConfig();
                // A missing row or a zero RT delay ends the tick here; finally still runs, so the
                // timer restarts after defaultRTTimerDelay.
                if (config == null || config.srv_RTMsTimeDelay == 0)
                {
                    RTTimer.Interval = rt.defaultRTTimerDelay;
                    rt.Log("RTPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service  NEXT TICK = " + (RTTimerTick + 1) + " IN " + RTTimer.Interval + " ms", DateTime.Now);
                    return;
                }
                // Must come before the interval is read back from rt.srv_RTMsTimeDelay below;
                // ExtTrsfTime, read in payRTTransactions, is also set here.
                rt.setSOConfigUtilities(new Dictionary<string, object>
                {
                    {"srv_RTMsTimeDelay", config.srv_RTMsTimeDelay}, {"srv_EOWMsTimeDelay", config.srv_EOWMsTimeDelay},
                    {"srv_EOBDMsTimeDelay", config.srv_EOBDMsTimeDelay}, {"srv_RecMsTimeDelay", config.srv_RecMsTimeDelay},
                    {"srv_ScheduledMsTimeDelay", config.srv_ScheduledMsTimeDelay}, {"srv_autoSwitch", config.srv_autoSwitch},
                    {"EOWTime", config.EOWTime}, {"EOBDTime", config.EOBDTime}, {"ScheduledTime", config.ScheduledTime},
                    {"EOWDay", config.EOWDay}, {"ExtTrsfTime", config.ExtTrsfTime},
                    {"srv_minutesToNotifyMaintenance", config.srv_minutesToNotifyMaintenance},
                    {"ContactPhoneNumber", config.ContactPhoneNumber}, {"srv_EOMMsTimeDelay", config.srv_EOMMsTimeDelay},
                    {"EOMTime", config.EOMTime}, {"EOMDay", config.EOMDay}, {"srv_EODMsTimeDelay", config.srv_EODMsTimeDelay},
                    {"EODTime", config.EODTime}
                });
                // Normal interval for the next tick; the error paths below overwrite it with
                // defaultRTTimerDelay.
                RTTimer.Interval = rt.srv_RTMsTimeDelay;
                // When false, nothing is loaded or paid and the interval set above stands.
                bool isProcessON = rt.checkSrvMaintenanceAndProcess();
                if (isProcessON)
                {
                    // Null means every setting loaded; any text names the first one that failed.
                    string loadError = loadRTSettings(rt);
                    if (loadError != null)
                    {
                        rt.Log("RTPROCESS", "ERROR", loadError, DateTime.Now);
                        RTTimer.Interval = rt.defaultRTTimerDelay;
                    }
                    else
                        payRTTransactions(rt);
                }
                rt.Log("RTPROCESS", "OUT", "isProcessON = " + isProcessON + " NEXT TICK = " + (RTTimerTick + 1) + " IN " + RTTimer.Interval + " ms", DateTime.Now);
            }
            catch (Exception ex)
            {
                // An exception from any single transaction inside payRTTransactions lands here too
                // and ends the whole tick, so the remaining transactions wait for a later tick.
                RTTimer.Interval = rt.defaultRTTimerDelay;
                rt.Log("RTPROCESS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
            }
            finally
            {
                // Runs on every exit, the early return included; while isStopped is true the timer
                // stays off.
                RTTimer.Enabled = !isStopped;
            }
        }

        /// <summary>
        /// Loads SysConfig, SMS_Config, the IXRIRIO account, the production flag and the API
        /// settings into the RT instance, in the order the other jobs do. Returns null, or what
        /// could not be loaded.
        /// </summary>
        private string loadRTSettings(Global rt)
        {
            SysConfig sysConfig = rt.getSysConfig();
            // An empty mobileNbrsToAlert counts as a missing row; payRTTransactions sends SMS
            // alerts to these numbers.
            if (sysConfig == null || string.IsNullOrEmpty(sysConfig.mobileNbrsToAlert))
                return "Couldn't get sys config from DB";
            rt.setSysConfigUtilities(new Dictionary<string, object>
            {
                {"mobileNbrsToAlert", sysConfig.mobileNbrsToAlert}, {"emailsToAlert", sysConfig.emailsToAlert},
                {"ixriRioITEmail", sysConfig.ixriRioITEmail}, {"ixriRioOpEmail", sysConfig.ixriRioOpEmail}
            });
            SMSConfig smsConfig = rt.getSMSConfig();
            // An empty SMSSender, the SMS service address, counts as a missing row.
            if (smsConfig == null || string.IsNullOrEmpty(smsConfig.SMSSender))
                return "Couldn't get sms config from DB";
            rt.setSMSConfigUtilities(new Dictionary<string, string>
            {
                {"SMSSender", smsConfig.SMSSender}, {"SMSSenderID", smsConfig.SMSSenderID},
                {"SMSUsername", smsConfig.SMSUsername}, {"SMSPassword", smsConfig.SMSPassword}
            });
            List<SysAccount> sysAccounts = rt.getSysAccounts();
            if (sysAccounts == null || sysAccounts.Count == 0)
                return "Couldn't get sys accounts from DB";
            // First account whose Description contains IXRIRIO once upper-cased; its AccountNo
            // stays encrypted here and is decrypted in payRTTransactions.
            SysAccount ixriRioAccount = sysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO"));
            rt.setAccounts(new Dictionary<string, string> { {"IXRIRIOAccountNo", ixriRioAccount.AccountNo}, {"IXRIRIODescription", ixriRioAccount.Description} });
            // Expected as "true" or "false" text for Boolean.Parse; empty or "error" stops
            // loading.
            string onProduction = rt.isServiceOnProduction();
            if (string.IsNullOrEmpty(onProduction) || onProduction.Equals("error"))
                return "Couldn't check if service is on production from DB";
            rt.setServiceUtilities(new Dictionary<string, object> { {"isProduction", Boolean.Parse(onProduction)} });
            List<Utility> utilities = rt.getAppUtilities();
            if (utilities == null || utilities.Count == 0)
                return "Couldn't get utilities from DB";
            Dictionary<string, string> apiSettings = new Dictionary<string, string>();
            // Each key is read twice, the test row under its own name and the production row under
            // PRODUCTION_ plus the name, e.g. client_id and PRODUCTION_client_id, so Utilities
            // needs both rows for every key.
            foreach (string key in new[] { "client_id", "client_secret", "grant_type", "scope", "username", "password", "POSTToken", "POSTInitiatePayment", "POSTSubmitPayment", "GETPayment" })
            {
                apiSettings.Add(key, utilities.Find(u => u.utilityKey.Equals(key) && !u.isProduction).utilityValue);
                apiSettings.Add("PRODUCTION_" + key, utilities.Find(u => u.utilityKey.Equals(key) && u.isProduction).utilityValue);
            }
            // Read from the astroBankApiURL rows but stored under astroBankApiURI keys.
            apiSettings.Add("astroBankApiURI", utilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && !u.isProduction).utilityValue);
            apiSettings.Add("PRODUCTION_astroBankApiURI", utilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction).utilityValue);
            rt.setUtilities(apiSettings);
            // With tracing on, all loaded members are written to the log.
            if (rt.isTrace)
                rt.Log("RTPROCESS", "Class member variables", rt.getMemberVariables(), DateTime.Now);
            return null;
        }

        /// <summary>
        /// Pays each RT transaction on its own, with the commission rule of the other payout jobs,
        /// and mails a summary to emailsToAlert.
        /// </summary>
        private void payRTTransactions(Global rt)
        {
            // RT transactions to pay, read anew on each tick; an empty list ends the run and keeps
            // the normal interval.
            List<SOPaymentRecord> records = rt.getMerchantPaymentsHistory("RT");
            if (records == null || records.Count == 0)
            {
                rt.Log("RTPROCESS", "WARNING", "Merchant Transactions list empty or null", DateTime.Now);
                return;
            }
            // Keyed by merchant ID as text; the indexer below needs an entry for every merchant in
            // records.
            Dictionary<string, decimal> commissionCumulations = rt.getMerchantCommissionCumulation();
            if (commissionCumulations == null || commissionCumulations.Count == 0)
            {
                rt.Log("RTPROCESS", "ERROR", "Couldn't get CommissionCumulation", DateTime.Now);
                // Only this failure in the run resets the delay.
                RTTimer.Interval = rt.defaultRTTimerDelay;
                return;
            }
            int CPENDING = 0, CEXECUTED = 0, CAPIError = 0, CAPISubmitError = 0, CSubmitProcessError = 0, CDBError = 0;
            // Decrypted once with the default key for the own-account check against each
            // beneficiary IBAN.
            string decCorpAccount = encDec.AesDecryptString(rt.IXRIRIOAccountNo, "");
            foreach (SOPaymentRecord record in records)
            {
                string tranSimID = record.TransactionUniqueNumber;
                // Tips are taken off before commission: Amount 100 with Tips 5 gives 95.
                decimal amount = decimal.Parse(record.Amount) - record.Tips;
                // No limit (0), or a cumulation at or below the limit, keeps the stored rate; past
                // the limit the rate is 0.
                decimal rate = record.CommissionLimit == 0 || commissionCumulations[record.MerchantID.ToString()] <= record.CommissionLimit ? record.Commission : decimal.Zero;
                // Non-static: amount times rate percent, rounded to cents with a 0.01 floor, e.g.
                // 95 at 1.2 gives 1.14 and 0.50 at 1 gives 0.01; a stored 0 stays 0, but a rate
                // cut to 0 by the limit still yields 0.01.
                record.Commission = record.isStaticCommission ? record.Commission : (record.Commission == 0 ? 0 : Math.Max(Math.Round(amount * rate / 100, 2), 0.01M));
                // From here Amount is the amount without tips, as text in the current culture.
                record.Amount = amount.ToString();
                record.MapToTrans = tranSimID;
                record.SOType = "RT";
                // Merchant ID followed by the time to the millisecond, e.g. merchant 42 at
                // 14:05:09.123 gives 42140509123; MapToTrans keeps the original number.
                record.TransactionUniqueNumber = record.MerchantID + DateTime.Now.ToString("HHmmssfff");
                string exceptionMsg = null;
                // The reply is split on commas into BIC, bank name and charging option; a null
                // reply becomes one empty field and fails the check below.
                string[] bic = (rt.getBICFromIBAN(record.BeneficiaryAccount, record.Amount) ?? "").Split(',');
                if (bic.Length < 3 || string.IsNullOrEmpty(bic[0]) || string.IsNullOrEmpty(bic[1]))
                {
                    exceptionMsg = "BIC empty or Name empty for TranSimID " + tranSimID;
                    CDBError++;
                }
                else if (!bic[1].ToUpper().Contains("ASTRO") && !(DateTime.Now.Hour <= int.Parse(rt.ExtTrsfTime) && rt.IsBusinessDay(DateTime.Now)))
                {
                    // Reached when the bank name lacks ASTRO and it is not a business day or the
                    // hour is past ExtTrsfTime; with no message set, the transaction is counted as
                    // pending and is neither notified nor flagged.
                    rt.Log("RTPROCESS", "WARNING", "Inter Bank Transfer - Waiting for hour  : " + rt.ExtTrsfTime + " and/or weekdays", DateTime.Now);
                    CPENDING++;
                }
                else if (decCorpAccount.Substring(decCorpAccount.Length - 10).Equals(record.BeneficiaryAccount.Substring(record.BeneficiaryAccount.Length - 10)))
                {
                    // Reached when the beneficiary IBAN ends in the same 10 characters as the
                    // decrypted IXRIRIO account; no payment is made and the case is notified.
                    exceptionMsg = "WALLET IBAN AND NOT REGISTERED AS EOBD SO";
                    CDBError++;
                }
                else
                {
                    // The BIC goes into both BankBIC and BeneficiaryBank before initiatePayment
                    // reads the record.
                    record.BankBIC = bic[0];
                    record.BeneficiaryBank = bic[0];
                    record.BankName = bic[1];
                    record.ChargingOption = bic[2];
                    // The status text is matched below by substring, or exactly in upper case for
                    // SUBMIT API ERROR.
                    string returnStatus = rt.initiatePayment(record, "RT");
                    bool submitError = returnStatus.ToUpper().Equals("SUBMIT API ERROR");
                    // A completed payment and a submit error are both recorded in SO history; they
                    // differ in the flag and the counter.
                    if (returnStatus.Contains("Payment Initiation And Submission Completed") || submitError)
                    {
                        StandingOrder sOrder = new StandingOrder
                        {
                            IBAN = record.BeneficiaryAccount, MerchantID = record.MerchantID, MerchantSOID = record.SOID, SOType = "RT", XLSFilePath = "",
                            TotalAmount = amount - record.Commission - record.fee + record.Tips, TotalFee = record.fee, TotalCommission = record.Commission,
                            MapToTrans = tranSimID, TotalNbrOfRecords = 1, SOUniqueNumber = record.TransactionUniqueNumber
                        };
                        // Success is the text "true", compared trimmed and in lower case.
                        string pushStatus = rt.pushStandingOrder(sOrder);
                        string transactionsReconciled = "";
                        if (pushStatus.Trim().ToLower().Equals("true"))
                        {
                            // A failed date update is only logged; the transaction is still
                            // flagged.
                            string lastSODateUpdated = rt.updateMerchantLastSODate(sOrder.MerchantID);
                            if (string.IsNullOrEmpty(lastSODateUpdated) || lastSODateUpdated.Trim().ToLower().Equals("false") || lastSODateUpdated.Trim().ToLower().Equals("error"))
                                rt.Log("RTPROCESS", "WARNING", "Failed to update lastSODate  for merchant id : " + sOrder.MerchantID + ". Check Why Could not update", DateTime.Now);
                            // Flag 1 marks a paid transaction and 5 one whose submit failed;
                            // neither is set when the push above failed.
                            transactionsReconciled = rt.updateTransactionReconciliationStatus(tranSimID, submitError ? 5 : 1);
                            // Only a failed flag after a submit error raises an SMS; after a
                            // success it shows only in the SUCCESS log line.
                            if (submitError && !transactionsReconciled.Trim().ToLower().Equals("true"))
                                rt.SendDirectSMS(rt.mobileNbrsToAlert, "RT-SOUniqueNumber : " + sOrder.SOUniqueNumber + " returned " + returnStatus + " but was not flagged (5). Failed to Update isReconciled.");
                        }
                        else
                        {
                            // Counted here and, on a submit error, also as a submit error below,
                            // where ?? keeps this message.
                            CDBError++;
                            exceptionMsg = "SO  generated but was NOT pushed to SO History : " + returnStatus;
                        }
                        if (submitError)
                        {
                            CAPISubmitError++;
                            exceptionMsg = exceptionMsg ?? "SUBMIT API ERROR: SO  generated and pushed to SO History. isReconciled to 5:  " + transactionsReconciled;
                        }
                        else
                        {
                            // Reached whenever the submit did not fail, whether or not the push
                            // above succeeded.
                            CEXECUTED++;
                            rt.Log("RTPROCESS", "SUCCESS", "SO  generated and pushed to SO History. isReconciled :  " + transactionsReconciled, DateTime.Now);
                        }
                    }
                    else if (returnStatus.Contains("Error in submit function processing"))
                    {
                        // Submission processing failed, so no SO history row is made and the
                        // transaction stays unflagged.
                        CSubmitProcessError++;
                        exceptionMsg = returnStatus;
                    }
                    else
                    {
                        CAPIError++;
                        exceptionMsg = returnStatus;
                    }
                }
                // Every DB, API and submit failure set above is notified; pending transactions are
                // not.
                if (exceptionMsg != null)
                {
                    string notificationResult = rt.pushBOModuleNotification(new ModuleNotification { subject = "RT SO", body = exceptionMsg, date = DateTime.Now, module_name = "Standing Order", priority = 1 });
                    // A "false" or "error" reply means the notification was not stored; the
                    // message is logged either way.
                    rt.Log("RTPROCESS", "ERROR", (notificationResult.ToLower().Trim().Equals("false") || notificationResult.ToLower().Equals("error") ? "For Loop -NOT NOTIFIED => " : "For Loop -NOTIFIED => ") + exceptionMsg, DateTime.Now);
                }
            }
            string results = "Executed: " + CEXECUTED + Environment.NewLine + "Pending: " + CPENDING + Environment.NewLine + "APIError(Initiation): " + CAPIError + Environment.NewLine + "APIError(Submit): " + CAPISubmitError + Environment.NewLine + "SubmitProcessError: " + CSubmitProcessError + Environment.NewLine + "DBError(Couldnt push SO or update IsRec): " + CDBError;
            // All executed sends a short mail; some executed or any submit error sends the counts;
            // otherwise only the log gets them, e.g. 3 records with 2 executed and 1 pending mail
            // the counts.
            if (CEXECUTED == records.Count)
                rt.SendNewMailReport(rt.emailsToAlert, "RT SO Executed", "RT SO executed", "", "", "");
            else if (CEXECUTED > 0 || CAPISubmitError > 0)
                rt.SendNewMailReport(rt.emailsToAlert, "RT SO executed", results, "", "", "");
            else
                rt.Log("RTPROCESS", "LOG ERRORS", "RT SO Results:" + Environment.NewLine + results, DateTime.Now);
        }
    }
}
