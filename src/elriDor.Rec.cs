/*
 * Runs one reconciliation pass on each timer tick for pending standing orders. It reloads several
 * configuration sets from Global into shared state, asks a payment API for each order's current
 * status, and then records, reconciles, reports or raises an alert on the result. RecWorkProcess
 * handles RecTimer's Elapsed event and turns the timer off on entry, so passes never overlap. At
 * the end it turns the timer back on with either the configured delay or Global's
 * defaultRecTimerDelay. The configuration loads are nested, so each must succeed before the next
 * runs, and per-order work starts only after all of them have succeeded.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using System.ServiceProcess;
using System.Net;
using System.Timers;
using elriDor.Model;
using elriDor;
using System.Linq;
using System.Web.Script.Serialization;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Caching;

namespace elriDor
{
    public partial class elriDor : ServiceBase
    {

       
     
        /// <summary>
        /// Handles one tick of RecTimer. Control passes through a chain of configuration checks,
        /// and the first failure records a message in svMessage, skips the rest and sets the next
        /// wait to defaultRecTimerDelay. An exception thrown outside the inner per-order try ends
        /// the whole pass in the outer catch. The finally block always decides whether the timer
        /// runs again.
        /// </summary>
        public void RecWorkProcess(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Holds the text naming the configuration step that failed; it is logged once near
                // the end of the pass.
                string svMessage = "";
                // True only when a configuration load failed, and then it selects the fallback
                // interval at the end; an empty order list leaves it false, so the configured
                // interval is kept.
                bool bValidation = false;
                // Turning the timer off first stops a new Elapsed event from starting a second
                // pass while this one is still working on the same orders and the same shared
                // Global state.
                this.RecTimer.Enabled = false;
                // The counter grows on every tick, including failed ones, and the OUT log shows
                // the next value as RecTimerTick + 1.
                this.RecTimerTick = this.RecTimerTick + 1;
                Global.getInstance().Log("RecPROCESS", "IN", "CURRENT Rec TICK = " + this.RecTimerTick, DateTime.Now);
                var SOConfig = Global.getInstance().getSOConfig();
                // A zero delay is treated like a missing configuration, because a
                // System.Timers.Timer rejects an interval of zero; the else branch uses the
                // default delay instead.
                if (SOConfig != null && SOConfig.srv_RecMsTimeDelay != 0)
                {
                    //set service utilities
                    Dictionary<string, Object> soConfigUtilities = new Dictionary<string, object>();
                    soConfigUtilities.Add("srv_RTMsTimeDelay", SOConfig.srv_RTMsTimeDelay);
                    soConfigUtilities.Add("srv_EOWMsTimeDelay", SOConfig.srv_EOWMsTimeDelay);
                    soConfigUtilities.Add("srv_EOBDMsTimeDelay", SOConfig.srv_EOBDMsTimeDelay);
                    soConfigUtilities.Add("srv_RecMsTimeDelay", SOConfig.srv_RecMsTimeDelay);
                    soConfigUtilities.Add("srv_ScheduledMsTimeDelay", SOConfig.srv_ScheduledMsTimeDelay);
                    soConfigUtilities.Add("srv_autoSwitch", SOConfig.srv_autoSwitch);
                    soConfigUtilities.Add("EOWTime", SOConfig.EOWTime);
                    soConfigUtilities.Add("EOBDTime", SOConfig.EOBDTime);
                    soConfigUtilities.Add("ScheduledTime", SOConfig.ScheduledTime);
                    soConfigUtilities.Add("EOWDay", SOConfig.EOWDay);
                    soConfigUtilities.Add("ExtTrsfTime", SOConfig.ExtTrsfTime);
                    soConfigUtilities.Add("srv_minutesToNotifyMaintenance", SOConfig.srv_minutesToNotifyMaintenance);
                    soConfigUtilities.Add("ContactPhoneNumber", SOConfig.ContactPhoneNumber);
                    soConfigUtilities.Add("srv_EOMMsTimeDelay", SOConfig.srv_EOMMsTimeDelay);
                    soConfigUtilities.Add("EOMTime", SOConfig.EOMTime);
                    soConfigUtilities.Add("EOMDay", SOConfig.EOMDay);
                    soConfigUtilities.Add("srv_EODMsTimeDelay", SOConfig.srv_EODMsTimeDelay);
                    soConfigUtilities.Add("EODTime", SOConfig.EODTime);
                    Global.getInstance().setSOConfigUtilities(soConfigUtilities);
                   // The next interval is read from Global after setSOConfigUtilities has run, not
                   // from SOConfig itself, and it stays in force unless a later failure replaces
                   // it.
                   this. RecTimer.Interval = Global.getInstance().srv_RecMsTimeDelay;
                    // When this returns false, none of the loads or per-order work below run, the
                    // interval set just above is kept, and only the OUT line is logged.
                    bool isProcessON = Global.getInstance().checkSrvMaintenanceAndProcess();
                    if (isProcessON)
                    {
                        ///SET SYSCONFIG UTILITIES 
                        SysConfig sysConfig = Global.getInstance().getSysConfig();
                        // The system configuration counts as loaded only when mobileNbrsToAlert is
                        // present; the mail fields may be empty and are stored as they are.
                        if (sysConfig != null && !string.IsNullOrEmpty(sysConfig.mobileNbrsToAlert))
                        {
                            Dictionary<string, Object> SysConfigUtilities = new Dictionary<string, object>();
                            SysConfigUtilities.Add("mobileNbrsToAlert", sysConfig.mobileNbrsToAlert);
                            SysConfigUtilities.Add("emailsToAlert", sysConfig.emailsToAlert);
                            SysConfigUtilities.Add("ixriRioITEmail", sysConfig.ixriRioITEmail);
                            SysConfigUtilities.Add("ixriRioOpEmail", sysConfig.ixriRioOpEmail);
                            Global.getInstance().setSysConfigUtilities(SysConfigUtilities);
                            //SET SMS CONFIG UTILITIES  
                            SMSConfig sMSConfig = Global.getInstance().getSMSConfig();
                            // SMS settings count as loaded only when SMSSender is non-empty; the
                            // other three values are stored without being checked.
                            if (sMSConfig != null && !string.IsNullOrEmpty(sMSConfig.SMSSender))
                            {
                                Dictionary<string, string> SMSUtilities = new Dictionary<string, string>();
                                SMSUtilities.Add("SMSSender", sMSConfig.SMSSender);
                                SMSUtilities.Add("SMSSenderID", sMSConfig.SMSSenderID);
                                SMSUtilities.Add("SMSUsername", sMSConfig.SMSUsername);
                                SMSUtilities.Add("SMSPassword", sMSConfig.SMSPassword);
                                Global.getInstance().setSMSConfigUtilities(SMSUtilities);
                                ///set accounts 
                                List<SysAccount> refreshedAccounts = Global.getInstance().getSysAccounts();
                                // A null or empty account list is handled the same way as a failed
                                // load and sets the sys accounts message.
                                if (refreshedAccounts != null && refreshedAccounts.Count > 0)
                                {
                                    Dictionary<string, string> accounts = new Dictionary<string, string>();
                                    // Find returns null when no account description contains
                                    // "IXRIRIO", and reading AccountNo then throws. That exception
                                    // ends the pass in the general catch instead of setting
                                    // svMessage. When several accounts match, the first one in
                                    // list order is used.
                                    accounts.Add("IXRIRIOAccountNo", refreshedAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).AccountNo);
                                    // Repeats the same search, so the number and the description
                                    // come from the same first matching account.
                                    accounts.Add("IXRIRIODescription", refreshedAccounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).Description);
                                    Global.getInstance().setAccounts(accounts);
                                    ///check if service is on prdouction 
                                    string isProduction = Global.getInstance().isServiceOnProduction();
                                    if (!string.IsNullOrEmpty(isProduction) && !isProduction.Equals("error"))
                                    {
                                        Dictionary<string, Object> serviceUtilities = new Dictionary<string, object>();
                                        // Boolean.Parse accepts "true" or "false" in any letter
                                        // case, with surrounding white space. Any other text
                                        // throws FormatException, and the general catch then ends
                                        // the pass.
                                        serviceUtilities.Add("isProduction", Boolean.Parse(isProduction));
                                        Global.getInstance().setServiceUtilities(serviceUtilities);
                                        ///SET APPUTILITIES 
                                        List<Utility> appUtilities = Global.getInstance().getAppUtilities();
                                        if (appUtilities != null && appUtilities.Count > 0)
                                        {
                                            // Each setting is looked up twice, once for the row
                                            // with isProduction false and once for the row with
                                            // isProduction true, and the production value is
                                            // stored under the same name with a PRODUCTION_
                                            // prefix. When a row is missing, Find returns null and
                                            // reading utilityValue throws, so every pair must
                                            // exist for the pass to reach the orders.
                                            Dictionary<string, string> utilities = new Dictionary<string, string>();
                                            // The lookup key ends in URL, while the value is
                                            // stored under a key ending in URI.
                                            utilities.Add("astroBankApiURI", appUtilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction == false).utilityValue);
                                            utilities.Add("PRODUCTION_astroBankApiURI", appUtilities.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction == true).utilityValue);
                                            utilities.Add("client_id", appUtilities.Find(u => u.utilityKey.Equals("client_id") && u.isProduction == false).utilityValue);
                                            utilities.Add("PRODUCTION_client_id", appUtilities.Find(u => u.utilityKey.Equals("client_id") && u.isProduction == true).utilityValue);
                                            utilities.Add("client_secret", appUtilities.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction == false).utilityValue);
                                            utilities.Add("PRODUCTION_client_secret", appUtilities.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction == true).utilityValue);
                                            utilities.Add("grant_type", appUtilities.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction == false).utilityValue);
                                            utilities.Add("PRODUCTION_grant_type", appUtilities.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction == true).utilityValue);
                                            utilities.Add("scope", appUtilities.Find(u => u.utilityKey.Equals("scope") && u.isProduction == false).utilityValue);
                                            utilities.Add("PRODUCTION_scope", appUtilities.Find(u => u.utilityKey.Equals("scope") && u.isProduction == true).utilityValue);
                                            utilities.Add("username", appUtilities.Find(u => u.utilityKey.Equals("username") && u.isProduction == false).utilityValue);
                                            utilities.Add("PRODUCTION_username", appUtilities.Find(u => u.utilityKey.Equals("username") && u.isProduction == true).utilityValue);
                                            utilities.Add("password", appUtilities.Find(u => u.utilityKey.Equals("password") && u.isProduction == false).utilityValue);
                                            utilities.Add("PRODUCTION_password", appUtilities.Find(u => u.utilityKey.Equals("password") && u.isProduction == true).utilityValue);
                                            utilities.Add("POSTToken", appUtilities.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction == false).utilityValue);
                                            utilities.Add("PRODUCTION_POSTToken", appUtilities.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction == true).utilityValue);
                                            utilities.Add("POSTInitiatePayment", appUtilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction == false).utilityValue);
                                            utilities.Add("PRODUCTION_POSTInitiatePayment", appUtilities.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction == true).utilityValue);
                                            utilities.Add("POSTSubmitPayment", appUtilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction == false).utilityValue);
                                            utilities.Add("PRODUCTION_POSTSubmitPayment", appUtilities.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction == true).utilityValue);
                                            utilities.Add("GETPayment", appUtilities.Find(u => u.utilityKey.Equals("GETPayment") && u.isProduction == false).utilityValue);
                                            utilities.Add("PRODUCTION_GETPayment", appUtilities.Find(u => u.utilityKey.Equals("GETPayment") && u.isProduction == true).utilityValue);
                                            Global.getInstance().setUtilities(utilities);
                                            // With tracing on, the log receives whatever
                                            // getMemberVariables returns after all the setters
                                            // above have run.
                                            if (Global.getInstance().isTrace)
                                            {
                                                Global.getInstance().Log("RecPROCESS", "Class member variables", Global.getInstance().getMemberVariables(), DateTime.Now);
                                            }
                                            // Only the orders returned by getPendingStandingOrders
                                            // are checked, one at a time in list order.
                                            List<StandingOrder> StandingOrders = Global.getInstance().getPendingStandingOrders();
                                            if (StandingOrders != null && StandingOrders.Count > 0)
                                            {
                                                // Collects the SOUniqueNumber of each order whose
                                                // unsuccessful status was stored, each followed by a
                                                // comma, for the single summary mail after the loop.
                                                string soUFailed = "";
                                                for (int i = 0; i < StandingOrders.Count; i++)
                                                {
                                                    var PaymentId = StandingOrders[i].PaymentId;
                                                    // The token is fetched again for each order, so each
                                                    // request uses whatever getExistingToken holds at
                                                    // that moment; without a usable token only this
                                                    // order is skipped and logged.
                                                    var token = Global.getInstance().getExistingToken();
                                                    // A token counts as usable when it is not null and
                                                    // its access_token is not the empty string.
                                                    if (token != null && !token.access_token.Equals(""))
                                                    {
                                                        PaymentResponse paymentResponse = null;
                                                        RestAPIRequest request = new RestAPIRequest();
                                                        request.methodType = "GET";
                                                        request.headers = new Dictionary<string, string>();
                                                        request.requireAuthorization = true;
                                                        // The header value joins the token type and the
                                                        // access token with one space; type Bearer and token
                                                        // abc give "Bearer abc".
                                                        request.headers.Add("Authorization", token.token_type + " " + token.access_token);
                                                        // isProduction is the value parsed and passed to
                                                        // setServiceUtilities above, and it picks one side
                                                        // of each pair of settings loaded from the utility
                                                        // rows.
                                                        request.headers.Add("X-IBM-Client-Id", Global.getInstance().isProduction ? Global.getInstance().PRODUCTION_client_id : Global.getInstance().client_id);
                                                        request.URL = Global.getInstance().isProduction ? Global.getInstance().PRODUCTION_GETPayment : Global.getInstance().GETPayment;
                                                        // The URL template carries the literal text
                                                        // PaymentID as a placeholder. String.Replace is
                                                        // case-sensitive and replaces every occurrence, so a
                                                        // template ending in /PaymentID with PaymentId 42
                                                        // ends in /42.
                                                        request.URL = request.URL.Replace("PaymentID", PaymentId);
                                                        // The reply is read from request.response
                                                        // afterwards. This call lies outside the inner try,
                                                        // so an exception it throws goes to the general
                                                        // catch and stops the whole pass rather than only
                                                        // this order.
                                                        Global.getInstance().callWebService(ref request);
                                                        // Exceptions from here on affect only the current
                                                        // order: the catch logs them with its PaymentId and
                                                        // the loop moves on to the next order.
                                                        try
                                                        {
                                                            // A null result makes the PaymentStatus read below
                                                            // throw, and the catch then reports the response as
                                                            // not parsable.
                                                            paymentResponse = Global.getInstance().deserializeJSON<PaymentResponse>(request.response);
                                                            if (!string.IsNullOrEmpty(paymentResponse.PaymentStatus))
                                                            {
                                                                // The status is compared after upper-casing and
                                                                // trimming, so " executed " counts as EXECUTED. Only
                                                                // these six values reach the switch, and any other
                                                                // value is logged as unknown.
                                                                if (paymentResponse.PaymentStatus.ToUpper().Trim().Equals("EXECUTED") || paymentResponse.PaymentStatus.ToUpper().Trim().Equals("CANCELLED")
                                                                    || paymentResponse.PaymentStatus.ToUpper().Trim().Equals("FAILED") || paymentResponse.PaymentStatus.ToUpper().Trim().Equals("PENDING EXECUTION")
                                                                    || paymentResponse.PaymentStatus.ToUpper().Trim().Equals("PENDING AUTHORISATION") || paymentResponse.PaymentStatus.ToUpper().Trim().Equals("REJECTED"))
                                                                {
                                                                    // The switch uses the same trimmed, upper-cased text
                                                                    // as the check above; only the order of the two
                                                                    // calls differs, which gives the same result.
                                                                    switch (paymentResponse.PaymentStatus.Trim().ToUpper())
                                                                    {
                                                                        // Pending statuses change nothing in the database,
                                                                        // so the order stays pending and is checked again on
                                                                        // a later tick.
                                                                        case "PENDING EXECUTION":
                                                                        case "PENDING AUTHORISATION":
                                                                            Global.getInstance().Log("RecPROCESS", "WARNING", "SO " + StandingOrders[i].PaymentId + " status is  : " + paymentResponse.PaymentStatus, DateTime.Now);
                                                                            ////UGENT STIUTATION 
                                                                            if (StandingOrders[i].PaymentStatus.ToUpper().Equals("SUBMIT API ERROR"))
                                                                            {
                                                                                DateTime createdAt = StandingOrders[i].DateCreated;
                                                                                // The mail goes out only once at least one full hour
                                                                                // has passed since DateCreated. For an order created
                                                                                // at 10:00, a pass at 10:59 sends nothing and a pass
                                                                                // at 11:00 or later sends it. The check repeats on
                                                                                // every tick while the order stays pending.
                                                                                if (createdAt.AddHours(1) <= DateTime.Now)
                                                                                {
                                                                                    bool sentAlert = Global.getInstance().SendNewMailReport(Global.getInstance().emailsToAlert, "SO with SUBMIT API ERROR status not executed", "More than an hour have passed after the execution of SO paymentID " + StandingOrders[i].PaymentId + ". The payment status is still " + paymentResponse.PaymentStatus + ". Check it the payment is affected on the account statement: " + Environment.NewLine+ "If Yes, Rerun SO Rec for this payment"+Environment.NewLine+"If No, Rerun SO execution for this payment", "","","");
                                                                                    // An Alert is pushed only when SendNewMailReport
                                                                                    // returns true; a failed send leaves no alert
                                                                                    // record.
                                                                                    if (sentAlert)
                                                                                    {
                                                                                        var alertNotified = new Alert();
                                                                                        alertNotified.Description = "SUBMIT API ERROR Exceeded 1 hour and is still pending";
                                                                                        alertNotified.Generator = "elriDor";
                                                                                        alertNotified.Identifier = StandingOrders[i].PaymentId;
                                                                                        Global.getInstance().pushAlertNotified(alertNotified);
                                                                                    }
                                                                                }
                                                                            }
                                                                            break;
                                                                        // IF EXECUTED => 
                                                                        case "EXECUTED":
                                                                            // The returned text must be "true", ignoring case
                                                                            // and surrounding spaces; anything else stops this
                                                                            // order before reconciliation.
                                                                            string updateStatus_executed = Global.getInstance().updatePaymentStatus(PaymentId, paymentResponse.PaymentStatus);
                                                                            if (updateStatus_executed.Trim().ToLower().Equals("true")) /// WE SUCCESSFULLY UPDATED THE STATUS
                                                                            {
                                                                                // The result is expected as two comma-separated
                                                                                // parts, BIC first and IBAN second. A result with no
                                                                                // comma has one element, so reading index 1 below
                                                                                // throws, and the per-order catch logs it as an
                                                                                // unparsable response.
                                                                                string bic_iban = Global.getInstance().getBICFromIBAN(StandingOrders[i].IBAN, Convert.ToString(StandingOrders[i].TotalAmount));
                                                                                if (!string.IsNullOrEmpty(bic_iban))
                                                                                {
                                                                                    string[] bic_ibanAsList = bic_iban.Split(new string[] { "," }, StringSplitOptions.None);
                                                                                    // Both parts must be non-empty, and only the IBAN
                                                                                    // part is used further on, in the report call.
                                                                                    if (!string.IsNullOrEmpty(bic_ibanAsList[0]) && !string.IsNullOrEmpty(bic_ibanAsList[1])) // we have successfully get bic and iban
                                                                                    {
                                                                                        string _IBAN = bic_ibanAsList[1];
                                                                                        // Defaults to "true", so orders that were not in
                                                                                        // SUBMIT API ERROR state go straight to
                                                                                        // reconciliation.
                                                                                        string updateSubmitStatus = "true";
                                                                                        ///update transaction if the payment status was SUBMIT API ERROR with isResonciled =1 
                                                                                        if (StandingOrders[i].PaymentStatus.ToUpper().Equals("SUBMIT API ERROR"))
                                                                                        {
                                                                                            // For an order whose stored status was SUBMIT API
                                                                                            // ERROR, the mapped transaction is first marked
                                                                                            // reconciled with value 1, and reconciliation runs
                                                                                            // only when that update returns "true".
                                                                                            updateSubmitStatus = Global.getInstance().updateTransactionReconciliationStatus(StandingOrders[i].MapToTrans, 1);
                                                                                        }
                                                                                        if (updateSubmitStatus.ToLower().Equals("true"))
                                                                                        {
                                                                                            string rcniStatus = Global.getInstance().reconcileStandingOrder(StandingOrders[i]);
                                                                                            // Any result that ends in SUCCESS after upper-casing
                                                                                            // and trimming counts as reconciled; other text is
                                                                                            // logged and mailed to DeveloperEmail.
                                                                                            if (rcniStatus.ToUpper().Trim().EndsWith("SUCCESS")) // Successfully reconciled the payment
                                                                                            {                                           
                                                                                                ////THIS PART IS USED FOR EODSOMN merchants and it is the only thing we will skip after reconciling
                                                                                                string[] EODMerchantIDsList = Global.getInstance().EODMerchantIDs.Split(new string[] { "," }, StringSplitOptions.None);
                                                                                                // An empty EODMerchantIDs setting splits into one
                                                                                                // empty entry, which no non-empty MerchantID text
                                                                                                // matches.
                                                                                                List<string> EODMerchantIDs = new List<string>();
                                                                                                if (EODMerchantIDsList != null)
                                                                                                {
                                                                                                    EODMerchantIDs = EODMerchantIDsList.ToList();
                                                                                                }
                                                                                                // Merchants on the list are only logged here, and no
                                                                                                // SO report is sent for them.
                                                                                                if (EODMerchantIDs.Contains(StandingOrders[i].MerchantID.ToString()))
                                                                                                {
                                                                                                    Global.getInstance().Log("RecPROCESS", "SUCCESS", "Merchant " + StandingOrders[i].MerchantID + " belongs to EODMerchantIDs list.", DateTime.Now);
                                                                                                }
                                                                                                else /// UNLESS THE MERCHANT BELONGS TO EODSOMNList THE NORMAL STANDING ORDER PROCESS STAYS THE SAME
                                                                                                {
                                                                                                    bool hasFee = StandingOrders[i].TotalFee > 0;
                                                                                                    // Asks for the report keyed by PaymentId, passing
                                                                                                    // the IBAN part from getBICFromIBAN; only the exact
                                                                                                    // text "Sent" counts as success.
                                                                                                    string status = Global.getInstance().sendSOReport(PaymentId, "PaymentId", _IBAN, "");
                                                                                                    if (!string.IsNullOrEmpty(status) && status.Equals("Sent"))
                                                                                                    {
                                                                                                        Global.getInstance().Log("RecPROCESS", "SUCCESS", "SO " + PaymentId + " reconciled, Report Status : " + status, DateTime.Now);
                                                                                                    }
                                                                                                    else
                                                                                                    {
                                                                                                        Global.getInstance().Log("RecPROCESS", "WARNING", "SO " + PaymentId + " reconciled, Report Status : " + status, DateTime.Now);
                                                                                                        // A report that was not sent does not undo the
                                                                                                        // reconciliation; it only produces a warning log and
                                                                                                        // a mail to emailsToAlert.
                                                                                                        Global.getInstance().SendNewMailReport(Global.getInstance().emailsToAlert, "SOReport not sent", "SO " + PaymentId + " Report Status : " + status, "", "", "");
                                                                                                    }
                                                                                                }
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                Global.getInstance().Log("RecPROCESS", "WARNING", "SO " + StandingOrders[i].PaymentId + " reconciliationStatus: " + rcniStatus, DateTime.Now);
                                                                                                Global.getInstance().SendNewMailReport(Global.getInstance().DeveloperEmail, "SO Not Reconciled", "SO " + StandingOrders[i].PaymentId + " reconciliationStatus: " + rcniStatus, "", "", "");
                                                                                            }
                                                                                        }
                                                                                        else // NOT RECONCILED 
                                                                                        {
                                                                                            // Reached when marking the mapped transaction
                                                                                            // failed. The payment status has already been
                                                                                            // updated by this point, so the SMS carries the
                                                                                            // order's PaymentId to mobileNbrsToAlert.
                                                                                            Global.getInstance().Log("RecPROCESS", "WARNING", "SO " + StandingOrders[i].PaymentId + " SUBMIT API ERROR: update isReconciled to 1 failed, transaction payment status was updated but reconciliation not executed", DateTime.Now);
                                                                                            Global.getInstance().SendDirectSMS(Global.getInstance().mobileNbrsToAlert, "SO " + StandingOrders[i].PaymentId + "  SUBMIT API ERROR: update isReconciled to 1 failed, transaction payment status was updated but reconciliation not executed");
                                                                                        }
                                                                                    }
                                                                                    else /// couldnt parse BIC or IBAN 
                                                                                    {
                                                                                        Global.getInstance().Log("RecPROCESS", "ERROR", "IBAN : " + StandingOrders[i].IBAN + ",BIC empty or IBAN empty ", DateTime.Now);
                                                                                    }
                                                                                }
                                                                                else /// there is no bic nor iban
                                                                                {
                                                                                    Global.getInstance().Log("RecPROCESS", "ERROR", "IBAN : " + StandingOrders[i].IBAN + ",BICAndIBAN empty ", DateTime.Now);
                                                                                }
                                                                            }
                                                                            else /// COULDNT UPDATE THE STATUS
                                                                            {
                                                                                // When the status update fails, the order is left as
                                                                                // it was and nothing else is done with it in this
                                                                                // pass.
                                                                                Global.getInstance().Log("RecPROCESS", "ERROR", "payment Id : " + StandingOrders[i].PaymentId + ", Couldnt Update Payment Status -This transaction will not be reconciled", DateTime.Now);
                                                                            }
                                                                            break;
                                                                        //////IF UNSUCCESSFUL => LET THE REFUND SERVICE HANDLE IT 
                                                                        case "CANCELLED":
                                                                        case "FAILED":
                                                                        case "REJECTED":
                                                                            string updateStatus = Global.getInstance().updatePaymentStatus(PaymentId, paymentResponse.PaymentStatus);
                                                                            if (updateStatus.Trim().ToLower().Equals("true"))
                                                                            {
                                                                                Global.getInstance().Log("RecPROCESS", "WARNING", "SO " + StandingOrders[i].PaymentId + " status is  : " + paymentResponse.PaymentStatus, DateTime.Now);
                                                                                // An order joins the summary only after its new
                                                                                // status is stored; a failed update is logged
                                                                                // instead and left out of the mail.
                                                                                soUFailed = soUFailed + StandingOrders[i].SOUniqueNumber + ",";
                                                                            }
                                                                            else
                                                                            {
                                                                                Global.getInstance().Log("RecPROCESS", "ERROR", "payment Id : " + StandingOrders[i].PaymentId + ", Couldnt Update Payment Status -This transaction will not be reconciled", DateTime.Now);
                                                                            }
                                                                            break;
                                                                        default:
                                                                            break;
                                                                    }
                                                                }
                                                                else /// did NOT RETURN ONE OF THE KNOWN STATUSES 
                                                                {
                                                                    Global.getInstance().Log("RecPROCESS", "ERROR", "payment Id : " + StandingOrders[i].PaymentId + ",GETPaymentByID API returned unknown status : " + paymentResponse.PaymentStatus, DateTime.Now);
                                                                }
                                                            }
                                                            else /// THE PAYMENT STATUS IS EMPTY 
                                                            {
                                                                Global.getInstance().Log("RecPROCESS", "ERROR", "payment Id : " + StandingOrders[i].PaymentId + ",GETPaymentByID API returned empty payment status : " + paymentResponse.PaymentStatus, DateTime.Now);
                                                            }

                                                        }
                                                        catch (Exception respE)
                                                        {
                                                            // Catches parse failures and any other exception
                                                            // thrown while handling this order, including those
                                                            // from the update, reconcile, report and mail calls
                                                            // above, so one bad order does not stop the loop.
                                                            Global.getInstance().Log("RecPROCESS", "ERROR", "GetPayment response not parsable, payment Id : " + StandingOrders[i].PaymentId + ", Exception Message: " + respE.Message, DateTime.Now);
                                                        }
                                                    }
                                                    else /// THE TOKEN  EITHER EMPTY OR NULL
                                                    {
                                                        Global.getInstance().Log("RecPROCESS", "ERROR", "Token Null - SO  : " + StandingOrders[i].PaymentId, DateTime.Now);
                                                    }
                                                }
                                                /////// SEND CENTRALIZED MAIL // IF THE PAYMENT SUCCESSFUL => IGNORE  
                                                ////ERRORS 
                                                if (!string.IsNullOrEmpty(soUFailed))
                                                {
                                                    // One mail lists all the unsuccessful orders of this
                                                    // pass, with the last comma trimmed, so "A,B,"
                                                    // becomes "A,B"; nothing is sent when none were
                                                    // stored.
                                                    Global.getInstance().SendNewMailReport(Global.getInstance().emailsToAlert, "SO Failure", "SOUN : " + soUFailed.TrimEnd(new char[] { ',' }) + " failed execution", "", "", "");
                                                }
                                            }
                                            else /// SO LIST EMPTY OR COULDNT GET SO LIST 
                                            {
                                                // An empty or missing list is not a configuration
                                                // failure, so the configured interval stays in
                                                // force.
                                                bValidation = false;
                                                Global.getInstance().Log("RecPROCESS", "WARNING", "StandingOrders list empty or null", DateTime.Now);
                                            }
                                        }
                                        else /// COULDNT GET APP UTILITIES 
                                        {
                                            bValidation = true;
                                            svMessage = "Couldn't get utilities from DB";
                                        }
                                    }
                                    else ////COULDNT CHECK IF THE SERVICE IS ON PROD 
                                    {
                                        bValidation = true;
                                        svMessage = "Couldn't check if service is on production from DB";
                                    }
                                }
                                else ///  COULDNT GET SYSACCOUNT LIST
                                {
                                    bValidation = true;
                                    svMessage = "Couldn't get sys accounts from DB";
                                }
                            }
                            else ///COULDNT SMSCONFIG 
                            {
                                bValidation = true;
                                svMessage = "Couldn't get sms config from DB";
                            }
                        }
                        else /// COULDNT GET SYSCONFIG 
                        {
                            bValidation = true;
                            svMessage = "Couldn't get sys config from DB";
                        }
                        // After any failed load, the message is logged once and the next pass
                        // waits defaultRecTimerDelay instead of the configured delay.
                        if (bValidation)
                        {
                            Global.getInstance().Log("RecPROCESS", "ERROR", svMessage, DateTime.Now);
                            RecTimer.Interval = Global.getInstance().defaultRecTimerDelay;
                        }
                        else
                        {
                            bValidation = false;
                        }
                    }
                    // Logs the tick number the next pass will get and the interval now set.
                    Global.getInstance().Log("RecPROCESS", "OUT", "isProcessON = " + isProcessON.ToString() + " NEXT TICK = " + (RecTimerTick + 1) + " IN " + RecTimer.Interval + " ms", DateTime.Now);
                    RecTimer.Enabled = true;
                }
                else  ///  COULDNT GET THE SERVICE CONFIGURATION 
                {
                    // Without a usable service configuration nothing else runs, and the timer
                    // restarts with the default delay so the load is tried again.
                    RecTimer.Interval = Global.getInstance().defaultRecTimerDelay;
                    Global.getInstance().Log("RecPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service  NEXT TICK = " + (RecTimerTick + 1) + " IN " + RecTimer.Interval + " ms", DateTime.Now);
                    RecTimer.Enabled = true;
                }
            }
            catch (Exception ex) /// GENERAL EXCEPTION 
            {
                // Any exception not caught per order ends up here, so the remaining orders of this
                // pass are skipped and the next pass waits defaultRecTimerDelay.
                RecTimer.Interval = Global.getInstance().defaultRecTimerDelay;
                Global.getInstance().Log("RecPROCESS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                RecTimer.Enabled = true;
            }
            finally
            {
                // Runs after every path, including the outer catch, and has the last word: when
                // isStopped is true the timer stays off even though the branches above turned it
                // on, and otherwise it runs again with whatever interval was set.
                RecTimer.Enabled = !isStopped;
            }
        }
    }
}
