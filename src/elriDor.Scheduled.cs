/*
 * Runs one scheduled standing-order pass each time the service timer fires: it loads settings into
 * the Global instance and, during the configured hour, turns merchant payment rows into
 * standing-order payments. Rows from getMerchantPaymentsHistory go through three groupings, a
 * minimum-amount filter and a per-record loop that looks up the bank, reconciles prepaid records
 * or starts a payment, and pushes results to history. Later steps read settings such as
 * srv_ScheduledMsTimeDelay, ScheduledTime and ExtTrsfTime from Global properties after the
 * matching set calls, so those calls keep their order. The timer is off while a pass runs and is
 * turned back on at the end, with the default delay after a settings failure or exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using elriDor.Model;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Timers;
using Microsoft.WindowsAzure.Storage;

namespace elriDor
{
    public partial class elriDor : ServiceBase
    {
        /// <summary>
        /// Has the signature of a System.Timers elapsed handler, so ScheduledTimer calls it on each
        /// tick. All work runs inside one try block, so any exception ends the pass early and falls
        /// to the catch. The catch re-arms the timer with the default delay.
        /// </summary>
        public void ScheduledWorkProcess(object sender, ElapsedEventArgs e)
        {
            try
            {
                // hasError and exceptionStr hold the first settings failure met on the way down
                // the nested checks. They are read only once, after the hour check, to pick the
                // next interval and log the reason.
                bool hasError = false;
                string exceptionStr = "";
                // The timer is switched off before any work starts, so it raises no further
                // elapsed events while this pass runs. Each exit path turns it back on: the end of
                // the configured branch, the missing-config branch, the catch and the finally.
                this.ScheduledTimer.Enabled = false;
                // The counter only feeds the log lines. The OUT messages print it plus one as the
                // number of the coming tick.
                this.ScheduledTimerTick++;
                Global.getInstance("Scheduled").Log("ScheduledPROCESS", "IN", "CURRENT Scheduled TICK = " + this.ScheduledTimerTick, DateTime.Now);
                // The service configuration is fetched again on every tick, so delays and hours
                // changed in the store take effect on the next pass without a restart.
                SOExec_Config srvConfig = Global.getInstance("Scheduled").getSOConfig();
                // A null config or a scheduled delay of zero both count as missing configuration.
                // Nothing is processed, and the else branch re-arms the timer with
                // defaultScheduledTimerDelay.
                if(srvConfig!=null && srvConfig.srv_ScheduledMsTimeDelay!=0)
                {
                    // Copies every field of the fetched config into a dictionary keyed by the
                    // field's own name, for setSOConfigUtilities. The keys are plain strings, so a
                    // renamed key here no longer matches what the setter looks for.
                    Dictionary<string, object> soconfigdic = new Dictionary<string, object>();
                    soconfigdic.Add("srv_RTMsTimeDelay", srvConfig.srv_RTMsTimeDelay);
                    soconfigdic.Add("srv_EOWMsTimeDelay", srvConfig.srv_EOWMsTimeDelay);
                    soconfigdic.Add("srv_EOBDMsTimeDelay", srvConfig.srv_EOBDMsTimeDelay);
                    soconfigdic.Add("srv_RecMsTimeDelay", srvConfig.srv_RecMsTimeDelay);
                    soconfigdic.Add("srv_ScheduledMsTimeDelay", srvConfig.srv_ScheduledMsTimeDelay);
                    soconfigdic.Add("srv_autoSwitch", srvConfig.srv_autoSwitch);
                    soconfigdic.Add("EOWTime", srvConfig.EOWTime);
                    soconfigdic.Add("EOBDTime", srvConfig.EOBDTime);
                    soconfigdic.Add("ScheduledTime", srvConfig.ScheduledTime);
                    soconfigdic.Add("EOWDay", srvConfig.EOWDay);
                    soconfigdic.Add("ExtTrsfTime", srvConfig.ExtTrsfTime);
                    soconfigdic.Add("srv_minutesToNotifyMaintenance", srvConfig.srv_minutesToNotifyMaintenance);
                    soconfigdic.Add("ContactPhoneNumber", srvConfig.ContactPhoneNumber);
                    soconfigdic.Add("srv_EOMMsTimeDelay", srvConfig.srv_EOMMsTimeDelay);
                    soconfigdic.Add("EOMTime", srvConfig.EOMTime);
                    soconfigdic.Add("EOMDay", srvConfig.EOMDay);
                    soconfigdic.Add("srv_EODMsTimeDelay", srvConfig.srv_EODMsTimeDelay);
                    soconfigdic.Add("EODTime", srvConfig.EODTime);
                   

                    // Must run before the next lines. The interval and the scheduled hour are then
                    // read back from the Global instance, not from srvConfig.
                    Global.getInstance("Scheduled").setSOConfigUtilities(soconfigdic);
                    // The next pass is first set to the configured delay. A settings failure
                    // further down replaces this with defaultScheduledTimerDelay before the timer
                    // is re-armed.
                    this.ScheduledTimer.Interval = Global.getInstance("Scheduled").srv_ScheduledMsTimeDelay;
                    // When this returns false the whole body is skipped. The pass only logs its
                    // OUT line and re-arms with the configured delay.
                    bool isSrvMaintenanceON = Global.getInstance("Scheduled").checkSrvMaintenanceAndProcess();
                    if (isSrvMaintenanceON)
                    {
                        // The work runs only while the current hour equals ScheduledTime parsed as
                        // an integer. For example, "14" lets every tick from 14:00 to 14:59
                        // through, so a delay shorter than an hour means several ticks pass this
                        // check. Text that is not an integer makes Int32.Parse throw, and the
                        // catch handles it.
                        if(DateTime.Now.Hour == Int32.Parse(Global.getInstance("Scheduled").ScheduledTime))
                        {
                            // The system config must exist and have a non-empty mobileNbrsToAlert.
                            // The alert mails and the SMS later read emailsToAlert and
                            // mobileNbrsToAlert back from the Global instance.
                            SysConfig sysConfig = Global.getInstance("Scheduled").getSysConfig();
                            if (sysConfig != null && !string.IsNullOrEmpty(sysConfig.mobileNbrsToAlert))
                            {

                                // Only these four system fields are handed on. The other alert
                                // targets used later come from them through setSysConfigUtilities.
                                Dictionary<string, object> zacdic = new Dictionary<string, object>();
                                zacdic.Add("mobileNbrsToAlert", sysConfig.mobileNbrsToAlert);
                                zacdic.Add("emailsToAlert", sysConfig.emailsToAlert);
                                zacdic.Add("ixriRioITEmail", sysConfig.ixriRioITEmail);
                                zacdic.Add("ixriRioOpEmail", sysConfig.ixriRioOpEmail);

                                Global.getInstance("Scheduled").setSysConfigUtilities(zacdic);
                                // SMS settings count as present only when SMSSender is non-empty.
                                // The other three fields go through even when they are empty.
                                SMSConfig smsConfig = Global.getInstance("Scheduled").getSMSConfig();
                                if (smsConfig != null && !string.IsNullOrEmpty(smsConfig.SMSSender))
                                {

                                    // A string-valued dictionary, unlike the object-valued ones
                                    // above. The SMS fields are passed to setSMSConfigUtilities as
                                    // text.
                                    Dictionary<string, string> smsdic = new Dictionary<string, string>();
                                    smsdic.Add("SMSSender", smsConfig.SMSSender);
                                    smsdic.Add("SMSSenderID", smsConfig.SMSSenderID);
                                    smsdic.Add("SMSUsername", smsConfig.SMSUsername);
                                    smsdic.Add("SMSPassword", smsConfig.SMSPassword);

                                    Global.getInstance("Scheduled").setSMSConfigUtilities(smsdic);


                                    // An empty or null account list stops the pass with a settings
                                    // error. Otherwise the account whose description contains
                                    // "IXRIRIO" is used below.
                                    List<SysAccount> listSysAccounts = Global.getInstance("Scheduled").getSysAccounts();
                                    if (listSysAccounts != null && listSysAccounts.Count > 0)
                                    {
                                        Dictionary<string, string> acctdic = new Dictionary<string, string>();
                                        // Find returns null when no description contains
                                        // "IXRIRIO". Reading AccountNo then throws, and the catch
                                        // at the end aborts the whole tick.
                                        acctdic.Add("IXRIRIOAccountNo", listSysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).AccountNo);
                                        // Repeats the same search as the line above, so both
                                        // entries come from the first matching account.
                                        acctdic.Add("IXRIRIODescription", listSysAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).Description);

                                        // IXRIRIOAccountNo is read back later from the Global
                                        // instance and passed through AesDecryptString. The value
                                        // stored here is therefore handled as encrypted text.
                                        Global.getInstance("Scheduled").setAccounts(acctdic);
                                        // The production flag comes back as text. Null, empty or
                                        // the literal "error" count as failure.
                                        string isProduction = Global.getInstance("Scheduled").isServiceOnProduction();
                                        if (!string.IsNullOrEmpty(isProduction) && !isProduction.Equals("error"))
                                        {
                                            Dictionary<string, object> srvdic = new Dictionary<string, object>();
                                            // bool.Parse accepts only "true" or "false" in any
                                            // case, with surrounding spaces. Any other reply
                                            // throws, and the pass ends in the catch.
                                            srvdic.Add("isProduction", bool.Parse(isProduction));
                                            Global.getInstance("Scheduled").setServiceUtilities(srvdic);
                                            // An empty or null utility list stops the pass with
                                            // the message "Couldn't get utilities from DB".
                                            List<Utility> Utilities = Global.getInstance("Scheduled").getAppUtilities();
                                            if (Utilities != null && Utilities.Count > 0)
                                            {
                                                // Every API setting is stored twice: the test value
                                                // under its plain key and the production value under
                                                // a "PRODUCTION_" key. The setter gets both sets
                                                // whichever mode is active.
                                                Dictionary<string, string> utilitiesdic = new Dictionary<string, string>();
                                                // Each lookup takes the first Utility whose key
                                                // matches exactly, with case counting, and whose
                                                // isProduction flag matches. All eleven keys need
                                                // both a test row and a production row. Otherwise
                                                // Find returns null, reading utilityValue throws,
                                                // and the catch ends the tick.
                                                utilitiesdic.Add("astroBankApiURI", Utilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && !u.isProduction).utilityValue);
                                                utilitiesdic.Add("PRODUCTION_astroBankApiURI", Utilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction).utilityValue);
                                                utilitiesdic.Add("client_id", Utilities.Find(u => u.utilityKey.Equals("client_id") && !u.isProduction).utilityValue);
                                                utilitiesdic.Add("PRODUCTION_client_id", Utilities.Find(u => u.utilityKey.Equals("client_id") && u.isProduction).utilityValue);
                                                utilitiesdic.Add("client_secret", Utilities.Find(u => u.utilityKey.Equals("client_secret") && !u.isProduction).utilityValue);
                                                utilitiesdic.Add("PRODUCTION_client_secret", Utilities.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction).utilityValue);
                                                utilitiesdic.Add("grant_type", Utilities.Find(u => u.utilityKey.Equals("grant_type") && !u.isProduction).utilityValue);
                                                utilitiesdic.Add("PRODUCTION_grant_type", Utilities.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction).utilityValue);
                                                utilitiesdic.Add("scope", Utilities.Find(u => u.utilityKey.Equals("scope") && !u.isProduction).utilityValue);
                                                utilitiesdic.Add("PRODUCTION_scope", Utilities.Find(u => u.utilityKey.Equals("scope") && u.isProduction).utilityValue);
                                                utilitiesdic.Add("username", Utilities.Find(u => u.utilityKey.Equals("username") && !u.isProduction).utilityValue);
                                                utilitiesdic.Add("PRODUCTION_username", Utilities.Find(u => u.utilityKey.Equals("username") && u.isProduction).utilityValue);
                                                utilitiesdic.Add("password", Utilities.Find(u => u.utilityKey.Equals("password") && !u.isProduction).utilityValue);
                                                utilitiesdic.Add("PRODUCTION_password", Utilities.Find(u => u.utilityKey.Equals("password") && u.isProduction).utilityValue);
                                                utilitiesdic.Add("POSTToken", Utilities.Find(u => u.utilityKey.Equals("POSTToken") && !u.isProduction).utilityValue);
                                                utilitiesdic.Add("PRODUCTION_POSTToken", Utilities.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction).utilityValue);
                                                utilitiesdic.Add("POSTInitiatePayment", Utilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && !u.isProduction).utilityValue);
                                                utilitiesdic.Add("PRODUCTION_POSTInitiatePayment", Utilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction).utilityValue);
                                                utilitiesdic.Add("POSTSubmitPayment", Utilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && !u.isProduction).utilityValue);
                                                utilitiesdic.Add("PRODUCTION_POSTSubmitPayment", Utilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction).utilityValue);
                                                utilitiesdic.Add("GETPayment", Utilities.Find(u => u.utilityKey.Equals("GETPayment") && !u.isProduction).utilityValue);
                                                utilitiesdic.Add("PRODUCTION_GETPayment", Utilities.Find(u => u.utilityKey.Equals("GETPayment") && u.isProduction).utilityValue);
                                               
                                                // All API settings are stored before any payment
                                                // call in the loop below.
                                                Global.getInstance("Scheduled").setUtilities(utilitiesdic);

                                                // In trace mode the full set of loaded member values
                                                // is written to the log once per pass, before any
                                                // records are processed.
                                                if (Global.getInstance("Scheduled").isTrace)
                                                {
                                                    Global.getInstance("Scheduled").Log("ScheduledPROCESS", "Class member variables", Global.getInstance("Scheduled").getMemberVariables(), System.DateTime.Now);
                                                }

                                                // These rows are the input to everything below. A
                                                // null or empty result is not an error; it only logs
                                                // a warning and keeps the configured interval.
                                                List<SOPaymentRecord> listStandingOrderPOJOCombinisons =
                                      Global.getInstance("Scheduled").getMerchantPaymentsHistory("Scheduled");



                                                if (listStandingOrderPOJOCombinisons != null && listStandingOrderPOJOCombinisons.Count > 0)
                                                {
                                                    // corpRecords is a separate list made before the
                                                    // wallet rows are replaced, so the RemoveAll and
                                                    // AddRange below leave it as fetched. The loop
                                                    // searches it to list the original transaction
                                                    // numbers behind each payout.
                                                    var corpRecords = new List<SOPaymentRecord>(listStandingOrderPOJOCombinisons);
                                                    // Wallet rows, matched on TranType in upper case,
                                                    // are grouped by card type, transaction date and the
                                                    // payout fields. Each group becomes one record whose
                                                    // Amount is the parsed sum, turned back into a
                                                    // string. Fields outside the key, such as
                                                    // ReceiverPhone and isWalletSO, come from the
                                                    // group's first row. Commission is the total minus
                                                    // the total times (1 - PhiloDiscount/100), rounded
                                                    // to two places. For a total of 200.00 and a factor
                                                    // of 0.975, that is 200.00 - 195.00 = 5.00.
                                                    // TransactionUniqueNumber is the merchant id
                                                    // followed by the time as HHmmssfff.
                                                    var walletRecords = listStandingOrderPOJOCombinisons
                                                                        .Where(s => s.TranType.ToUpper().Equals("WALLETTOPHILOSHOPIC"))
                                                                        .GroupBy(s => new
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
                                                                        })
                                                                        .Select(s => new SOPaymentRecord
                                                                        {
                                                                            SOID = (s.First()).SOID,
                                                                            PhiloCardType = (s.First()).PhiloCardType,
                                                                            TrxDate = (s.First()).TrxDate,
                                                                            MerchantID = (s.First()).MerchantID,
                                                                            DebitAccountNumber = (s.First()).DebitAccountNumber,
                                                                            BeneficiaryAccount = (s.First()).BeneficiaryAccount,
                                                                            BeneficiaryName = (s.First()).BeneficiaryName,
                                                                            Country = (s.First()).Country,
                                                                            Currency = (s.First()).Currency,
                                                                            PurposeOfPaymentCode = (s.First()).PurposeOfPaymentCode,
                                                                            ExecutionDateOfPayment = (s.First()).ExecutionDateOfPayment,
                                                                            isStaticCommission = (s.First()).isStaticCommission,
                                                                            Amount = s.Sum(p => decimal.Parse(p.Amount)).ToString(),
                                                                            Tips = 0,
                                                                            TransactionUniqueNumber = ((s.First()).MerchantID + DateTime.Now.ToString("HHmmssfff")),

                                                                            ReceiverPhone = (s.First()).ReceiverPhone,
                                                                            Commission = s.Sum(p => decimal.Parse(p.Amount)) - Math.Round((s.Sum(p => decimal.Parse(p.Amount)) * (1 - s.First().PhiloDiscount / 100)), 2),
                                                                            isPrepaid = (s.First()).isPrepaid,
                                                                            isWalletSO = (s.First()).isWalletSO,
                                                                            LastSOExecutionDate = (s.First()).LastSOExecutionDate,
                                                                            SOMinAmount_LimitDays = (s.First()).SOMinAmount_LimitDays,
                                                                            SOType="SCHEDULED",
                                                                            fee = s.Sum(p => p.fee)
                                                                        }).ToList();
                                                    // ToList never returns null, so only the count
                                                    // decides whether wallet rows are merged. With no
                                                    // wallet rows, the list goes to the final grouping
                                                    // unchanged.
                                                    if (walletRecords != null && walletRecords.Count > 0)
                                                    {
                                                        // This second grouping drops card type and
                                                        // transaction date, so wallet groups that share the
                                                        // payout identity add up into one record. Their
                                                        // per-group commissions are summed, not
                                                        // recalculated.
                                                        List<SOPaymentRecord> newCorpRecord = walletRecords
                                                        .GroupBy(r => new
                                                        {
                                                            r.BeneficiaryAccount,
                                                            r.BeneficiaryName,
                                                            r.Currency,
                                                            r.Country,
                                                            r.DebitAccountNumber,
                                                            r.PurposeOfPaymentCode,
                                                            r.ExecutionDateOfPayment,
                                                            r.MerchantID,
                                                            r.SOID,
                                                            r.LastSOExecutionDate,
                                                            r.SOMinAmount_LimitDays,
                                                            r.isStaticCommission,
                                                            r.isWalletSO,
                                                            r.isPrepaid
                                                        })
                                                        .Select(r => new SOPaymentRecord
                                                        {

                                                            SOID = (r.First()).SOID,
                                                            MerchantID = (r.First()).MerchantID,
                                                            DebitAccountNumber = (r.First()).DebitAccountNumber,
                                                            BeneficiaryAccount = (r.First()).BeneficiaryAccount,
                                                            BeneficiaryName = (r.First()).BeneficiaryName,
                                                            Country = (r.First()).Country,
                                                            Currency = (r.First()).Currency,
                                                            PurposeOfPaymentCode = (r.First()).PurposeOfPaymentCode,
                                                            ExecutionDateOfPayment = (r.First()).ExecutionDateOfPayment,
                                                            isStaticCommission = (r.First()).isStaticCommission,
                                                            Amount = r.Sum(p => decimal.Parse(p.Amount)).ToString(),
                                                            Tips = 0,
                                                            TransactionUniqueNumber = ((r.First()).MerchantID + DateTime.Now.ToString("HHmmssfff")),
                                                            ReceiverPhone = (r.First()).ReceiverPhone,
                                                            Commission = r.Sum(p => p.Commission),
                                                            isWalletSO = (r.First()).isWalletSO,
                                                            isPrepaid = (r.First()).isPrepaid,
                                                            LastSOExecutionDate = (r.First()).LastSOExecutionDate,
                                                            SOMinAmount_LimitDays = (r.First()).SOMinAmount_LimitDays,
                                                            SOType = "SCHEDULED",
                                                            fee = r.Sum(p => p.fee)
                                                        }).ToList();

                                                        // The order matters. All wallet-type rows are
                                                        // removed first and then the combined records are
                                                        // added, so wallet money appears exactly once in
                                                        // the grouping below.
                                                        listStandingOrderPOJOCombinisons.RemoveAll(p => p.TranType.ToUpper().Equals("WALLETTOPHILOSHOPIC"));
                                                        // The merged wallet records carry their commission
                                                        // as a finished amount. The final grouping sums it
                                                        // only when isStaticCommission is set; otherwise it
                                                        // uses the formula there.
                                                        listStandingOrderPOJOCombinisons.AddRange(newCorpRecord);
                                                    }

                                                    // The cumulation map is keyed by MerchantID as a
                                                    // string. It is read only for rows with a non-zero
                                                    // CommissionLimit, and a merchant missing from it
                                                    // throws KeyNotFoundException in the grouping below.
                                                    Dictionary<string, decimal> commissionCumulations = Global.getInstance("Scheduled").getMerchantCommissionCumulation();
                                                    if(commissionCumulations!=null && commissionCumulations.Count>0)
                                                    {
                                                        // Groups all rows, plain and merged wallet, by the
                                                        // payout fields, so each group becomes one payment.
                                                        // Amount is the sum of each row's amount minus its
                                                        // tips; Tips holds the tips sum. Static commission
                                                        // sums the stored Commission. Otherwise a zero
                                                        // Commission on the group's first row gives 0. In
                                                        // any other case each row contributes
                                                        // max(round((amount - tips) * rate / 100, 2), 0.01).
                                                        // Rate is Commission, or zero once the merchant's
                                                        // cumulation exceeds a non-zero CommissionLimit.
                                                        // Rows 100 with tips 10 and 50 with no tips, at rate
                                                        // 2, give Amount 140, Tips 10 and commission 1.80 +
                                                        // 1.00 = 2.80. Over the limit, the same two rows
                                                        // give 0.01 + 0.01 = 0.02.
                                                        List<SOPaymentRecord> groupedRecords =
                                                                 listStandingOrderPOJOCombinisons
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
                                                                .Select((pr, n) => new SOPaymentRecord
                                                                {
                                                                    SOID = (pr.First()).SOID,
                                                                    MerchantID = (pr.First()).MerchantID,
                                                                    DebitAccountNumber = (pr.First()).DebitAccountNumber,
                                                                    BeneficiaryAccount = (pr.First()).BeneficiaryAccount,
                                                                    BeneficiaryName = (pr.First()).BeneficiaryName,
                                                                    Country = (pr.First()).Country,
                                                                    Currency = (pr.First()).Currency,
                                                                    PurposeOfPaymentCode = (pr.First()).PurposeOfPaymentCode,
                                                                    ExecutionDateOfPayment = (pr.First()).ExecutionDateOfPayment,
                                                                    isStaticCommission = (pr.First()).isStaticCommission,
                                                                    Amount = (pr.Sum(p => decimal.Parse(p.Amount) - p.Tips)).ToString(),
                                                                    Tips = (pr.Sum(p => p.Tips)),
                                                                    TransactionUniqueNumber = ((pr.First()).MerchantID + DateTime.Now.AddMilliseconds(n).ToString("HHmmssfff")),
                                                                    ReceiverPhone = (pr.First()).ReceiverPhone,
                                                                    Commission = ((pr.First()).isStaticCommission ? pr.Sum(p => p.Commission) : ((pr.First()).Commission == 0 ? 0 : pr.Sum(p => Math.Max(Math.Round(((decimal.Parse(p.Amount) - p.Tips) * ((p.CommissionLimit == 0 ? p.Commission : (commissionCumulations[p.MerchantID.ToString()] > p.CommissionLimit ? (decimal.Zero) : p.Commission)) / 100)), 2), 0.01M)))),
                                                                    isWalletSO = (pr.First()).isWalletSO,
                                                                    isPrepaid = (pr.First()).isPrepaid,
                                                                    LastSOExecutionDate = (pr.First()).LastSOExecutionDate,
                                                                    SOMinAmount_LimitDays = (pr.First()).SOMinAmount_LimitDays,
                                                                    SOType = "SCHEDULED",
                                                                    fee=(pr.Sum(p=>p.fee))
                                                                }).ToList();

                                                        // The minimum amounts are keyed by MerchantID as a
                                                        // string. A grouped record whose merchant is missing
                                                        // makes the filter below throw.
                                                        Dictionary<string, decimal> SOMinAmounts = Global.getInstance("Scheduled").getSOMinAmounts();
                                                        if(SOMinAmounts!=null && SOMinAmounts.Count>0)
                                                        {
                                                            // A record is kept when Amount - Commission + Tips
                                                            // reaches the merchant's minimum, or when
                                                            // LastSOExecutionDate plus SOMinAmount_LimitDays is
                                                            // already past. With a minimum of 500, a net of 420
                                                            // is kept only if, say, the last run was 10 days ago
                                                            // and the limit is 7. Dropped records are not
                                                            // reconciled in this pass.
                                                            groupedRecords = groupedRecords.Where(r => ((decimal.Parse(r.Amount) - r.Commission + r.Tips) >= SOMinAmounts[r.MerchantID.ToString()]) || (r.LastSOExecutionDate.AddDays(r.SOMinAmount_LimitDays) <= System.DateTime.Now)).ToList();
                                                            if (!hasError)
                                                            {
                                                                // The payable amount adds tips back and takes off
                                                                // commission and fee, the same figure used later as
                                                                // the order total. In the earlier example with a fee
                                                                // of 1.00, that is 140 - 2.80 - 1.00 + 10 = 146.20.
                                                                decimal totalAmtOfGR = groupedRecords.Select(r => decimal.Parse(r.Amount) - r.Commission - r.fee+ r.Tips).Sum();
                                                                int totalNbrOfRecords = groupedRecords.Count;
                                                                StandingOrder sOrder = null;
                                                                bool isExeptMsg = false;
                                                                string exceptionMsg = "";
                                                                string infoMsg = "";
                                                                int i;
                                                                bool isALLEXECUTED = true;

                                                                // One counter per outcome, reported in the summary
                                                                // mail or log after the loop. A record can raise two
                                                                // counters, for example CEXECUTED and CDBError when
                                                                // a payment succeeds but the history push fails.
                                                                int CPENDING = 0;
                                                                int CEXECUTED = 0;
                                                                int CAPIError = 0;
                                                                int CAPISubmitError = 0;
                                                                int CSubmitProcessError = 0;
                                                                int CDBError = 0;
                                                                int CInvalidStatusError = 0;
                                                                int CWalletSOibanError = 0;

                                                                // groupedRecords[i] is read inside the predicate
                                                                // below. FindAll runs the predicate at once, so it
                                                                // always sees the current record.
                                                                for (i = 0; i < groupedRecords.Count; i++)
                                                                {
                                                                    // These variables live outside the loop, so they are
                                                                    // cleared for each record. Without this, a previous
                                                                    // record's message or pushed order would be reported
                                                                    // again.
                                                                    sOrder = null;
                                                                    isExeptMsg = false;
                                                                    exceptionMsg = "";
                                                                    infoMsg = "";

                                                                    // The expected reply is
                                                                    // "BIC,BankName,ChargingOption". A reply with fewer
                                                                    // than three parts, such as "error", counts as an
                                                                    // empty BIC.
                                                                    string bicbanknamepair = Global.getInstance("").getBICFromIBAN(groupedRecords[i].BeneficiaryAccount, groupedRecords[i].Amount);
                                                                    // A null or empty reply goes to the final else
                                                                    // branch, which records "BIC empty or Name empty "
                                                                    // and counts as a DB error.
                                                                    if (!string.IsNullOrEmpty(bicbanknamepair))
                                                                    {
                                                                        // Only the first three parts are used. A bank name
                                                                        // that contains a comma would move the charging
                                                                        // option into the third part.
                                                                        string[] values = bicbanknamepair.Split(new string[] { "," }, StringSplitOptions.None);
                                                                        // BIC and bank name must be non-empty. The charging
                                                                        // option may be empty as long as a third part
                                                                        // exists.
                                                                        if (values.Length > 2 && !string.IsNullOrEmpty(values[0]) && !string.IsNullOrEmpty(values[1]))
                                                                        {
                                                                            // The BIC is stored both as BankBIC and as
                                                                            // BeneficiaryBank.
                                                                            groupedRecords[i].BankBIC = values[0];
                                                                            groupedRecords[i].BeneficiaryBank = values[0];
                                                                            groupedRecords[i].BankName = values[1];
                                                                            groupedRecords[i].ChargingOption = values[2];

                                                                            // Whether the bank counts as same-bank depends only
                                                                            // on its name containing "ASTRO" in upper case. The
                                                                            // next flag is its exact negation.
                                                                            bool insideATBbankAccount = groupedRecords[i].BankName.ToUpper().Contains("ASTRO");
                                                                            bool outsideATBbankAccount = !groupedRecords[i].BankName.ToUpper().Contains("ASTRO");
                                                                            // True while the current hour is at or before
                                                                            // ExtTrsfTime. With ExtTrsfTime "15", transfers to
                                                                            // other banks are allowed until 15:59 and wait after
                                                                            // that.
                                                                            bool pastExtTrsfTime = DateTime.Now.Hour <= int.Parse(Global.getInstance("Scheduled").ExtTrsfTime);
                                                                            // The business-day rule belongs to IsBusinessDay in
                                                                            // Global. It is applied only to transfers to other
                                                                            // banks.
                                                                            bool isBusinessDay = Global.getInstance("Scheduled").IsBusinessDay(DateTime.Now);

                                                                            // Same-bank payouts go ahead at any time. Payouts to
                                                                            // other banks need both the hour limit and a
                                                                            // business day; otherwise the record counts as
                                                                            // pending and stays for a later tick.
                                                                            if ((insideATBbankAccount) || (outsideATBbankAccount && pastExtTrsfTime && isBusinessDay))
                                                                            {
                                                                                // An original row belongs to this payout when
                                                                                // merchant and SOID match and the beneficiary
                                                                                // account matches after trimming and lower-casing.
                                                                                // Wallet rows are included too, since corpRecords
                                                                                // was copied before they were replaced.
                                                                                Predicate<SOPaymentRecord> criteria = delegate (SOPaymentRecord p) {
                                                                                    return p.MerchantID == groupedRecords[i].MerchantID && p.SOID == groupedRecords[i].SOID && p.BeneficiaryAccount.ToLower().Trim().Equals(groupedRecords[i].BeneficiaryAccount.ToLower().Trim());
                                                                                };
                                                                                // subRecords.Count is passed on as the number of
                                                                                // underlying transactions. FindAll returns an empty
                                                                                // list, not null, when nothing matches.
                                                                                List<SOPaymentRecord> subRecords = corpRecords.FindAll(criteria);

                                                                                // Builds a comma list of the original
                                                                                // TransactionUniqueNumbers. Rows A1, A2 and A3 give
                                                                                // "A1,A2,A3," and the trailing comma is trimmed
                                                                                // below. No matches give an empty string.
                                                                                string mapTo = "";
                                                                                foreach (SOPaymentRecord pair in subRecords)
                                                                                {
                                                                                    mapTo += (pair.TransactionUniqueNumber) + ",";
                                                                                }

                                                                                // MapToTrans ties this payout to its original
                                                                                // transactions. The report and the
                                                                                // reconciliation-status updates are sent by this
                                                                                // list.
                                                                                groupedRecords[i].MapToTrans = mapTo.TrimEnd(new char[] { ',' });

                                                                                // Starts empty. Any branch that does not set it
                                                                                // leaves "", which the result checks below treat as
                                                                                // a failed record.
                                                                                string returnStatus = "";
                                                                                // Prepaid payouts are reconciled instead of paid.
                                                                                // The SO is pushed to history only when a payment is
                                                                                // initiated; a prepaid SUCCESS skips the push.
                                                                                if (groupedRecords[i].isPrepaid)
                                                                                {
                                                                                    // walletRecords describes the whole batch, not this
                                                                                    // record. Any wallet row in the batch makes each
                                                                                    // prepaid record pass its commission and payable
                                                                                    // amount; with none, both go as zero.
                                                                                    if (walletRecords != null && walletRecords.Count > 0)
                                                                                    {
                                                                                        // Same payable formula as the history total: amount
                                                                                        // minus commission and fee, plus tips.
                                                                                        decimal payable = decimal.Parse(groupedRecords[i].Amount) - groupedRecords[i].Commission -groupedRecords[i].fee+ groupedRecords[i].Tips;

                                                                                        if (Global.getInstance("").isTrace)
                                                                                        {
                                                                                            Global.getInstance("").Log("ScheduledProcess", "INFO", "Amount: " + decimal.Parse(groupedRecords[i].Amount) + ", Commission: " + groupedRecords[i].Commission + ",Tips: " + groupedRecords[i].Tips, DateTime.Now);

                                                                                        }
                                                                                        // The "Scheduled" tag and the transaction count go
                                                                                        // with the record. The empty string argument is
                                                                                        // passed as is.
                                                                                        returnStatus = Global.getInstance("Scheduled").reconcilePrepaidSO(groupedRecords[i], "Scheduled", subRecords == null ? 0 : subRecords.Count, "", groupedRecords[i].Commission, payable);

                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // With no wallet rows in the batch, commission and
                                                                                        // payable are both sent as zero.
                                                                                        returnStatus = Global.getInstance("Scheduled").reconcilePrepaidSO(groupedRecords[i], "Scheduled", subRecords == null ? 0 : subRecords.Count, "", decimal.Zero, decimal.Zero);
                                                                                    }
                                                                                    // The report is tried only when the status ends with
                                                                                    // "SUCCESS", after trimming and upper-casing. The
                                                                                    // counters below accept only an exact "SUCCESS". A
                                                                                    // status that just ends with that word passes here
                                                                                    // but is counted later as an API error.
                                                                                    if (returnStatus.ToUpper().Trim().EndsWith("SUCCESS"))
                                                                                    {
                                                                                        bool chargeApplied = groupedRecords[i].fee > 0;
                                                                                        // The report is looked up by the MapToTrans list.
                                                                                        // Any reply other than "Sent" is logged as a warning
                                                                                        // and mailed to emailsToAlert.
                                                                                        string reportStatus = Global.getInstance("Scheduled").sendSOReport(groupedRecords[i].MapToTrans, "MapToTrans", groupedRecords[i].BankName, "");
                                                                                        if (!string.IsNullOrEmpty(reportStatus) && reportStatus.Equals("Sent"))
                                                                                        {
                                                                                            Global.getInstance("Scheduled").Log("RecPROCESS", "SUCCESS", "TransimIDs " + groupedRecords[i].MapToTrans + " reconciled, Report Status : " + reportStatus, System.DateTime.Now);

                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            Global.getInstance("Scheduled").Log("RecPROCESS", "WARNING", "TransimIDs " + groupedRecords[i].MapToTrans + " reconciled, Report Status : " + reportStatus, System.DateTime.Now);
                                                                                            Global.getInstance("Scheduled").SendNewMailReport(Global.getInstance("Scheduled").emailsToAlert, "SOReport not sent", "TransimIDs " + groupedRecords[i].MapToTrans + " Report Status : " + reportStatus, "", "", "");
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // A failed reconciliation is logged and mailed here.
                                                                                        // The result checks below then count it by its
                                                                                        // status text.
                                                                                        Global.getInstance("Scheduled").Log("RecPROCESS", "WARNING", "TransimIDs " + groupedRecords[i].MapToTrans + " reconciliationStatus: " + returnStatus, System.DateTime.Now);
                                                                                        Global.getInstance("Scheduled").SendNewMailReport(Global.getInstance("Scheduled").emailsToAlert, "SO Not Reconciled", "TransimIDs " + groupedRecords[i].MapToTrans + " reconciliationStatus: " + returnStatus, "", "", "");
                                                                                    }
                                                                                }
                                                                                else if (groupedRecords[i].isWalletSO)
                                                                                {
                                                                                    // This sentinel is not a real payment result. It
                                                                                    // leads to the "Feature not available for scheduled
                                                                                    // SOs" branch below.
                                                                                    returnStatus = "ERRORWALLETIBAN";
                                                                                }
                                                                                else
                                                                                {
                                                                                    // The stored IXRIRIO account number is decrypted
                                                                                    // before comparing. Only the last ten characters of
                                                                                    // each account are compared, and an account shorter
                                                                                    // than ten characters makes Substring throw into the
                                                                                    // catch.
                                                                                    string decCorpAccount = encDec.AesDecryptString(Global.getInstance("Scheduled").IXRIRIOAccountNo, "");
                                                                                    // A beneficiary that differs from the IXRIRIO
                                                                                    // account is paid through initiatePayment. When the
                                                                                    // ends match, no payment is made, and returnStatus
                                                                                    // stays empty for the checks below.
                                                                                    if (!decCorpAccount.Substring(decCorpAccount.Length - 10).Equals(groupedRecords[i].BeneficiaryAccount.Substring(groupedRecords[i].BeneficiaryAccount.Length - 10)))
                                                                                    {
                                                                                        // The reply text decides everything that follows:
                                                                                        // which branch runs, whether the SO is pushed and
                                                                                        // which counter rises.
                                                                                        returnStatus = Global.getInstance("Scheduled").initiatePayment(groupedRecords[i], "Scheduled");

                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // The wallet-IBAN counter is raised here. The empty
                                                                                        // returnStatus then also runs through the failure
                                                                                        // branch below.
                                                                                        isALLEXECUTED = false;
                                                                                        isExeptMsg = true;
                                                                                        exceptionMsg = "WALLET IBAN AND NOT REGISTERED AS EOBD SO";
                                                                                        CWalletSOibanError++;
                                                                                    }
                                                                                }
                                                                                // Three replies count as handled: text containing
                                                                                // "Payment Initiation And Submission Completed"
                                                                                // (case counts), or "SUBMIT API ERROR" or "SUCCESS"
                                                                                // in any case. Anything else, including "", goes to
                                                                                // the failure branch.
                                                                                if (returnStatus.Contains("Payment Initiation And Submission Completed") || returnStatus.ToUpper().Equals("SUBMIT API ERROR") || returnStatus.ToUpper().Equals("SUCCESS"))
                                                                                {
                                                                                    // These start as "true" so that a prepaid SUCCESS,
                                                                                    // which skips the push, still reports as pushed and
                                                                                    // reconciled in the info message.
                                                                                    string pushStatus = "true";
                                                                                    string lastSODateUpdated = "true";
                                                                                    string transactionsReconciled = "true";
                                                                                    // Only a started payment builds and pushes a
                                                                                    // StandingOrder. A submit API error is pushed too,
                                                                                    // but its transactions are flagged 5 instead of 1.
                                                                                    if (returnStatus.Contains("Payment Initiation And Submission Completed") || returnStatus.ToUpper().Equals("SUBMIT API ERROR"))
                                                                                    {
                                                                                        // The order records one payout. IBAN, merchant and
                                                                                        // SOID come from the grouped record; the mapped
                                                                                        // transactions and count come from corpRecords.
                                                                                        sOrder = new StandingOrder();
                                                                                        sOrder.IBAN = groupedRecords[i].BeneficiaryAccount;
                                                                                        sOrder.MerchantID = groupedRecords[i].MerchantID;
                                                                                        sOrder.MerchantSOID = groupedRecords[i].SOID;
                                                                                        sOrder.SOType = "Scheduled";
                                                                                        sOrder.XLSFilePath = "";
                                                                                        // TotalAmount is the payable figure: in the earlier
                                                                                        // example 140 - 2.80 - 1.00 + 10 = 146.20.
                                                                                        // Commission and fee are also stored separately.
                                                                                        sOrder.TotalAmount = (decimal.Parse(groupedRecords[i].Amount) - groupedRecords[i].Commission  -groupedRecords[i].fee+ groupedRecords[i].Tips );
                                                                                        sOrder.TotalFee = groupedRecords[i].fee;
                                                                                        sOrder.MapToTrans = mapTo.TrimEnd(new char[] { ',' });
                                                                                        sOrder.TotalCommission = groupedRecords[i].Commission;
                                                                                        // subRecords is never null here, so the count is the
                                                                                        // number of original rows matched.
                                                                                        sOrder.TotalNbrOfRecords = subRecords == null ? 0 : subRecords.Count;
                                                                                        // The order reuses the grouped record's
                                                                                        // TransactionUniqueNumber, and the SMS below quotes
                                                                                        // it to identify the order.
                                                                                        sOrder.SOUniqueNumber = groupedRecords[i].TransactionUniqueNumber;

                                                                                        // Only a reply of "true", after trimming and
                                                                                        // lower-casing, counts as pushed. Any other reply
                                                                                        // skips the last-date and reconciliation updates,
                                                                                        // and pushStatus then marks the record as a DB error
                                                                                        // below.
                                                                                        pushStatus = Global.getInstance("Scheduled").pushStandingOrder(sOrder);

                                                                                        if (pushStatus.Trim().ToLower().Equals("true"))
                                                                                        {
                                                                                            // A failed date update is only logged and does not
                                                                                            // change the record's outcome. "false", "error" or
                                                                                            // empty count as failure.
                                                                                            lastSODateUpdated = Global.getInstance("Scheduled").updateMerchantLastSODate(sOrder.MerchantID);

                                                                                            // A failed date update only writes a warning; the
                                                                                            // counters and the final mail stay the same.
                                                                                            if (string.IsNullOrEmpty(lastSODateUpdated) || lastSODateUpdated.Trim().ToLower().Equals("false") || lastSODateUpdated.Trim().ToLower().Equals("error"))
                                                                                            {
                                                                                                Global.getInstance("Scheduled").Log("ScheduledPROCESS", "WARNING", "Failed to update lastSODate " +
                                                                                          " for merchant id : " + sOrder.MerchantID + ". Check Why Could not update", DateTime.Now);
                                                                                            }

                                                                                            // The reconciliation status depends on the submit
                                                                                            // result: 5 for a submit API error, 1 for a
                                                                                            // completed payment. Both are set on every
                                                                                            // transaction in the MapToTrans list.
                                                                                            if (returnStatus.ToUpper().Equals("SUBMIT API ERROR"))
                                                                                            {
                                                                                                // The same comma list built for MapToTrans is
                                                                                                // passed, trimmed the same way.
                                                                                                transactionsReconciled = Global.getInstance("Scheduled").updateTransactionReconciliationStatus(mapTo.TrimEnd(new char[] { ',' }), 5);

                                                                                                // For a submit error an update that fails also sends
                                                                                                // an SMS to mobileNbrsToAlert. For a completed
                                                                                                // payment it is only logged below.
                                                                                                if (!transactionsReconciled.Trim().ToLower().Equals("true"))
                                                                                                {
                                                                                                    Global.getInstance("").SendDirectSMS(Global.getInstance("Scheduled").mobileNbrsToAlert, "Scheduled-SOUniqueNumber : " + sOrder.SOUniqueNumber + " returned " + returnStatus + " but was not flagged (5). Failed to Update isReconciled.");
                                                                                                }
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                // Status 1 is set only when push and payment both
                                                                                                // succeeded.
                                                                                                transactionsReconciled = Global.getInstance("Scheduled").updateTransactionReconciliationStatus(mapTo.TrimEnd(new char[] { ',' }), 1);
                                                                                            }

                                                                                            // Empty, "false" and "error" count as a failed
                                                                                            // update. The warning is written under the
                                                                                            // "EOBDPROCESS" tag.
                                                                                            if (string.IsNullOrEmpty(transactionsReconciled) || transactionsReconciled.Trim().ToLower().Equals("false") || transactionsReconciled.Trim().ToLower().Equals("error"))
                                                                                            {
                                                                                                Global.getInstance("Scheduled").Log("EOBDPROCESS", "WARNING", "Failed to update isReconciled " +
                                                                                          " for transaction transimids : " + mapTo.TrimEnd(new char[] { ',' }) + ". Check Why Could not update", DateTime.Now);
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                    // Completed payments and prepaid SUCCESS both count
                                                                                    // as executed, even when the history push failed.
                                                                                    // That case also raises CDBError and fills
                                                                                    // exceptionMsg.
                                                                                    if (returnStatus.Contains("Payment Initiation And Submission Completed") || returnStatus.ToUpper().Equals("SUCCESS"))
                                                                                    {
                                                                                        // CEXECUTED counts each record that reached this
                                                                                        // branch, whether or not it was pushed. A failed
                                                                                        // push shows only in CDBError.
                                                                                        CEXECUTED++;

                                                                                        if (pushStatus.Trim().ToLower().Equals("true"))
                                                                                        {
                                                                                            infoMsg = "SO  generated and pushed to SO History. isReconciled :  " + transactionsReconciled + " , lastSOUpdated : " + lastSODateUpdated;
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            // The payment went through, but the order is missing
                                                                                            // from history. The notification below carries the
                                                                                            // current reconciliation and date flags.
                                                                                            CDBError++;
                                                                                            isALLEXECUTED = false;
                                                                                            isExeptMsg = true;
                                                                                            exceptionMsg = "SO  generated but was NOT pushed to SO History. isReconciled :  " + transactionsReconciled + " , lastSOUpdated : " + lastSODateUpdated;
                                                                                        }
                                                                                    }
                                                                                    else if (returnStatus.ToUpper().Equals("SUBMIT API ERROR"))
                                                                                    {
                                                                                        // A submit error is never counted as executed. It
                                                                                        // always sets isALLEXECUTED to false, and CDBError
                                                                                        // rises as well when the push also failed.
                                                                                        CAPISubmitError++;
                                                                                        if (pushStatus.Trim().ToLower().Equals("true"))
                                                                                        {
                                                                                            isALLEXECUTED = false;
                                                                                            isExeptMsg = true;
                                                                                            exceptionMsg = "SUBMIT API ERROR: SO  generated and pushed to SO History. isReconciled to 5:  " + transactionsReconciled + " , lastSOUpdated : " + lastSODateUpdated;
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            CDBError++;
                                                                                            isALLEXECUTED = false;
                                                                                            isExeptMsg = true;
                                                                                            exceptionMsg = "SUBMIT API ERROR: SO  generated but was NOT pushed to SO History. isReconciled to 5:  " + transactionsReconciled + " , lastSOUpdated : " + lastSODateUpdated;
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // Reachable only for an accepted status that matches
                                                                                        // none of the cases above. It is kept as a separate
                                                                                        // counter in the summary.
                                                                                        isALLEXECUTED = false;
                                                                                        isExeptMsg = true;
                                                                                        exceptionMsg = "Invalid returnStatus, Sould not happen: " + returnStatus;
                                                                                        CInvalidStatusError++;
                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    // Failed replies are sorted by text: a
                                                                                    // submit-processing error, the wallet sentinel, or
                                                                                    // anything else. Anything else, including an empty
                                                                                    // status, counts as an API error.
                                                                                    if (returnStatus.Contains("Error in submit function processing"))
                                                                                    {
                                                                                        CSubmitProcessError++;
                                                                                        isALLEXECUTED = false;
                                                                                        isExeptMsg = true;
                                                                                        exceptionMsg = returnStatus;
                                                                                    }
                                                                                    else if (returnStatus.Equals("ERRORWALLETIBAN"))
                                                                                    {
                                                                                        // Wallet standing orders are not paid in this
                                                                                        // scheduled pass; they are reported with this fixed
                                                                                        // message.
                                                                                        isALLEXECUTED = false;
                                                                                        isExeptMsg = true;
                                                                                        exceptionMsg = "Feature not available for scheduled SOs";
                                                                                        CWalletSOibanError++;
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // The raw reply becomes the notification body. For
                                                                                        // an empty status the body is empty.
                                                                                        isALLEXECUTED = false;
                                                                                        isExeptMsg = true;
                                                                                        exceptionMsg = returnStatus;
                                                                                        CAPIError++;
                                                                                    }


                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                // Waiting for the transfer hour is not a settings
                                                                                // failure, so hasError stays false and the
                                                                                // configured interval is kept. The record counts as
                                                                                // pending.
                                                                                isALLEXECUTED = false;
                                                                                // hasError can only be false at this point; the
                                                                                // assignment does not change it.
                                                                                hasError = false;
                                                                                Global.getInstance("Scheduled").Log("ScheduledPROCESS", "WARNING", "Inter Bank Transfer - Waiting for hour  : " + Global.getInstance("Scheduled").ExtTrsfTime + " and/or weekdays", DateTime.Now);
                                                                                CPENDING++;
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // A reply with a missing BIC or name counts as a DB
                                                                            // error, with the same wording as an empty reply.
                                                                            isALLEXECUTED = false;
                                                                            isExeptMsg = true;
                                                                            exceptionMsg = "BIC empty or Name empty";
                                                                            CDBError++;
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        // Same message as above but with a trailing space,
                                                                        // so the two cases can be told apart in the logs.
                                                                        isALLEXECUTED = false;
                                                                        isExeptMsg = true;
                                                                        exceptionMsg = "BIC empty or Name empty ";
                                                                        CDBError++;
                                                                    }
                                                                    // Each failed record is logged and sent as a
                                                                    // back-office notification. A successful record only
                                                                    // logs infoMsg, which is empty for a pending record.
                                                                    if (isExeptMsg)
                                                                    {
                                                                        Global.getInstance("Scheduled").Log("ScheduledPROCESS", "ERROR", exceptionMsg, DateTime.Now);
                                                                        // Every notification uses the same subject, module
                                                                        // and priority 1; only the body changes from record
                                                                        // to record.
                                                                        ModuleNotification moduleNotification = new ModuleNotification();
                                                                        moduleNotification.subject = "Scheduled SO";
                                                                        moduleNotification.body = exceptionMsg;
                                                                        moduleNotification.date = DateTime.Now;
                                                                        moduleNotification.module_name = "Standing Order";
                                                                        moduleNotification.priority = 1;


                                                                        // Only "false" or "error" count as not delivered.
                                                                        // Either way the message is logged once more with
                                                                        // NOTIFIED or NOT NOTIFIED.
                                                                        string notificationResult = Global.getInstance("Scheduled").pushBOModuleNotification(moduleNotification);
                                                                        if (notificationResult.ToLower().Trim().Equals("false") || notificationResult.ToLower().Equals("error"))
                                                                        {
                                                                            Global.getInstance("Scheduled").Log("ScheduledPROCESS", "ERROR", "For Loop -NOT NOTIFIED => " + exceptionMsg, System.DateTime.Now);
                                                                        }
                                                                        else
                                                                        {
                                                                            Global.getInstance("Scheduled").Log("ScheduledPROCESS", "ERROR", "For Loop -NOTIFIED => " + exceptionMsg, System.DateTime.Now);
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        // Pending records reach this line too, and log an
                                                                        // empty info message under SUCCESS.
                                                                        Global.getInstance("Scheduled").Log("ScheduledPROCESS", "SUCCESS", infoMsg, DateTime.Now);
                                                                    }
                                                                }

                                                                // isALLEXECUTED stays true when the minimum-amount
                                                                // filter left no records. That case also sends the
                                                                // "Scheduled SO Executed" mail.
                                                                if (isALLEXECUTED)
                                                                {
                                                                    Global.getInstance("Scheduled").SendNewMailReport(Global.getInstance("Scheduled").emailsToAlert, "Scheduled SO Executed", "Scheduled SO executed", "", "", "");
                                                                }
                                                                else
                                                                {
                                                                    // The summary is mailed only when at least one
                                                                    // payment was executed or reached the submit stage.
                                                                    // Otherwise the same counters are only logged.
                                                                    if (CEXECUTED > 0 || CAPISubmitError > 0)
                                                                    {
                                                                        // The mail body lists all eight counters, one per
                                                                        // line, in a fixed order.
                                                                        Global.getInstance("false").SendNewMailReport(Global.getInstance("Scheduled").emailsToAlert, "Scheduled SO executed", "Executed: " + CEXECUTED + Environment.NewLine + "Pending: " + CPENDING + Environment.NewLine + "APIError(Initiation): " + CAPIError + Environment.NewLine + "APIError(Submit): " + CAPISubmitError + Environment.NewLine + "SubmitProcessError: " + CSubmitProcessError + Environment.NewLine + "DBError(Couldnt push SO or update IsRec): " + CDBError + Environment.NewLine + "WalletSOIBANError: " + CWalletSOibanError + Environment.NewLine + "Exception(Invalid Return Status): " + CInvalidStatusError, "", "", "");
                                                                    }
                                                                    else
                                                                    {
                                                                        // Same counter list as the mail, written to the log
                                                                        // when nothing was executed or submitted.
                                                                        Global.getInstance("Scheduled").Log("ScheduledProcess", "LOG ERRORS", "Scheduled SO Results:" + Environment.NewLine + "Executed: " + CEXECUTED + Environment.NewLine + "Pending: " + CPENDING + Environment.NewLine + "APIError(Initiation): " + CAPIError + Environment.NewLine + "APIError(Submit): " + CAPISubmitError + Environment.NewLine + "SubmitProcessError: " + CSubmitProcessError + Environment.NewLine + "DBError(Couldnt push SO or update IsRec): " + CDBError + Environment.NewLine + "WalletSOIBANError: " + CWalletSOibanError + Environment.NewLine + "Exception(Invalid Return Status): " + CInvalidStatusError, System.DateTime.Now);

                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Missing minimum amounts stop the pass before any
                                                            // payment, and the next pass uses the default delay.
                                                            hasError = true;
                                                            exceptionStr = "Couldn't get SOMinAMounts";
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Without commission cumulations no grouping or
                                                        // payment happens, and the next pass uses the
                                                        // default delay.
                                                        hasError = true;
                                                        exceptionStr = "Couldn't get CommissionCumulation";
                                                    }
                                                }
                                                else
                                                {
                                                    // No merchant rows is a normal outcome. The
                                                    // configured interval stays, and only a warning is
                                                    // logged.
                                                    hasError = false;
                                                    Global.getInstance("Scheduled").Log("ScheduledPROCESS", "WARNING", "Merchant Transactions list empty or null", System.DateTime.Now);
                                                }
                                               
                                            }
                                            else
                                            {
                                                // Each settings failure from here up stores one
                                                // message. It is logged after the hour check, and
                                                // the next tick uses the default delay.
                                                hasError = true;
                                                exceptionStr = "Couldn't get utilities from DB";
                                            }
                                        }
                                        else
                                        {
                                            hasError = true;
                                            exceptionStr = "Couldn't check if service is on production from DB";
                                        }
                                    }
                                    else
                                    {
                                        hasError = true;
                                        exceptionStr = "Couldn't get sys accounts from DB";
                                    }

                                }
                                else
                                {
                                    hasError = true;
                                    exceptionStr = "Couldn't get sms config from DB";
                                }

                            }
                            else
                            {
                                hasError = true;
                                exceptionStr = "Couldn't get sys config from DB";
                            }
                        }
                        else
                        {
                            // Outside the scheduled hour is not an error. The pass logs which hour
                            // it waits for and keeps the configured interval.
                            hasError = false;
                            Global.getInstance("Scheduled").Log("ScheduledPROCESS", "WARNING", "Waiting for hour  : " + Global.getInstance("Scheduled").ScheduledTime, DateTime.Now);
                        }

                        // Only a settings failure switches the next tick to
                        // defaultScheduledTimerDelay; every other outcome keeps
                        // srv_ScheduledMsTimeDelay.
                        if (hasError)
                        {
                            Global.getInstance("Scheduled").Log("ScheduledPROCESS", "ERROR", exceptionStr, DateTime.Now);
                            // This overrides the configured interval set at the start of the pass.
                            this.ScheduledTimer.Interval = Global.getInstance("Scheduled").defaultScheduledTimerDelay;
                        }
                        else
                        {
                            hasError = false;
                        }
                    }

                    // This runs even when maintenance is off. It logs the flag, the next tick
                    // number and the interval in effect.
                    Global.getInstance("Scheduled").Log("ScheduledPROCESS", "OUT", "isProcessON = " + isSrvMaintenanceON + " NEXT TICK = " + (this.ScheduledTimerTick + 1) + " IN " + this.ScheduledTimer.Interval + " ms", DateTime.Now);


                    // Re-arms the timer for this branch. The finally block then sets Enabled again
                    // from isStopped.
                    this.ScheduledTimer.Enabled = true;
                }
                else
                {
                    // Without a usable configuration the configured delay is unknown, so the
                    // default delay is used.
                    this.ScheduledTimer.Interval = Global.getInstance("Scheduled").defaultScheduledTimerDelay;
                    Global.getInstance("Scheduled").Log("ScheduledPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service  NEXT TICK = " + (this.ScheduledTimerTick + 1) + " IN " + this.ScheduledTimer.Interval + " ms", System.DateTime.Now);
                    this.ScheduledTimer.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                // Covers every exception in the pass, for example a null from Find, text that will
                // not parse, a missing dictionary key or a short account number. Only the
                // exception message is logged.
                this.ScheduledTimer.Interval =  Global.getInstance("Scheduled").defaultScheduledTimerDelay;
                Global.getInstance("Scheduled").Log("ScheduledPROCESS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                // The timer is re-armed here, and the finally block then applies isStopped.
                this.ScheduledTimer.Enabled = true;
            }
            finally
            {
                // This runs on every path, so the timer stays armed even if the catch block throws
                // while logging, and stays off once the service is stopped.
                this.ScheduledTimer.Enabled = !isStopped;
            }
        }
    }
}
