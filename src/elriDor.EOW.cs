/*
 * Runs the weekly standing-order batch from the EOWTimer callback of a Windows service. Each tick
 * turns the timer off, counts the tick and reloads the SO execution settings into the Global
 * instance keyed "EOW". On a business day, on the configured day and hour, it loads system, SMS,
 * account, production and API settings in a fixed chain. It then merges the merchant payment
 * history into one record per standing order, filters those by minimum amounts and executes each
 * one, writing history, reconciliation flags and notifications. The branch that runs sets the next
 * interval, and the finally block decides whether the timer resumes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.ServiceProcess;
using elriDor.Model;
using System.Timers;
using Microsoft.WindowsAzure.Storage.Blob;

namespace elriDor
{
    public partial class elriDor : ServiceBase
    {
        /// <summary>
        /// Elapsed handler for EOWTimer. The whole batch runs synchronously inside this call while
        /// the timer is switched off, so a slow run delays the next tick rather than overlapping
        /// it. The method returns nothing. Its effects are the Global setters it calls, the
        /// external payment, history and notification calls, and the value it leaves in
        /// EOWTimer.Interval, which decides how long the service waits before the next tick.
        /// </summary>
        public void EOWWorkProcess(object sender, ElapsedEventArgs e)
        {
            // Every failure in the nested chain below that throws rather than returning a status,
            // such as a Find that returns null, a bad int.Parse, decimal.Parse or bool.Parse, or a
            // missing dictionary key, ends the tick in the catch block. There the default delay is
            // used and only the exception message is logged.
            try
            {
                // On a day IsBusinessDay rejects, the tick only refreshes the SO configuration and
                // reschedules itself; no payment data is read. This check runs before the timer is
                // turned off, so it is the only call made while the timer is still enabled.
                if (!Global.getInstance("EOW").IsBusinessDay(DateTime.Now))
                {

                    // The timer is turned off first so that no further Elapsed events are raised
                    // while this tick works, and so that the Interval set below takes effect only
                    // when Enabled becomes true again.
                    EOWTimer.Enabled = false;
                    // EOWTimerTick counts handler runs across ticks; it is used only in log lines
                    // here, and the "next tick" text prints it plus one.
                    EOWTimerTick++;
                    Global.getInstance("EOW").Log("EOWPROCESS", "IN", "CURRENT EOW TICK = " + EOWTimerTick, DateTime.Now);

                    // A null config, or one whose srv_EOWMsTimeDelay is zero, counts as "no
                    // configuration". A zero delay could not be used anyway, because
                    // System.Timers.Timer rejects an Interval of zero.
                    SOExec_Config sOConfig = Global.getInstance("EOW").getSOConfig();
                    if (sOConfig != null && sOConfig.srv_EOWMsTimeDelay != 0)
                    {
                        // The dictionary is rebuilt on every tick from the freshly read config, so
                        // changes in the stored configuration reach the Global instance within one
                        // tick. The keys are fixed literals, so Dictionary.Add cannot meet a
                        // duplicate here.
                        Dictionary<string, object> sOConfigUtilities = new Dictionary<string, object>();
                        sOConfigUtilities.Add("srv_RTMsTimeDelay", sOConfig.srv_RTMsTimeDelay);
                        sOConfigUtilities.Add("srv_EOWMsTimeDelay", sOConfig.srv_EOWMsTimeDelay);
                        sOConfigUtilities.Add("srv_EOBDMsTimeDelay", sOConfig.srv_EOBDMsTimeDelay);
                        sOConfigUtilities.Add("srv_RecMsTimeDelay", sOConfig.srv_RecMsTimeDelay);
                        sOConfigUtilities.Add("srv_ScheduledMsTimeDelay", sOConfig.srv_ScheduledMsTimeDelay);
                        sOConfigUtilities.Add("srv_autoSwitch", sOConfig.srv_autoSwitch);
                        sOConfigUtilities.Add("EOWTime", sOConfig.EOWTime);
                        sOConfigUtilities.Add("EOBDTime", sOConfig.EOBDTime);
                        sOConfigUtilities.Add("ScheduledTime", sOConfig.ScheduledTime);
                        sOConfigUtilities.Add("EOWDay", sOConfig.EOWDay);
                        sOConfigUtilities.Add("ExtTrsfTime", sOConfig.ExtTrsfTime);
                        sOConfigUtilities.Add("srv_minutesToNotifyMaintenance", sOConfig.srv_minutesToNotifyMaintenance);
                        sOConfigUtilities.Add("ContactPhoneNumber", sOConfig.ContactPhoneNumber);
                        sOConfigUtilities.Add("srv_EOMMsTimeDelay", sOConfig.srv_EOMMsTimeDelay);
                        sOConfigUtilities.Add("EOMTime", sOConfig.EOMTime);
                        sOConfigUtilities.Add("EOMDay", sOConfig.EOMDay);
                        sOConfigUtilities.Add("srv_EODMsTimeDelay", sOConfig.srv_EODMsTimeDelay);
                        sOConfigUtilities.Add("EODTime", sOConfig.EODTime);


                        // The new values are handed to the Global instance before the interval is
                        // read on the next line, which takes its value from the Global instance
                        // and not from sOConfig directly.
                        Global.getInstance("EOW").setSOConfigUtilities(sOConfigUtilities);

                        // On a non-business day the wait is always the configured EOW delay; the
                        // one-hour wait used further down applies only on business days.
                        EOWTimer.Interval = Global.getInstance("EOW").srv_EOWMsTimeDelay;

                        Global.getInstance("EOW").Log("EOWPROCESS", "OUT", "TODAY IS NOT A BUSINESS DAY - NEXT TICK = " + (EOWTimerTick + 1) + " IN " + EOWTimer.Interval + " ms", DateTime.Now);
                        // This Enabled = true is later overridden by the finally block, which sets
                        // Enabled from isStopped.
                        EOWTimer.Enabled = true;
                    }
                    else
                    {
                        // With no usable configuration the handler falls back to
                        // defaultEOWTimerDelay, so the service keeps polling for a configuration
                        // instead of stopping.
                        EOWTimer.Interval = Global.getInstance("EOW").defaultEOWTimerDelay;

                        Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service " + " NEXT TICK = " + (EOWTimerTick + 1) + " IN " + EOWTimer.Interval  + " ms", DateTime.Now);
                        EOWTimer.Enabled = true;
                    }
                }
                else
                {
                    // verifyErrors and errorMessage carry the outcome of the settings chain out of
                    // the nested branches. Only a branch that sets verifyErrors to true changes
                    // the next interval to the default delay and logs errorMessage.
                    bool verifyErrors = false;
                    string errorMessage = "";

                    EOWTimer.Enabled = false;
                    EOWTimerTick++;
                    Global.getInstance("EOW").Log("EOWPROCESS", "IN", "CURRENT EOW TICK = " + EOWTimerTick, DateTime.Now);

                    // This is the same refresh as in the non-business-day branch. A business day
                    // still needs a usable config, or the tick ends with the default delay and
                    // nothing else runs.
                    SOExec_Config sOConfig = Global.getInstance("EOW").getSOConfig();
                    if (sOConfig != null && sOConfig.srv_EOWMsTimeDelay != 0)
                    {
                        Dictionary<string, object> sOConfigUtilities = new Dictionary<string, object>();
                        sOConfigUtilities.Add("srv_RTMsTimeDelay", sOConfig.srv_RTMsTimeDelay);
                        sOConfigUtilities.Add("srv_EOWMsTimeDelay", sOConfig.srv_EOWMsTimeDelay);
                        sOConfigUtilities.Add("srv_EOBDMsTimeDelay", sOConfig.srv_EOBDMsTimeDelay);
                        sOConfigUtilities.Add("srv_RecMsTimeDelay", sOConfig.srv_RecMsTimeDelay);
                        sOConfigUtilities.Add("srv_ScheduledMsTimeDelay", sOConfig.srv_ScheduledMsTimeDelay);
                        sOConfigUtilities.Add("srv_autoSwitch", sOConfig.srv_autoSwitch);
                        sOConfigUtilities.Add("EOWTime", sOConfig.EOWTime);
                        sOConfigUtilities.Add("EOBDTime", sOConfig.EOBDTime);
                        sOConfigUtilities.Add("ScheduledTime", sOConfig.ScheduledTime);
                        sOConfigUtilities.Add("EOWDay", sOConfig.EOWDay);
                        sOConfigUtilities.Add("ExtTrsfTime", sOConfig.ExtTrsfTime);
                        sOConfigUtilities.Add("srv_minutesToNotifyMaintenance", sOConfig.srv_minutesToNotifyMaintenance);
                        sOConfigUtilities.Add("ContactPhoneNumber", sOConfig.ContactPhoneNumber);
                        sOConfigUtilities.Add("srv_EOMMsTimeDelay", sOConfig.srv_EOMMsTimeDelay);
                        sOConfigUtilities.Add("EOMTime", sOConfig.EOMTime);
                        sOConfigUtilities.Add("EOMDay", sOConfig.EOMDay);
                        sOConfigUtilities.Add("srv_EODMsTimeDelay", sOConfig.srv_EODMsTimeDelay);
                        sOConfigUtilities.Add("EODTime", sOConfig.EODTime);

                        Global.getInstance("EOW").setSOConfigUtilities(sOConfigUtilities);

                        // This is the base wait for a business day. The branches below may replace
                        // it with one hour while waiting for the EOW hour, or with the default
                        // delay after a settings failure.
                        EOWTimer.Interval = Global.getInstance("EOW").srv_EOWMsTimeDelay;

                        // When checkSrvMaintenanceAndProcess returns false, the whole batch is
                        // skipped, verifyErrors stays false and the interval stays at
                        // srv_EOWMsTimeDelay. The final log line then records isProcessON = False.
                        bool isProcessON = Global.getInstance("EOW").checkSrvMaintenanceAndProcess();
                        if (isProcessON)
                        {
                            // DayOfWeek.ToString() gives the English enum name, such as "Friday",
                            // so EOWDay must hold that name in any letter case; "FRI" or "5" never
                            // matches.
                            if (DateTime.Now.DayOfWeek.ToString().ToUpper() == Global.getInstance("EOW").EOWDay.ToUpper())
                            {
                                // EOWTime is parsed as a whole hour, so "17" matches from 17:00 to
                                // 17:59, while a value such as "17:00" makes int.Parse throw and
                                // ends the tick in the catch block. After a batch the interval
                                // stays srv_EOWMsTimeDelay, so every tick that falls inside this
                                // hour on this day passes this check.
                                if (DateTime.Now.Hour == int.Parse(Global.getInstance("EOW").EOWTime))
                                {
                                    // The system configuration is required only to have
                                    // mobileNbrsToAlert set. The email fields are copied whatever
                                    // they hold and are used later as alert recipients.
                                    SysConfig sysConfig_ = Global.getInstance("EOW").getSysConfig();
                                    if (sysConfig_ != null && !string.IsNullOrEmpty(sysConfig_.mobileNbrsToAlert))
                                    {
                                        Dictionary<string, object> sysConfigUtilities = new Dictionary<string, object>();
                                        sysConfigUtilities.Add("mobileNbrsToAlert", sysConfig_.mobileNbrsToAlert);
                                        sysConfigUtilities.Add("emailsToAlert", sysConfig_.emailsToAlert);
                                        sysConfigUtilities.Add("ixriRioITEmail", sysConfig_.ixriRioITEmail);
                                        sysConfigUtilities.Add("ixriRioOpEmail", sysConfig_.ixriRioOpEmail);

                                        // These alert recipients must be set before the batch
                                        // runs, because the per-record failure paths send SMS and
                                        // mail through the Global instance.
                                        Global.getInstance("EOW").setSysConfigUtilities(sysConfigUtilities);


                                        // The SMS settings are accepted when SMSSender is
                                        // non-empty. The other three fields are copied as they
                                        // come, whether empty or not.
                                        SMSConfig sMSConfig = Global.getInstance("EOW").getSMSConfig();
                                        if (sMSConfig != null && !string.IsNullOrEmpty(sMSConfig.SMSSender))
                                        {

                                            Dictionary<string, string> smsUtilities = new Dictionary<string, string>();
                                            smsUtilities.Add("SMSSender", sMSConfig.SMSSender);
                                            smsUtilities.Add("SMSSenderID", sMSConfig.SMSSenderID);
                                            smsUtilities.Add("SMSUsername", sMSConfig.SMSUsername);
                                            smsUtilities.Add("SMSPassword", sMSConfig.SMSPassword);
                                            Global.getInstance("EOW").setSMSConfigUtilities(smsUtilities);

                                            // An empty or null account list is treated as a
                                            // settings failure. A non-empty list that lacks a
                                            // matching description is handled by the comment
                                            // below.
                                            List<SysAccount> sysAccounts_ = Global.getInstance("EOW").getSysAccounts();
                                            if (sysAccounts_ != null && sysAccounts_.Count > 0)
                                            {
                                                Dictionary<string, string> accounts = new Dictionary<string, string>();
                                                // The platform's own account is the first SysAccount
                                                // whose description contains IXRIRIO, compared in
                                                // upper case. If none matches, Find returns null,
                                                // the property access throws, and the tick ends in
                                                // the catch block.
                                                accounts.Add("IXRIRIOAccountNo", sysAccounts_.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).AccountNo);
                                                accounts.Add("IXRIRIODescription", sysAccounts_.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).Description);
                                                Global.getInstance("EOW").setAccounts(accounts);

                                                // The production check returns text. Null, empty or
                                                // "error" stop the chain with a settings error, and
                                                // any other value is passed to bool.Parse.
                                                string productionStatus = Global.getInstance("EOW").isServiceOnProduction();
                                                if (!string.IsNullOrEmpty(productionStatus) && !productionStatus.Equals("error"))
                                                {
                                                    Dictionary<string, object> serviceUtilities = new Dictionary<string, object>();
                                                    // bool.Parse accepts only "true" or "false", in any
                                                    // case and with surrounding white space. Any other
                                                    // text, such as "1" or "yes", throws and ends the
                                                    // tick in the catch block.
                                                    serviceUtilities.Add("isProduction", bool.Parse(productionStatus));
                                                    Global.getInstance("EOW").setServiceUtilities(serviceUtilities);

                                                    // Each API setting is expected twice, once with
                                                    // isProduction false and once with it true. The
                                                    // unprefixed keys take the first non-production row,
                                                    // and the PRODUCTION_ keys take the first production
                                                    // row.
                                                    List<global::elriDor.Model.Utility> apiUtilities = Global.getInstance("EOW").getAppUtilities();
                                                    if (apiUtilities != null && apiUtilities.Count > 0)
                                                    {

                                                        Dictionary<string, string> utilities = new Dictionary<string, string>();
                                                        // Every one of these Find calls must match. A
                                                        // missing row for either flag gives null, the
                                                        // .utilityValue access throws, and the tick ends in
                                                        // the catch block before setUtilities is called. If
                                                        // there are duplicate rows, only the first in list
                                                        // order is used.
                                                        utilities.Add("astroBankApiURI", apiUtilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && !u.isProduction).utilityValue);
                                                        utilities.Add("PRODUCTION_astroBankApiURI", apiUtilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction).utilityValue);
                                                        utilities.Add("client_id", apiUtilities.Find(u => u.utilityKey.Equals("client_id") && !u.isProduction).utilityValue);
                                                        utilities.Add("PRODUCTION_client_id", apiUtilities.Find(u => u.utilityKey.Equals("client_id") && u.isProduction).utilityValue);
                                                        utilities.Add("client_secret", apiUtilities.Find(u => u.utilityKey.Equals("client_secret") && !u.isProduction).utilityValue);
                                                        utilities.Add("PRODUCTION_client_secret", apiUtilities.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction).utilityValue);
                                                        utilities.Add("grant_type", apiUtilities.Find(u => u.utilityKey.Equals("grant_type") && !u.isProduction).utilityValue);
                                                        utilities.Add("PRODUCTION_grant_type", apiUtilities.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction).utilityValue);
                                                        utilities.Add("scope", apiUtilities.Find(u => u.utilityKey.Equals("scope") && !u.isProduction).utilityValue);
                                                        utilities.Add("PRODUCTION_scope", apiUtilities.Find(u => u.utilityKey.Equals("scope") && u.isProduction).utilityValue);
                                                        utilities.Add("username", apiUtilities.Find(u => u.utilityKey.Equals("username") && !u.isProduction).utilityValue);
                                                        utilities.Add("PRODUCTION_username", apiUtilities.Find(u => u.utilityKey.Equals("username") && u.isProduction).utilityValue);
                                                        utilities.Add("password", apiUtilities.Find(u => u.utilityKey.Equals("password") && !u.isProduction).utilityValue);
                                                        utilities.Add("PRODUCTION_password", apiUtilities.Find(u => u.utilityKey.Equals("password") && u.isProduction).utilityValue);
                                                        utilities.Add("POSTToken", apiUtilities.Find(u => u.utilityKey.Equals("POSTToken") && !u.isProduction).utilityValue);
                                                        utilities.Add("PRODUCTION_POSTToken", apiUtilities.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction).utilityValue);
                                                        utilities.Add("POSTInitiatePayment", apiUtilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && !u.isProduction).utilityValue);
                                                        utilities.Add("PRODUCTION_POSTInitiatePayment", apiUtilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction).utilityValue);
                                                        utilities.Add("POSTSubmitPayment", apiUtilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && !u.isProduction).utilityValue);
                                                        utilities.Add("PRODUCTION_POSTSubmitPayment", apiUtilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction).utilityValue);
                                                        utilities.Add("GETPayment", apiUtilities.Find(u => u.utilityKey.Equals("GETPayment") && !u.isProduction).utilityValue);
                                                        utilities.Add("PRODUCTION_GETPayment", apiUtilities.Find(u => u.utilityKey.Equals("GETPayment") && u.isProduction).utilityValue);

                                                        // The utilities must be stored before
                                                        // getMerchantPaymentsHistory and before the payment
                                                        // calls inside the loop. They are stored on every
                                                        // batch tick, so edits to the stored utilities take
                                                        // effect on the next run.
                                                        Global.getInstance("EOW").setUtilities(utilities);

                                                        // With tracing on, the Global instance's member
                                                        // variables are logged after all the setters above
                                                        // have run, showing the exact settings this batch
                                                        // will use.
                                                        if (Global.getInstance("EOW").isTrace)
                                                        {
                                                            Global.getInstance("EOW").Log("EOWPROCESS", "Class member variables", Global.getInstance("EOW").getMemberVariables(), DateTime.Now);
                                                        }

                                                        // The history is loaded for the "EOW" schedule type.
                                                        // Every later step, including grouping, filtering
                                                        // and execution, works only on this list and on the
                                                        // copy made from it below.
                                                        List<SOPaymentRecord> merchantPaymentsRecords_ = Global.getInstance("EOW").getMerchantPaymentsHistory("EOW");

                                                        if (merchantPaymentsRecords_ != null && merchantPaymentsRecords_.Count != 0)
                                                        {
                                                            // The commission cumulations are keyed by MerchantID
                                                            // as a string. The final grouping looks up a
                                                            // merchant only for records with a non-zero
                                                            // CommissionLimit, and a missing key there throws
                                                            // KeyNotFoundException.
                                                            Dictionary<string, decimal> commissionCumulations = Global.getInstance("EOW").getMerchantCommissionCumulation();

                                                            if (commissionCumulations != null && commissionCumulations.Count > 0)
                                                            {
                                                                // The copy is taken before the wallet rows are
                                                                // replaced, so it still holds every raw record,
                                                                // wallet rows included, with its original
                                                                // TransactionUniqueNumber. It is a new list of the
                                                                // same record objects, so RemoveAll and AddRange on
                                                                // the original list do not change it. The loop below
                                                                // uses it to build MapToTrans.
                                                                List<SOPaymentRecord> nonWalletPhilo = new List<SOPaymentRecord>(merchantPaymentsRecords_);


                                                                // Rows whose TranType is WALLETTOPHILOSHOPIC in any
                                                                // case are grouped per card type and transaction
                                                                // date within each standing order. Amount is the sum
                                                                // of the parsed Amount strings and Tips are dropped
                                                                // to 0. Commission is the group total minus that
                                                                // total scaled by (1 - PhiloDiscount / 100) and
                                                                // rounded to two places, so the rounding difference
                                                                // falls into Commission. decimal.Parse uses the
                                                                // current culture, and a non-numeric Amount throws.
                                                                // TransactionUniqueNumber is MerchantID followed by
                                                                // the clock as HHmmssfff, so merchant 42 at
                                                                // 14:05:09.123 gives "42140509123".
                                                                var noWallet = merchantPaymentsRecords_.Where(s=> s.TranType.ToUpper().Equals("WALLETTOPHILOSHOPIC"))
                                                                    .GroupBy(s => new { s.PhiloCardType, s.TrxDate, s.BeneficiaryAccount, s.BeneficiaryName, s.Currency, s.Country, s.DebitAccountNumber, s.PurposeOfPaymentCode, s.ExecutionDateOfPayment, s.MerchantID, s.SOID, s.LastSOExecutionDate, s.SOMinAmount_LimitDays,s.isStaticCommission, s.isPrepaid })
                                                                  .Select(s => new SOPaymentRecord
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
                                                                      Amount = (s.Sum(p => decimal.Parse(p.Amount))).ToString(),
                                                                      Tips = 0,
                                                                      TransactionUniqueNumber = s.First().MerchantID + DateTime.Now.ToString("HHmmssfff"),
                                                                      ReceiverPhone = s.First().ReceiverPhone,
                                                                      Commission = s.Sum(p => decimal.Parse(p.Amount)) - Math.Round(s.Sum(p => decimal.Parse(p.Amount)) * (1 - s.First().PhiloDiscount / 100), 2),
                                                                      isPrepaid = s.First().isPrepaid,
                                                                      isWalletSO = s.First().isWalletSO,
                                                                      LastSOExecutionDate = s.First().LastSOExecutionDate,
                                                                      SOMinAmount_LimitDays = s.First().SOMinAmount_LimitDays,
                                                                      SOType = "EOW",
                                                                      fee = s.Sum(p => p.fee),
                                                                  }).ToList();

                                                                // Without any wallet rows, the history list goes to
                                                                // the final grouping unchanged. The noWallet count
                                                                // is also used later to choose the prepaid
                                                                // reconciliation arguments.
                                                                if (noWallet != null && noWallet.Count > 0)
                                                                {
                                                                    // The per-card groups are merged again on the
                                                                    // standing-order keys. This gives one wallet record
                                                                    // per standing order whose Commission is the sum of
                                                                    // the per-card discounts computed above.
                                                                    List<SOPaymentRecord> wallet = noWallet
                                                                        .GroupBy(s => new { s.BeneficiaryAccount, s.BeneficiaryName, s.Currency, s.Country, s.DebitAccountNumber, s.PurposeOfPaymentCode, s.ExecutionDateOfPayment, s.MerchantID, s.SOID, s.LastSOExecutionDate, s.SOMinAmount_LimitDays, s.isStaticCommission, s.isWalletSO, s.isPrepaid })
                                                                      .Select(s => new SOPaymentRecord
                                                                      {
                                                                          SOID = s.First().SOID,
                                                                          MerchantID = s.First().MerchantID,
                                                                          DebitAccountNumber = s.First().DebitAccountNumber,
                                                                          BeneficiaryAccount = s.First().BeneficiaryAccount,
                                                                          BeneficiaryName = s.First().BeneficiaryName,
                                                                          Country = s.First().Country,
                                                                          Currency = s.First().Currency,
                                                                          PurposeOfPaymentCode = s.First().PurposeOfPaymentCode,
                                                                          ExecutionDateOfPayment = s.First().ExecutionDateOfPayment,
                                                                          isStaticCommission = s.First().isStaticCommission,
                                                                          Amount = (s.Sum(p => decimal.Parse(p.Amount))).ToString(),
                                                                          Tips = 0,
                                                                          TransactionUniqueNumber = s.First().MerchantID + DateTime.Now.ToString("HHmmssfff"),
                                                                          ReceiverPhone = s.First().ReceiverPhone,
                                                                          Commission = s.Sum(p => p.Commission),
                                                                          isWalletSO = s.First().isWalletSO,
                                                                          isPrepaid = s.First().isPrepaid,
                                                                          LastSOExecutionDate = s.First().LastSOExecutionDate,
                                                                          SOMinAmount_LimitDays = s.First().SOMinAmount_LimitDays,
                                                                          SOType = "EOW",
                                                                          fee = s.Sum(p => p.fee),
                                                                      }).ToList();

                                                                    // The raw wallet rows are replaced by the merged
                                                                    // rows, so wallet money is not counted twice in the
                                                                    // final grouping.
                                                                    merchantPaymentsRecords_.RemoveAll(p => p.TranType.ToUpper().Equals("WALLETTOPHILOSHOPIC"));
                                                                    // The merged wallet rows carry Tips 0, a Commission
                                                                    // that is already an amount, and no TranType. They
                                                                    // then take part in the final grouping like any
                                                                    // other record.
                                                                    merchantPaymentsRecords_.AddRange(wallet);
                                                                }

                                                                // Every record, merged wallet rows included, is
                                                                // grouped per standing order. Amount is the sum of
                                                                // Amount minus Tips, so a row with Amount "105.00"
                                                                // and Tips 5 adds 100, and Tips are summed apart.
                                                                // For static-commission groups, which the key keeps
                                                                // unmixed, Commission sums the stored amounts.
                                                                // Otherwise, if the first row's Commission is 0 the
                                                                // result is 0; if not, each row adds its rate
                                                                // percent of the net amount, rounded to two places
                                                                // and at least 0.01. A 2% row on 100 adds 2.00, and
                                                                // a row over its CommissionLimit adds 0.01. The
                                                                // group index n is added in milliseconds to the time
                                                                // suffix.
                                                                List<SOPaymentRecord> groupedRecords = merchantPaymentsRecords_
                                                                .GroupBy(p => new { p.BeneficiaryAccount, p.BeneficiaryName, p.Currency, p.Country, p.DebitAccountNumber, p.PurposeOfPaymentCode, p.ExecutionDateOfPayment, p.MerchantID, p.SOID, p.LastSOExecutionDate, p.SOMinAmount_LimitDays, p.isStaticCommission, p.isWalletSO, p.isPrepaid })
                                                              .Select((pr, n) => new SOPaymentRecord
                                                              {
                                                                  SOID = pr.First().SOID,
                                                                  MerchantID = pr.First().MerchantID,
                                                                  DebitAccountNumber = pr.First().DebitAccountNumber,
                                                                  BeneficiaryAccount = pr.First().BeneficiaryAccount,
                                                                  BeneficiaryName = pr.First().BeneficiaryName,
                                                                  Country = pr.First().Country,
                                                                  Currency = pr.First().Currency,
                                                                  PurposeOfPaymentCode = pr.First().PurposeOfPaymentCode,
                                                                  ExecutionDateOfPayment = pr.First().ExecutionDateOfPayment,
                                                                  isStaticCommission = pr.First().isStaticCommission,
                                                                  Amount = (pr.Sum(p => decimal.Parse(p.Amount) - p.Tips)).ToString(),
                                                                  Tips = pr.Sum(p => p.Tips),
                                                                  TransactionUniqueNumber = pr.First().MerchantID + DateTime.Now.AddMilliseconds(n).ToString("HHmmssfff"),
                                                                  ReceiverPhone = pr.First().ReceiverPhone,
                                                                  Commission = pr.First().isStaticCommission ? pr.Sum(p => p.Commission) : (pr.First().Commission == 0 ? 0 : pr.Sum(p => Math.Max(Math.Round((decimal.Parse(p.Amount) - p.Tips) * ((p.CommissionLimit == 0 ? p.Commission : (commissionCumulations[p.MerchantID.ToString()] > p.CommissionLimit ? 0 : p.Commission)) / 100), 2), 0.01M))),
                                                                  isWalletSO = pr.First().isWalletSO,
                                                                  isPrepaid = pr.First().isPrepaid,
                                                                  LastSOExecutionDate = pr.First().LastSOExecutionDate,
                                                                  SOMinAmount_LimitDays = pr.First().SOMinAmount_LimitDays,
                                                                  SOType = "EOW",
                                                                  fee = pr.Sum(p => p.fee),

                                                              }).ToList();

                                                                // Minimum amounts are keyed by MerchantID as a
                                                                // string. An empty result stops the batch with a
                                                                // settings error, and a merchant missing from a
                                                                // non-empty dictionary throws during the filter
                                                                // below.
                                                                Dictionary<string, decimal> SOMinAmounts = Global.getInstance("EOW").getSOMinAmounts();
                                                                if (SOMinAmounts != null && SOMinAmounts.Count > 0)
                                                                {


                                                                    // A group is kept if its gross value (Amount minus
                                                                    // Commission plus Tips, with fee not subtracted)
                                                                    // reaches the merchant minimum, or if
                                                                    // LastSOExecutionDate plus SOMinAmount_LimitDays has
                                                                    // passed. For example, 48.00 - 1.00 + 2 = 49 against
                                                                    // a minimum of 50 fails, but a last run 10 days ago
                                                                    // with a limit of 7 keeps the group. Groups dropped
                                                                    // here are not executed on this tick.
                                                                    groupedRecords = groupedRecords.Where(r => (decimal.Parse(r.Amount) - r.Commission + r.Tips >= SOMinAmounts[r.MerchantID.ToString()]) || (r.LastSOExecutionDate.AddDays(r.SOMinAmount_LimitDays) <= DateTime.Now)).ToList();
                                                                    if (!verifyErrors)
                                                                    {

                                                                        decimal TotalAmountOfGroup = groupedRecords.Select(r => decimal.Parse(r.Amount) - r.Commission - r.fee + r.Tips).Sum();
                                                                        int totalNbrOfRecords = groupedRecords.Count;
                                                                        StandingOrder so_ = null;
                                                                        bool errorFound = false;
                                                                        string errorMsgFound = "";
                                                                        string successSOInfo = "";
                                                                        bool allExecuted = true;

                                                                        // Each record increments at most one outcome
                                                                        // counter, except that a record pushed with a failed
                                                                        // history write counts both as executed or
                                                                        // submit-error and as a DB error. The counters feed
                                                                        // the summary mail or log after the loop.
                                                                        int countExecuted = 0;
                                                                        int countPending = 0;
                                                                        int countAPIErrorInitiation = 0;
                                                                        int countAPIErrorSubmit = 0;
                                                                        int countSubmitError = 0;
                                                                        int countDBError = 0;
                                                                        int countWalletIBANError = 0;
                                                                        int countExceptionErrors = 0;
                                                                        // An exception for one record leaves the loop, so
                                                                        // the records after it are not processed and no
                                                                        // summary is sent; the catch block then applies the
                                                                        // default delay.
                                                                        for (int i = 0; i < groupedRecords.Count; i++)
                                                                        {
                                                                            // The per-record state is cleared at the start of
                                                                            // each pass, so a previous record's error flag or
                                                                            // message never carries into the next one.
                                                                            so_ = null;
                                                                            errorFound = false;
                                                                            errorMsgFound = "";
                                                                            successSOInfo = "";

                                                                            // The platform account number is read from the
                                                                            // Global instance and passed through
                                                                            // AesDecryptString on every iteration, then compared
                                                                            // with each record's beneficiary account.
                                                                            string decIXRIRIOAccountNumber = encDec.AesDecryptString(Global.getInstance("EOW").IXRIRIOAccountNo, "");

                                                                            // Only the last ten characters of each account are
                                                                            // compared. Either value shorter than ten characters
                                                                            // makes Substring throw. A match sends the record to
                                                                            // the wallet-IBAN error branch at the bottom instead
                                                                            // of paying it.
                                                                            if (!decIXRIRIOAccountNumber.Substring(decIXRIRIOAccountNumber.Length - 10).Equals(groupedRecords[i].BeneficiaryAccount.Substring(groupedRecords[i].BeneficiaryAccount.Length - 10)))
                                                                            {
                                                                                // The lookup returns a comma-separated "BIC,bank
                                                                                // name,charging option". A result with fewer than
                                                                                // three fields, such as "error", counts as an empty
                                                                                // BIC.
                                                                                string loadBICBNameStatusCharging = Global.getInstance("").getBICFromIBAN(groupedRecords[i].BeneficiaryAccount, groupedRecords[i].Amount);
                                                                                // A null or empty lookup result ends up in the same
                                                                                // "BIC empty or Name empty" error as a result with
                                                                                // missing fields.
                                                                                if (!string.IsNullOrEmpty(loadBICBNameStatusCharging))
                                                                                {
                                                                                    string[] bicBankNamebalStutsCharge = loadBICBNameStatusCharging.Split(new[] { "," }, StringSplitOptions.None);
                                                                                    if (bicBankNamebalStutsCharge.Length > 2 && !string.IsNullOrEmpty(bicBankNamebalStutsCharge[0]) && !string.IsNullOrEmpty(bicBankNamebalStutsCharge[1]))
                                                                                    {

                                                                                        // The first field fills both BankBIC and
                                                                                        // BeneficiaryBank. These values are written onto the
                                                                                        // grouped record before it is passed to
                                                                                        // reconcilePrepaidSO or initiatePayment.
                                                                                        groupedRecords[i].BankBIC = bicBankNamebalStutsCharge[0];
                                                                                        groupedRecords[i].BeneficiaryBank = bicBankNamebalStutsCharge[0];
                                                                                        groupedRecords[i].BankName = bicBankNamebalStutsCharge[1];
                                                                                        groupedRecords[i].ChargingOption = bicBankNamebalStutsCharge[2];

                                                                                        // A bank name containing ASTRO in upper case is paid
                                                                                        // at any hour. Any other bank needs the current hour
                                                                                        // to be at or before the ExtTrsfTime hour, so "14"
                                                                                        // allows 14:59 but not 15:00. If EOWTime is later
                                                                                        // than ExtTrsfTime, such records are always counted
                                                                                        // as pending on the batch tick.
                                                                                        if (groupedRecords[i].BankName.ToUpper().Contains("ASTRO") || ((!groupedRecords[i].BankName.ToUpper().Contains("ASTRO"))
                                                                                            && (DateTime.Now.Hour <= int.Parse(Global.getInstance("EOW").ExtTrsfTime))
                                                                                            && Global.getInstance("EOW").IsBusinessDay(DateTime.Now)))
                                                                                        {
                                                                                            // Raw rows are matched only on merchant, SO id, and
                                                                                            // beneficiary account trimmed and compared
                                                                                            // case-insensitively. Raw rows of every group
                                                                                            // sharing those three values are included, and
                                                                                            // wallet rows appear here with their own numbers
                                                                                            // rather than the merged one.
                                                                                            var selectedTrans = nonWalletPhilo.FindAll(p => p.MerchantID == groupedRecords[i].MerchantID && p.SOID == groupedRecords[i].SOID &&
                                                                                               p.BeneficiaryAccount.ToLower().Trim().Equals(groupedRecords[i].BeneficiaryAccount.ToLower().Trim()));

                                                                                            // MapToTrans is the comma-joined list of raw
                                                                                            // transaction numbers, such as "T1,T2,T3". It later
                                                                                            // names the transactions in history, reports and
                                                                                            // reconciliation updates, and it is an empty string
                                                                                            // when nothing matched.
                                                                                            String map = "";
                                                                                            foreach (var item in selectedTrans)
                                                                                            {
                                                                                                map += item.TransactionUniqueNumber + ",";
                                                                                            }
                                                                                            groupedRecords[i].MapToTrans = map.TrimEnd(',');

                                                                                            string returnStatus = "";
                                                                                            // Prepaid records are reconciled and never go
                                                                                            // through initiatePayment, and wallet standing
                                                                                            // orders are refused for EOW. All other records take
                                                                                            // the payment API path.
                                                                                            if (groupedRecords[i].isPrepaid)
                                                                                            {
                                                                                                // This test looks at whether the whole batch had
                                                                                                // wallet rows, not whether this record did. That
                                                                                                // choice decides whether the real Commission and net
                                                                                                // total are passed, or zeros.
                                                                                                if (noWallet != null && noWallet.Count > 0)
                                                                                                {
                                                                                                    // The net is Amount minus Commission minus fee plus
                                                                                                    // Tips. Amount "98.00", Commission 1.50, fee 0.50
                                                                                                    // and Tips 2 give 98.00, the same formula used for
                                                                                                    // the history TotalAmount below.
                                                                                                    decimal totalAmount = decimal.Parse(groupedRecords[i].Amount) - groupedRecords[i].Commission - groupedRecords[i].fee + groupedRecords[i].Tips;

                                                                                                    if (Global.getInstance("").isTrace)
                                                                                                    {
                                                                                                        Global.getInstance("").Log("EOWProcess", "INFO", "Amount: " + decimal.Parse(groupedRecords[i].Amount) + ", Commission: " + groupedRecords[i].Commission + ",Tips: " + groupedRecords[i].Tips, DateTime.Now);
                                                                                                    }
                                                                                                    // The count passed is the number of raw transactions
                                                                                                    // matched above, so it can differ from the number of
                                                                                                    // rows merged into this grouped record.
                                                                                                    returnStatus = Global.getInstance("EOW").reconcilePrepaidSO(groupedRecords[i],
                                                                                                            "EOW"
                                                                                                            , selectedTrans == null ? 0 : selectedTrans.Count
                                                                                                            , ""
                                                                                                            , groupedRecords[i].Commission,
                                                                                                            totalAmount);
                                                                                                }
                                                                                                else
                                                                                                {
                                                                                                    returnStatus = Global.getInstance("EOW").reconcilePrepaidSO(groupedRecords[i],
                                                                                                            "EOW"
                                                                                                            , selectedTrans == null ? 0 : selectedTrans.Count
                                                                                                            , ""
                                                                                                            , 0,
                                                                                                            0);
                                                                                                }

                                                                                                // Any status ending in SUCCESS, after trimming and
                                                                                                // in any case, gets a report here. The counting
                                                                                                // below, however, treats only a status equal to
                                                                                                // SUCCESS as executed; a longer status that only
                                                                                                // ends in SUCCESS is counted as an initiation error
                                                                                                // there.
                                                                                                if (returnStatus.ToUpper().Trim().EndsWith("SUCCESS"))
                                                                                                {
                                                                                                    bool shouldSendSOReport = groupedRecords[i].fee > 0;

                                                                                                    // Only the exact reply "Sent" counts as delivered.
                                                                                                    // Any other reply, null included, is logged as a
                                                                                                    // warning and mailed to emailsToAlert, and the
                                                                                                    // record is still reconciled.
                                                                                                    String reportStatus = Global.getInstance("EOW").sendSOReport(groupedRecords[i].MapToTrans, "MapToTrans", groupedRecords[i].BankName, "");
                                                                                                    if (!string.IsNullOrEmpty(reportStatus) && reportStatus.Equals("Sent"))
                                                                                                    {
                                                                                                        Global.getInstance("EOW").Log("RecPROCESS", "SUCCESS", "TransimIDs " + groupedRecords[i].MapToTrans + " reconciled, Report Status : " + reportStatus, DateTime.Now);
                                                                                                    }
                                                                                                    else
                                                                                                    {
                                                                                                        Global.getInstance("EOW").Log("RecPROCESS", "WARNING", "TransimIDs " + groupedRecords[i].MapToTrans + " reconciled, Report Status : " + reportStatus, DateTime.Now);
                                                                                                        Global.getInstance("EOW").SendNewMailReport(Global.getInstance("EOW").emailsToAlert, "SOReport not sent", "TransimIDs " + groupedRecords[i].MapToTrans + " Report Status : " + reportStatus, "", "", "");
                                                                                                    }
                                                                                                }
                                                                                                else
                                                                                                {
                                                                                                    Global.getInstance("EOW").Log("RecPROCESS", "WARNING", "TransimIDs " + groupedRecords[i].MapToTrans + " reconciliationStatus: " + returnStatus, DateTime.Now);
                                                                                                    Global.getInstance("EOW").SendNewMailReport(Global.getInstance("EOW").emailsToAlert, "SO Not Reconciled", "TransimIDs " + groupedRecords[i].MapToTrans + " reconciliationStatus: " + returnStatus, "", "", "");

                                                                                                }
                                                                                            }
                                                                                            else if (groupedRecords[i].isWalletSO)
                                                                                            {
                                                                                                // This synthetic status is matched exactly in the
                                                                                                // failure branch below, where it becomes the
                                                                                                // "Feature not available for EOW SOs" error.
                                                                                                returnStatus = "ERRORWALLETIBAN";
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                // The payment call's text decides the outcome. Only
                                                                                                // the exact phrases tested below count as completed
                                                                                                // or as a submit error, and every other text is
                                                                                                // counted as a failure.
                                                                                                returnStatus = Global.getInstance("EOW").initiatePayment(groupedRecords[i], "EOW");
                                                                                            }

                                                                                            // The three statuses handled together are a
                                                                                            // completed initiation and submission, a submit API
                                                                                            // error after initiation, and SUCCESS from prepaid
                                                                                            // reconciliation. Each of them is reported as "SO
                                                                                            // generated" in the outcome messages.
                                                                                            if (returnStatus.Contains("Payment Initiation And Submission Completed")
                                                                                                || returnStatus.ToUpper().Equals("SUBMIT API ERROR") || returnStatus.ToUpper().Equals("SUCCESS"))
                                                                                            {

                                                                                                // These default to "true" so that a prepaid SUCCESS,
                                                                                                // which writes no history here, is counted as
                                                                                                // executed with a positive message.
                                                                                                string successPushedToHistory = "true";
                                                                                                string updatedMerchantLastSODate = "true";
                                                                                                string reconciledStatus = "true";

                                                                                                // Only API results write a history entry. Prepaid
                                                                                                // reconciliation does not create a StandingOrder
                                                                                                // here.
                                                                                                if (returnStatus.Contains("Payment Initiation And Submission Completed")
                                                                                                || returnStatus.ToUpper().Equals("SUBMIT API ERROR"))
                                                                                                {
                                                                                                    so_ = new StandingOrder();
                                                                                                    so_.IBAN = groupedRecords[i].BeneficiaryAccount;
                                                                                                    so_.MerchantID = groupedRecords[i].MerchantID;
                                                                                                    so_.MerchantSOID = groupedRecords[i].SOID;
                                                                                                    so_.SOType = "EOW";
                                                                                                    so_.XLSFilePath = "";
                                                                                                    // The history total is the net paid out, Amount
                                                                                                    // minus Commission minus fee plus Tips. For Amount
                                                                                                    // "98.00", Commission 1.50, fee 0.50 and Tips 2 it
                                                                                                    // is 98.00, with fee and commission stored in their
                                                                                                    // own fields.
                                                                                                    so_.TotalAmount = decimal.Parse(groupedRecords[i].Amount) - groupedRecords[i].Commission - groupedRecords[i].fee + groupedRecords[i].Tips;
                                                                                                    so_.TotalFee = groupedRecords[i].fee;
                                                                                                    so_.TotalCommission = groupedRecords[i].Commission;
                                                                                                    so_.MapToTrans = map.TrimEnd(',');
                                                                                                    so_.TotalNbrOfRecords = selectedTrans == null ? 0 : selectedTrans.Count;
                                                                                                    so_.SOUniqueNumber = groupedRecords[i].TransactionUniqueNumber;

                                                                                                    // The history write must succeed before the merchant
                                                                                                    // date and reconciliation updates run. If it fails,
                                                                                                    // neither update is attempted, and the record is
                                                                                                    // counted as a DB error below.
                                                                                                    successPushedToHistory = Global.getInstance("EOW").pushStandingOrder(so_);
                                                                                                    if (successPushedToHistory.Trim().ToLower().Equals("true"))
                                                                                                    {
                                                                                                        // A failed lastSODate update is only logged; it does
                                                                                                        // not change the outcome counters or the error
                                                                                                        // notification.
                                                                                                        updatedMerchantLastSODate = Global.getInstance("EOW").updateMerchantLastSODate(so_.MerchantID);

                                                                                                        if (string.IsNullOrEmpty(updatedMerchantLastSODate) || updatedMerchantLastSODate.Trim().ToLower().Equals("false") || updatedMerchantLastSODate.Trim().ToLower().Equals("error"))
                                                                                                        {
                                                                                                            Global.getInstance("EOW").Log("EOWPROCESS", "WARNING", "Failed to update lastSODate  for merchant id : " + so_.MerchantID + ". Check Why Could not update", DateTime.Now);
                                                                                                        }

                                                                                                        // Transactions behind a submit API error are flagged
                                                                                                        // with status 5 and completed ones with status 1.
                                                                                                        // Only a failed 5 update triggers an SMS to the
                                                                                                        // alert numbers.
                                                                                                        if (returnStatus.ToUpper().Equals("SUBMIT API ERROR"))
                                                                                                        {
                                                                                                            reconciledStatus = Global.getInstance("EOW").updateTransactionReconciliationStatus(map.TrimEnd(','), 5);
                                                                                                            if (!reconciledStatus.Trim().ToLower().Equals("true"))
                                                                                                            {
                                                                                                                // The SMS goes through the Global instance keyed ""
                                                                                                                // but uses the "EOW" instance's mobileNbrsToAlert as
                                                                                                                // its recipients.
                                                                                                                Global.getInstance("").SendDirectSMS(Global.getInstance("EOW").mobileNbrsToAlert, "EOW-SOUniqueNumber : " + so_.SOUniqueNumber + " returned " + returnStatus + " but was not flagged (5). Failed to Update isReconciled.");
                                                                                                            }
                                                                                                        }
                                                                                                        else
                                                                                                        {
                                                                                                            reconciledStatus = Global.getInstance("EOW").updateTransactionReconciliationStatus(map.TrimEnd(','), 1);
                                                                                                        }

                                                                                                        // Both status codes are checked with the same test;
                                                                                                        // a null, empty, false or error reply is logged as a
                                                                                                        // warning, and the counters are not touched.
                                                                                                        if (string.IsNullOrEmpty(reconciledStatus) || reconciledStatus.Trim().ToLower().Equals("false") || reconciledStatus.Trim().ToLower().Equals("error"))
                                                                                                        {
                                                                                                            Global.getInstance("EOW").Log("EOW", "WARNING", "Failed to update isReconciled  for transaction transimids : " + map.TrimEnd(',') + ". Check Why Could not update", DateTime.Now);
                                                                                                        }


                                                                                                    }
                                                                                                }

                                                                                                // Completed and SUCCESS results count as executed.
                                                                                                // The history outcome decides whether the record is
                                                                                                // also reported as a DB error.
                                                                                                if (returnStatus.Contains("Payment Initiation And Submission Completed") || returnStatus.ToUpper().Equals("SUCCESS"))
                                                                                                {
                                                                                                    countExecuted += 1;
                                                                                                    if (successPushedToHistory.Trim().ToLower().Equals("true"))
                                                                                                    {
                                                                                                        successSOInfo = "SO  generated and pushed to SO History. isReconciled :  " + reconciledStatus + " , lastSOUpdated : " + updatedMerchantLastSODate;
                                                                                                    }
                                                                                                    else
                                                                                                    {
                                                                                                        // The payment went through but no history entry
                                                                                                        // exists, so the record is counted both as executed
                                                                                                        // and as a DB error.
                                                                                                        countDBError += 1;
                                                                                                        allExecuted = false;
                                                                                                        errorFound = true;
                                                                                                        errorMsgFound = "SO  generated but was NOT pushed to SO History. isReconciled :  " + reconciledStatus + " , lastSOUpdated : " + updatedMerchantLastSODate;
                                                                                                    }
                                                                                                }
                                                                                                else if (returnStatus.ToUpper().Equals("SUBMIT API ERROR"))
                                                                                                {

                                                                                                    // A submit error is counted even when history and
                                                                                                    // the status 5 flag were written, so it still
                                                                                                    // triggers the error notification.
                                                                                                    countAPIErrorSubmit += 1;
                                                                                                    if (successPushedToHistory.Trim().ToLower().Equals("true"))
                                                                                                    {
                                                                                                        allExecuted = false;
                                                                                                        errorFound = true;
                                                                                                        errorMsgFound = "SUBMIT API ERROR: SO  generated and pushed to SO History. isReconciled to 5:  " + reconciledStatus + " , lastSOUpdated : " + updatedMerchantLastSODate;
                                                                                                    }
                                                                                                    else
                                                                                                    {
                                                                                                        countDBError += 1;
                                                                                                        allExecuted = false;
                                                                                                        errorFound = true;
                                                                                                        errorMsgFound = "SUBMIT API ERROR: SO  generated but was NOT pushed to SO History. isReconciled to 5:  " + reconciledStatus + " , lastSOUpdated : " + updatedMerchantLastSODate;

                                                                                                    }
                                                                                                }
                                                                                                else
                                                                                                {
                                                                                                    // Nothing reaches this branch while the outer test
                                                                                                    // and these inner tests check the same three
                                                                                                    // statuses; it counts as an exception error.
                                                                                                    allExecuted = false;
                                                                                                    errorFound = true;
                                                                                                    errorMsgFound = "Invalid returnStatus, Sould not happen: " + returnStatus;
                                                                                                    countExceptionErrors+= 1;
                                                                                                }
                                                                                            }
                                                                                            else {

                                                                                                // The failure statuses are told apart by text. A
                                                                                                // submit-processing error is matched by substring,
                                                                                                // ERRORWALLETIBAN must match exactly, and anything
                                                                                                // else is counted as an initiation error, with the
                                                                                                // raw status kept as the message.
                                                                                                if (returnStatus.Contains("Error in submit function processing"))
                                                                                                {
                                                                                                    countSubmitError += 1;
                                                                                                    allExecuted = false;
                                                                                                    errorFound = true;
                                                                                                    errorMsgFound = returnStatus;
                                                                                                }
                                                                                                else if (returnStatus.Equals("ERRORWALLETIBAN"))
                                                                                                {
                                                                                                    allExecuted = false;
                                                                                                    errorFound = true;
                                                                                                    errorMsgFound = "Feature not available for EOW SOs";
                                                                                                    countWalletIBANError += 1;
                                                                                                }
                                                                                                else { allExecuted = false; errorFound = true; errorMsgFound = returnStatus; countAPIErrorInitiation += 1; }
                                                                                            }
                                                                                        
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            // A record waiting for the transfer window raises no
                                                                                            // error notification and writes no history, so the
                                                                                            // same transactions are still in the history list
                                                                                            // when a later run picks them up.
                                                                                            allExecuted = false;
                                                                                            verifyErrors = false;
                                                                                             Global.getInstance("EOW").Log("EOWPROCESS", "WARNING", "Inter Bank Transfer - Waiting for hour  : " + Global.getInstance("EOW").ExtTrsfTime+ " and/or weekdays", DateTime.Now);
                                                                                            countPending += 1;
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // The lookup answered, but with fewer than three
                                                                                        // fields or an empty BIC or bank name, so the record
                                                                                        // is not paid and is counted as a DB error.
                                                                                        allExecuted = false;
                                                                                        errorFound = true;
                                                                                        errorMsgFound = "BIC empty or Name empty";
                                                                                        countDBError += 1;
                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    // An empty lookup result is counted the same way as
                                                                                    // a malformed one.
                                                                                    allExecuted = false;
                                                                                    errorFound = true;
                                                                                    errorMsgFound = "BIC empty or Name empty";
                                                                                    countDBError+= 1;
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                // A record whose beneficiary ends in the same ten
                                                                                // characters as the platform account is refused on
                                                                                // the EOW path.
                                                                                allExecuted = false;
                                                                                errorFound = true;
                                                                                errorMsgFound = "WALLET IBAN AND NOT REGISTERED AS EOBD SO";
                                                                                countWalletIBANError+= 1;
                                                                            }

                                                                            // Each failed record is logged and raised as a
                                                                            // back-office notification one at a time, so one
                                                                            // batch can produce several notifications.
                                                                            if (errorFound)
                                                                            {
                                                                                Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", errorMsgFound, DateTime.Now);

                                                                                ModuleNotification moduleNotification = new ModuleNotification();
                                                                                moduleNotification.subject = "EOW SO";
                                                                                moduleNotification.body = errorMsgFound;
                                                                                moduleNotification.date = DateTime.Now;
                                                                                moduleNotification.module_name = "Standing Order";
                                                                                // All EOW failures use the same subject, module name
                                                                                // and priority 1; only the body differs.
                                                                                moduleNotification.priority = 1;

                                                                                // Only "false" or "error" replies are treated as not
                                                                                // notified. Either way the record's error was
                                                                                // already logged above.
                                                                                string pushingStatus = Global.getInstance("EOW").pushBOModuleNotification(moduleNotification);
                                                                                if (pushingStatus.ToLower().Trim().Equals("false") || pushingStatus.ToLower().Equals("error"))
                                                                                {
                                                                                    Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", "For Loop -NOT NOTIFIED => " + errorMsgFound, DateTime.Now);
                                                                                }
                                                                                else
                                                                                {
                                                                                    Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", "For Loop -NOTIFIED => " + errorMsgFound, DateTime.Now);
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                Global.getInstance("EOW").Log("EOWPROCESS", "SUCCESS", successSOInfo, DateTime.Now);
                                                                            }
                                                                        }

                                                                        // With no failures or pending records, a short
                                                                        // success mail is sent. This also happens when the
                                                                        // minimum-amount filter left nothing to execute,
                                                                        // because allExecuted starts as true.
                                                                        if (allExecuted)
                                                                        {
                                                                            Global.getInstance("EOW").SendNewMailReport(Global.getInstance("EOW").emailsToAlert, "EOW SO Execution", "EOW SO executed", "", "", "");
                                                                        }
                                                                        else
                                                                        {
                                                                            // A full count mail goes out when at least one
                                                                            // record was executed or reached the submit step. If
                                                                            // nothing got that far, the same counts are only
                                                                            // logged, and no mail is sent.
                                                                            if (countExecuted > 0 || countAPIErrorSubmit > 0)
                                                                            {
                                                                                Global.getInstance("EOW").SendNewMailReport(Global.getInstance("EOW").emailsToAlert, "EOW SO executed", "Executed: " + countExecuted + System.Environment.NewLine + "Pending: " + countPending + System.Environment.NewLine + "APIError(Initiation): " + countAPIErrorInitiation + System.Environment.NewLine + "APIError(Submit): " + countAPIErrorSubmit + System.Environment.NewLine + "SubmitProcessError: " + countSubmitError + System.Environment.NewLine + "DBError(Couldnt push SO or update IsRec): " + countDBError + System.Environment.NewLine + "WalletSOIBANError: " + countWalletIBANError + System.Environment.NewLine + "Exception(Invalid Return Status): " + countExceptionErrors, "", "", "");
                                                                            }
                                                                            else
                                                                            {
                                                                                Global.getInstance("EOW").Log("EOWProcess", "LOG ERRORS", "EOW SO Results:" + System.Environment.NewLine + "Executed: " + countExecuted + System.Environment.NewLine + "Pending: " + countPending + System.Environment.NewLine + "APIError(Initiation): " + countAPIErrorInitiation + System.Environment.NewLine + "APIError(Submit): " + countAPIErrorSubmit + System.Environment.NewLine + "SubmitProcessError: " + countSubmitError + System.Environment.NewLine + "DBError(Couldnt push SO or update IsRec): " + countDBError + System.Environment.NewLine + "WalletSOIBANError: " + countWalletIBANError + System.Environment.NewLine + "Exception(Invalid Return Status): " + countExceptionErrors, DateTime.Now);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // Without minimum amounts no record is executed, and
                                                                    // the default delay is applied after the chain ends.
                                                                    verifyErrors = true;
                                                                    errorMessage = "Couldn't get SOMinAMounts";
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // A missing cumulation dictionary stops the batch
                                                                // before any grouping, since the commission formula
                                                                // needs it.
                                                                verifyErrors = true;
                                                                errorMessage = "Couldn't get CommissionCumulation";
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // An empty history is a normal result, not an error,
                                                            // and the next tick waits the configured EOW delay.
                                                            verifyErrors = false;
                                                            Global.getInstance("EOW").Log("EOWPROCESS", "WARNING", "Merchant Transactions list empty or null", DateTime.Now);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        verifyErrors = true;
                                                        errorMessage = "Couldn't get utilities from DB";
                                                    }
                                                }
                                                else
                                                {
                                                    verifyErrors = true;
                                                    errorMessage = "Couldn't check if service is on production from DB";
                                                }
                                            }
                                            else
                                            {
                                                verifyErrors = true;
                                                errorMessage = "Couldn't get sys accounts from DB";
                                            }
                                        }
                                        else
                                        {
                                            verifyErrors = true;
                                            errorMessage = "Couldn't get sms config from DB";
                                        }
                                    }
                                    else
                                    {
                                        verifyErrors = true;
                                        errorMessage = "Couldn't get sys config from DB";
                                    }
                                }
                                else
                                {
                                    // Off the EOW hour on the right day, the next check comes one
                                    // hour later instead of after the configured delay.
                                    EOWTimer.Interval = 60 * 60 * 1000;
                                    verifyErrors = false;
                                    Global.getInstance("EOW").Log("EOWPROCESS", "WARNING", "Waiting for hour  : " + Global.getInstance("EOW").EOWTime, DateTime.Now);
                                }
                            }
                            else
                            {
                                // On any other weekday the interval stays at srv_EOWMsTimeDelay,
                                // so the service keeps checking at that pace until the EOW day.
                                verifyErrors = false;
                                Global.getInstance("EOW").Log("EOWPROCESS", "WARNING", "Waiting for day  : " + Global.getInstance("EOW").EOWDay, DateTime.Now);
                            }

                            // Only the settings-chain failures set verifyErrors. They log their
                            // message and fall back to defaultEOWTimerDelay, which replaces the
                            // interval chosen above.
                            if (verifyErrors)
                            {
                                Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", errorMessage, DateTime.Now);
                                EOWTimer.Interval = Global.getInstance("EOW").defaultEOWTimerDelay;
                            }
                            else
                            {
                                verifyErrors = false;
                            }
                        }

                        // The line logs the interval the next tick will use, whichever branch set
                        // it, together with whether the maintenance and process check allowed the
                        // batch.
                        Global.getInstance("EOW").Log("EOWPROCESS", "OUT", "isProcessON = " + isProcessON.ToString() + " NEXT TICK = " + (EOWTimerTick + 1) + " IN " + EOWTimer.Interval  + " ms", DateTime.Now);
                        EOWTimer.Enabled = true;
                    }
                    else
                    {
                        // With no usable config on a business day, the tick ends the same way as
                        // on a non-business day: default delay and an error log.
                        EOWTimer.Interval = Global.getInstance("EOW").defaultEOWTimerDelay;

                        Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service " + " NEXT TICK = " + (EOWTimerTick + 1) + " IN " + EOWTimer.Interval + " ms", DateTime.Now);
                        EOWTimer.Enabled = true;
                    }
                }
                   
            }
            catch (Exception ex)
            {
                // The catch block uses the same default delay as a settings failure. Only
                // ex.Message is logged, so the stack trace and the failing record are not
                // recorded.
                EOWTimer.Interval = Global.getInstance("EOW").defaultEOWTimerDelay;
                Global.getInstance("EOW").Log("EOWPROCESS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                EOWTimer.Enabled = true;
            }
            finally
            {
                // This re-enables the timer even if logging in the catch block throws, so the
                // service never stops ticking until it is stopped.
                EOWTimer.Enabled = !isStopped;
            }
        }
    }
}
