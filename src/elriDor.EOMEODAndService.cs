/*
 * Runs a Windows service whose timer handlers send standing-order reports, one run at month end
 * and one daily. Main passes an elriDor instance to ServiceBase.Run. OnStart enables seven timers
 * and clears isStopped, and OnStop sets it and disables them. EOMProcess and EODProcess each turn
 * their own timer off on entry, load SO and system configuration through Global.getInstance, and
 * hand it back as dictionaries before reading scheduling values from the same instance. When their
 * moment comes, they fetch standing orders, split each IBAN lookup into a BIC and a fee part, send
 * one report per entry, and mail an alert for each failure or a summary when none failed. Each
 * handler's finally block leaves its timer on while the service runs and off once it is stopped.
 */
using System;
using System.Linq;
using System.Web.Script.Serialization;
using System.ServiceProcess;
using System.Timers;
using System.Collections.Generic;
using System.Data.SqlClient;
using elriDor.Model;


namespace elriDor
{
    /// <summary>
    /// Process entry point that hands the service object to the Service Control Manager.
    /// </summary>
    class Program
    {

        /// <summary>
        /// Runs only when started by the Service Control Manager, since ServiceBase.Run expects to
        /// be launched as a service.
        /// </summary>
        static void Main()
        {       
          // Holds a single service, so the whole process serves only elriDor.
          ServiceBase[] ServicesToRun = new ServiceBase[]
            {
                new elriDor()
            };
            // Blocks until the service stops, so Main returns only when the process is about to
            // end.
            ServiceBase.Run(ServicesToRun);
        }
    }



    public partial class elriDor : ServiceBase
    {
        /// <summary>
        /// Elapsed handler for EOMTimer. It reschedules itself by changing EOMTimer.Interval on
        /// each path: srv_EOMMsTimeDelay while the month-end day is more than a day off, one hour
        /// when it is near, five minutes in the hour before EOMTime, and one-minute steps aligned
        /// to the minute close to EOMTime. When the clock reads EOMTime exactly, it sends the
        /// reports for the previous month. Failure paths use defaultEOMTimerDelay.
        /// </summary>
        public void EOMProcess(object sender, ElapsedEventArgs e)
        {
            try
            {

                // Every hour, minute and second check below reads this single snapshot, so a
                // tick's decisions stay consistent even if the tick takes a while.
                DateTime currentEOM = System.DateTime.Now;
                // The report month is the month before the run, as yyyyMM. A run in any month
                // therefore reports the month that just ended, and a run in the first month of a
                // year gives the previous year's last month.
                string currentEOMMonth =currentEOM.AddMonths(-1).ToString("yyyyMM");
                // Counts ticks for the log lines and for the total that OnStop writes.
                EOMTimerTick++;
                // Disabling first keeps Elapsed from firing again while this tick is still
                // working. Each branch below turns the timer back on after choosing the next
                // interval.
                EOMTimer.Enabled = false;
                Global.getInstance("EOM").Log("EOMPROCESS", "IN", "CURRENT EOM TICK = " + EOMTimerTick, DateTime.Now);

                //---------------Get SO Configurations
                SOExec_Config SOExecConfig = Global.getInstance("EOM").getSOConfig();
                    //--------------Check If configurations are null do nothing
                    if (SOExecConfig != null && SOExecConfig.srv_EOBDMsTimeDelay != 0)
                    {
                        // Copies every scheduling field of the SO configuration under its own
                        // property name. The same set of keys is built in EODProcess. The later
                        // reads of srv_EOMMsTimeDelay and defaultEOMTimerDelay from the "EOM"
                        // instance come after setSOConfigUtilities receives it.
                        Dictionary<string, Object> sOConfigUtilities = new Dictionary<string, object> { { "srv_RTMsTimeDelay", SOExecConfig.srv_RTMsTimeDelay }, { "srv_EOWMsTimeDelay", SOExecConfig.srv_EOWMsTimeDelay },
                                                      { "srv_EOBDMsTimeDelay", SOExecConfig.srv_EOBDMsTimeDelay }, { "srv_RecMsTimeDelay", SOExecConfig.srv_RecMsTimeDelay }, { "srv_ScheduledMsTimeDelay", SOExecConfig.srv_ScheduledMsTimeDelay },
                                                     { "srv_autoSwitch", SOExecConfig.srv_autoSwitch }, { "EOWTime", SOExecConfig.EOWTime }, { "EOBDTime", SOExecConfig.EOBDTime }, {"ScheduledTime", SOExecConfig.ScheduledTime }, { "EOWDay", SOExecConfig.EOWDay }, {"ExtTrsfTime", SOExecConfig.ExtTrsfTime }, { "srv_minutesToNotifyMaintenance", SOExecConfig.srv_minutesToNotifyMaintenance }, { "ContactPhoneNumber", SOExecConfig.ContactPhoneNumber },
                                                     { "srv_EOMMsTimeDelay", SOExecConfig.srv_EOMMsTimeDelay }, { "EOMTime", SOExecConfig.EOMTime }, { "EOMDay", SOExecConfig.EOMDay },{ "srv_EODMsTimeDelay", SOExecConfig.srv_EODMsTimeDelay }
                                                    ,{ "EODTime", SOExecConfig.EODTime } };
                        // The dictionary is passed to the "EOM" instance; EODProcess passes its
                        // own copy to the "EOD" instance.
                        Global.getInstance("EOM").setSOConfigUtilities(sOConfigUtilities);
                        //----------------Check if its end of month (process every x ms)
                        if (!(Global.getInstance("EOM").IsEndOfMonth(currentEOM)))
                        {

                            //---for diff
                            DateTime eom;
                            // Picks the next EOMDay at or after today. With EOMDay 25, the 10th
                            // maps to the 25th of this month, and the 25th or later maps to the
                            // 25th of next month.
                            if (currentEOM.Day < SOExecConfig.EOMDay)
                            {
                                // An EOMDay larger than the month's length makes this constructor
                                // throw ArgumentOutOfRangeException. The catch block then retries
                                // after defaultEOMTimerDelay.
                                eom = new System.DateTime(currentEOM.Year, currentEOM.Month, SOExecConfig.EOMDay);
                            } else
                            {
                                DateTime nextMonth = currentEOM.AddMonths(1);
                                // AddMonths(1) carries the year over, so a run in the last month
                                // of a year targets the first month of the next year.
                                eom = new System.DateTime(nextMonth.Year, nextMonth.Month, SOExecConfig.EOMDay);
                            }
                            // Compares whole days only, because the time of day is dropped from
                            // today. From the 10th to the 25th gives 15; from the 24th it gives 1,
                            // which switches to hourly ticks.
                            int daysMissing = (eom - currentEOM.Date).Days;
                            if(daysMissing>1)
                            {
                                // While more than one day remains, ticks follow the configured
                                // month-end delay.
                                EOMTimer.Interval = Global.getInstance("EOM").srv_EOMMsTimeDelay;

                            } else
                            {
                                EOMTimer.Interval = 3.6e+6; // one hour
                            }

                            // The interval in the message is the one just chosen, so the log shows
                            // exactly when the next check happens.
                            Global.getInstance("EOM").Log("EOMPROCESS", "OUT", "TODAY IS NOT EOM - NEXT TICK = " + (EOMTimerTick + 1) + " IN " + EOMTimer.Interval + " ms", DateTime.Now);
                            EOMTimer.Enabled = true;

                        }
                        else
                        {
                            //---Today Is EOM 
                            //---Check if one hour close to EOM time 
                            //---Call StandingOrderReportGeneratorService and Send Report or set the EOM TIME to arrive in 5 minutens
                            EOMTimer.Interval = 3.6e+6; // one hour
                            // System configuration is read only on the month-end day, so alert
                            // recipients are refreshed just before they may be needed.
                            SysConfig sysConfig = Global.getInstance("EOM").getSysConfig();
                            //--------------Check If configurations are null do nothing
                            if(sysConfig != null && !string.IsNullOrEmpty(sysConfig.mobileNbrsToAlert)) {
                                // emailsToAlert from this dictionary is the recipient read back
                                // below through Global.getInstance("EOM").emailsToAlert for every
                                // alert and summary mail.
                                Dictionary<string, Object> sysConfigUtilities = new Dictionary<string, object> { { "mobileNbrsToAlert", sysConfig.mobileNbrsToAlert }, { "emailsToAlert", sysConfig.emailsToAlert }, { "ixriRioITEmail", sysConfig.ixriRioITEmail }, { "ixriRioOpEmail", sysConfig.ixriRioOpEmail } };
                                Global.getInstance("EOM").setSysConfigUtilities(sysConfigUtilities);

                                // ParseExact with "HHmm" puts EOMTime on today's date. Taking an
                                // hour off changes only the hour: "1430" gives hour 13, and "0030"
                                // gives hour 23 of the previous day.
                                if (currentEOM.Hour == DateTime.ParseExact(SOExecConfig.EOMTime, "HHmm", null).AddHours(-1).Hour) {
                                    EOMTimer.Interval = 300000; // 5 minutes
                                }
                                // Builds today's EOMTime as a full timestamp, so the minutes left
                                // until it can be measured from the snapshot.
                                DateTime compareDate = DateTime.ParseExact(DateTime.Now.ToString("yyyyMMdd") + SOExecConfig.EOMTime, "yyyyMMddHHmm", null);
                                // Switches to minute steps during the EOMTime hour, or in the hour
                                // before once ten minutes or less remain. With EOMTime "1405",
                                // 13:57 is 8 minutes away and qualifies. With "1430", the previous
                                // hour never qualifies, because at least 30 minutes are always
                                // left, so minute steps start at 14:00.
                                if ((currentEOM.Hour == DateTime.ParseExact(SOExecConfig.EOMTime, "HHmm", null).Hour)
                                    ||
                                   ((currentEOM.Hour == DateTime.ParseExact(SOExecConfig.EOMTime, "HHmm", null).AddHours(-1).Hour) && (compareDate.Subtract(currentEOM).TotalMinutes <= (10))))
                                {
                                    // One minute, counted to the start of the next minute, so
                                    // the time a tick takes never carries the next one past a minute.
                                    EOMTimer.Interval = 60000 - currentEOM.Second * 1000 - currentEOM.Millisecond; // 1 minutes
                                }
                                // Matches only in the exact minute of EOMTime. The aligned
                                // one-minute steps above make a tick land in that minute; a slower
                                // interval could skip past it and wait for the next month-end day.
                                if (SOExecConfig.EOMTime == currentEOM.ToString("HHmm")) {

                                    //----Get SO's per Merchant
                                    bool withError = false;
                                // Asks for all standing orders of the previous month with an empty
                                // merchant filter. EODProcess passes EODMerchantIDs instead.
                                List<StandingOrder> standingOrders = Global.getInstance("").getSOsPermerchant(currentEOMMonth, "");
                                // A null result and an empty list both take the error branch,
                                // which retries after defaultEOMTimerDelay.
                                if (standingOrders != null && standingOrders.Count() != 0)
                                {
                                    //----Send SOs Per Merchant To SOReportGenerator
                                    for (int i = 0; i < standingOrders.Count(); i++)
                                    {
                            
                                        // Lookup by IBAN and total amount. The result is read
                                        // below as a comma-separated pair, where the second part
                                        // becomes the fee passed to the report.
                                        string bic_sysPart = Global.getInstance("").getBICFromIBAN(standingOrders[i].IBAN, Convert.ToString(standingOrders[i].TotalAmount));

                                        if (!string.IsNullOrEmpty(bic_sysPart))
                                        {
                                            // Splits on every comma with empty parts kept. "A,B"
                                            // yields "A" and "B", and "A,,B" yields an empty
                                            // second part that fails the check below.
                                            string[] bic_sysPartSplited = bic_sysPart.Split(new string[] { "," }, StringSplitOptions.None);

                                            // A result with no comma, such as "error", is
                                            // handled as an empty BIC for this merchant only.
                                            if (bic_sysPartSplited.Length > 1 && !string.IsNullOrEmpty(bic_sysPartSplited[0]) && !string.IsNullOrEmpty(bic_sysPartSplited[1]))
                                            {

                                                // For "A,2.50" the fee sent on is "2.50". Any parts
                                                // after the second are ignored.
                                                string sysFees = bic_sysPartSplited[1];
                                                // Sends the MapToTrans value together with the
                                                // literal field name "MapToTrans", the fee and the
                                                // yyyyMM month. Only the exact status "Sent" counts
                                                // as success.
                                                string reportStatus = Global.getInstance("EOM").sendSOReport(standingOrders[i].MapToTrans, "MapToTrans", sysFees, currentEOMMonth);

                                                //-----------------Check if the report has been sent
                                                if (!string.IsNullOrEmpty(reportStatus) && reportStatus.Equals("Sent"))
                                                {
                                                    Global.getInstance("EOM").Log("EOMProcess", "SUCCESS", "TransimIDs " + standingOrders[i].MapToTrans + ", Report Status : " + reportStatus, DateTime.Now);
                                                }
                                                else
                                                {
                                                    Global.getInstance("EOM").Log("EOMProcess", "WARNING", "TransimIDs " + standingOrders[i].MapToTrans + ", Report Status : " + reportStatus, DateTime.Now);
                                                    //-------------Send Email To Alert
                                                    withError = true;
                                                    // Each failed merchant gets its own alert mail
                                                    // naming MerchantID and MapToTrans, and the loop
                                                    // goes on with the next entry.
                                                    Global.getInstance("EOM").SendNewMailReport(Global.getInstance("EOM").emailsToAlert, "Monthly SOReport", "Monthly SOReport not sent, MerchantID :" + standingOrders[i].MerchantID + ", TransimIDs " + standingOrders[i].MapToTrans + " Report Status : " + reportStatus ,"","","");
                                                }
                                            }
                                            else
                                            {
                                                // A missing BIC or fee part is logged and alerted
                                                // the same way as an empty lookup result below.
                                                Global.getInstance("").Log("RecPROCESS", "ERROR", "IBAN : " + standingOrders[i].IBAN + ",BIC empty or IBAN empty ", DateTime.Now);
                                                withError = true;
                                                Global.getInstance("EOM").SendNewMailReport(Global.getInstance("EOM").emailsToAlert, "Monthly SOReport", "Monthly SOReport not sent, MerchantID :" + standingOrders[i].MerchantID + ", TransimIDs " + standingOrders[i].MapToTrans + " Error : Couldnt get BIC From IBAN", "", "", "");
                                            }
                                        }
                                        else
                                        {
                                            // Reached when getBICFromIBAN returns null or an empty
                                            // string.
                                            Global.getInstance("").Log("RecPROCESS", "ERROR", "IBAN : " + standingOrders[i].IBAN + ",BIC empty or IBAN empty ", DateTime.Now);
                                            withError = true;
                                            Global.getInstance("EOM").SendNewMailReport(Global.getInstance("EOM").emailsToAlert, "Monthly SOReport", "Monthly SOReport not sent, MerchantID :" + standingOrders[i].MerchantID + ", TransimIDs " + standingOrders[i].MapToTrans + " Error : Couldnt get BIC From IBAN", "", "", "");
                                        }
                                    }

                                        // The summary mail goes out only when every entry was
                                        // sent. Otherwise the per-merchant alerts above are the
                                        // only mails.
                                        if (!withError)
                                        {
                                            Global.getInstance("EOM").SendNewMailReport(Global.getInstance("EOM").emailsToAlert, "Monthly SOReport", "Monthly SOReport sent", "", "", "");
                                        }
											Global.getInstance("EOM").Log("EOMPROCESS", "OUT", "withError :" + withError + " - NEXT TICK = " + (EOMTimerTick + 1) + " IN " + EOMTimer.Interval + " ms", DateTime.Now);
											// Going back to the long delay makes the next tick
											// fall well past EOMTime's minute, so the send loop
											// runs once for that minute.
											EOMTimer.Interval = Global.getInstance("EOM").srv_EOMMsTimeDelay;
											EOMTimer.Enabled = true;
                                    }
											//--------------Couldnt not get so per merchant 
                                    else
                                    {
                                        // A failed or empty standing-order query is not retried in
                                        // minute steps. The next attempt waits
                                        // defaultEOMTimerDelay, which may carry it past EOMTime.
                                        EOMTimer.Interval = Global.getInstance("EOM").defaultEOMTimerDelay;
                                        Global.getInstance("EOM").Log("EOMProcess", "ERROR", "Couldn't get all SOs per merchant per month from DB", DateTime.Now);
                                        EOMTimer.Enabled = true;
                                    }

                                } // wait for hour
                                else
                                {
											// Keeps whichever interval was chosen above: one hour,
											// five minutes, or the aligned minute.
											Global.getInstance("EOM").Log("EOMPROCESS", "OUT", "Waiting for hour :" + Global.getInstance("").EOMTime + " - NEXT TICK = " + (EOMTimerTick + 1) + " IN " + EOMTimer.Interval + " ms", DateTime.Now);
											EOMTimer.Enabled = true;
										}
                            }
                            //------------Couldnt not get sys config  
                            else
                            {
                                // An empty mobileNbrsToAlert counts as missing configuration, even
                                // if the email fields are set.
                                EOMTimer.Interval = Global.getInstance("EOM").defaultEOMTimerDelay;
                                Global.getInstance("EOM").Log("EOMPROCESS", "ERROR", "Couldnt get sys configuration-Didnt Run The Service " + " NEXT TICK = " + (EOMTimerTick + 1) + " IN " + EOMTimer.Interval + " ms", DateTime.Now);
                                EOMTimer.Enabled = true;
                            } //else
                            //-----------------------------
                        } //if else

                    }
                    //--------------Couldnt not get configuration service
                    else
                    {
                        // Reached when the SO configuration is null or its srv_EOBDMsTimeDelay is
                        // zero.
                        EOMTimer.Interval = Global.getInstance("EOM").defaultEOMTimerDelay;
                        Global.getInstance("EOM").Log("EOMPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service " + " NEXT TICK = " + (EOMTimerTick + 1) + " IN " + EOMTimer.Interval + " ms", DateTime.Now);
                        EOMTimer.Enabled = true;
                    } 
                    //-----------------------------

                    
                    
                
            }
            catch (Exception ex)
            {
                // Any exception, including a bad EOMTime format in ParseExact, lands here and
                // retries after defaultEOMTimerDelay.
                EOMTimer.Interval = Global.getInstance("EOM").defaultEOMTimerDelay;
                Global.getInstance("EOM").Log("EOMPROCESS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                EOMTimer.Enabled = true;
            }
            finally
            {
                // Re-enabling here keeps the timer running after an exception thrown before any
                // branch could re-enable it; a stopped service leaves it off.
                EOMTimer.Enabled = !isStopped;
            }
        }

        /// <summary>
        /// Elapsed handler for EODTimer. Each tick sets the interval to srv_EODMsTimeDelay. When
        /// the current hour equals EODTime, it sends reports for yesterday's standing orders of
        /// EODMerchantIDs, with the same BIC split, per-merchant alerts and summary mail as
        /// EOMProcess. Configuration failures and exceptions use defaultEODTimerDelay.
        /// </summary>
        public void EODProcess(object sender, ElapsedEventArgs e)
        {
            try
            {

                // Yesterday as yyyyMMdd, a day-level key where EOMProcess passes a month. On the
                // first of a month this is the last day of the previous month.
                string currentEODMonth = DateTime.Now.AddDays(-1).ToString("yyyyMMdd");

                // Turned off before any work, so a slow tick is not overlapped by the next
                // Elapsed.
                EODTimer.Enabled = false;
                EODTimerTick++;

                // Same load as in EOMProcess, but through the "EOD" instance.
                SOExec_Config SOExecConfig = Global.getInstance("EOD").getSOConfig();

                // The guard tests srv_EOBDMsTimeDelay, the same field EOMProcess tests. A zero
                // there skips this handler's work too.
                if (SOExecConfig != null && SOExecConfig.srv_EOBDMsTimeDelay != 0)
                {
                    Dictionary<string, Object> sOConfigUtilities = new Dictionary<string, object> { { "srv_RTMsTimeDelay", SOExecConfig.srv_RTMsTimeDelay }, { "srv_EOWMsTimeDelay", SOExecConfig.srv_EOWMsTimeDelay },
                                                      { "srv_EOBDMsTimeDelay", SOExecConfig.srv_EOBDMsTimeDelay }, { "srv_RecMsTimeDelay", SOExecConfig.srv_RecMsTimeDelay }, { "srv_ScheduledMsTimeDelay", SOExecConfig.srv_ScheduledMsTimeDelay },
                                                     { "srv_autoSwitch", SOExecConfig.srv_autoSwitch }, { "EOWTime", SOExecConfig.EOWTime }, { "EOBDTime", SOExecConfig.EOBDTime }, {"ScheduledTime", SOExecConfig.ScheduledTime }, { "EOWDay", SOExecConfig.EOWDay }, {"ExtTrsfTime", SOExecConfig.ExtTrsfTime }, { "srv_minutesToNotifyMaintenance", SOExecConfig.srv_minutesToNotifyMaintenance }, { "ContactPhoneNumber", SOExecConfig.ContactPhoneNumber },
                                                     { "srv_EOMMsTimeDelay", SOExecConfig.srv_EOMMsTimeDelay }, { "EOMTime", SOExecConfig.EOMTime }, { "EOMDay", SOExecConfig.EOMDay },{ "srv_EODMsTimeDelay", SOExecConfig.srv_EODMsTimeDelay }
                                                    ,{ "EODTime", SOExecConfig.EODTime } };
                    // The dictionary is handed over before EODTime and srv_EODMsTimeDelay are read
                    // back from the "EOD" instance.
                    Global.getInstance("EOD").setSOConfigUtilities(sOConfigUtilities);

                    // Set before the hour check, so the send, empty-list and waiting branches all
                    // keep this delay. Only the configuration-failure and exception paths replace
                    // it.
                    EODTimer.Interval = Global.getInstance("EOD").srv_EODMsTimeDelay;
                    //-------------Check if the current hour is the EOD hour
                    if (DateTime.Now.Hour == int.Parse(Global.getInstance("EOD").EODTime))
                    {

                            // System configuration is fetched only inside the EOD hour.
                            SysConfig sysConfig = Global.getInstance("EOD").getSysConfig();
                        //--------------Check If configurations are null do nothing
                        if (sysConfig != null && !string.IsNullOrEmpty(sysConfig.mobileNbrsToAlert))
                        {
                            // Refreshes the emailsToAlert value that the alert and summary mails
                            // below read back.
                            Dictionary<string, Object> sysConfigUtilities = new Dictionary<string, object> { { "mobileNbrsToAlert", sysConfig.mobileNbrsToAlert }, { "emailsToAlert", sysConfig.emailsToAlert }, { "ixriRioITEmail", sysConfig.ixriRioITEmail }, { "ixriRioOpEmail", sysConfig.ixriRioOpEmail } };
                            Global.getInstance("EOD").setSysConfigUtilities(sysConfigUtilities);

                            //----Get SO's per Merchant
                            List<StandingOrder> standingOrders = Global.getInstance("").getSOsPermerchant(currentEODMonth, Global.getInstance("").EODMerchantIDs);
                           
                                // Null and empty lists both count as a failed query. The timer is
                                // still re-enabled with srv_EODMsTimeDelay.
                                if (standingOrders != null && standingOrders.Count() != 0)
                                {
                                   
                                    //----Send SOs Per Merchant To SOReportGenerator
                                    bool withError = false;
                                    // Every tick whose hour matches EODTime runs this whole loop,
                                    // so srv_EODMsTimeDelay decides how many runs fall in that
                                    // hour.
                                    for (int i = 0; i < standingOrders.Count(); i++)
                                    {
                                        // Same contract as in EOMProcess: an empty result or a
                                        // missing part after splitting on commas means no report
                                        // for this entry.
                                        string bic_sysPart = Global.getInstance("").getBICFromIBAN(standingOrders[i].IBAN, Convert.ToString(standingOrders[i].TotalAmount));

                                        if (!string.IsNullOrEmpty(bic_sysPart))
                                        {
                                            // "A,B" splits into two parts. A result without a
                                            // comma gives one part and goes to the error branch.
                                            string[] bic_sysPartSplited = bic_sysPart.Split(new string[] { "," }, StringSplitOptions.None);
                                            if (bic_sysPartSplited.Length > 1 && !string.IsNullOrEmpty(bic_sysPartSplited[0]) && !string.IsNullOrEmpty(bic_sysPartSplited[1]))
                                            {

                                                string sysFees = bic_sysPartSplited[1];
                                                // Passes the yyyyMMdd day string where EOMProcess
                                                // passes a yyyyMM month.
                                                string reportStatus = Global.getInstance("EOD").sendSOReport(standingOrders[i].MapToTrans, "MapToTrans", sysFees, currentEODMonth);

                                                //-----------------Check if the report has been sent
                                                if (!string.IsNullOrEmpty(reportStatus) && reportStatus.Equals("Sent"))
                                                {
                                                    Global.getInstance("EOD").Log("EODProcess", "SUCCESS", "TransimIDs " + standingOrders[i].MapToTrans + ", Report Status : " + reportStatus, DateTime.Now);
                                                }
                                                else
                                                {
                                                    Global.getInstance("EOD").Log("EODProcess", "WARNING", "TransimIDs " + standingOrders[i].MapToTrans + ", Report Status : " + reportStatus, DateTime.Now);
                                                    //-------------Send Email To Alert
                                                    withError = true;
                                                    // One alert per failed entry, sent to the
                                                    // emailsToAlert value just refreshed.
                                                    Global.getInstance("EOD").SendNewMailReport(Global.getInstance("EOD").emailsToAlert, "End Of Day SOReport", "End Of Day SOReport not sent, MerchantID :" + standingOrders[i].MerchantID + ", TransimIDs " + standingOrders[i].MapToTrans + " Report Status : " + reportStatus, "", "", "");
                                                }
                                            }
                                            else
                                            {
                                                Global.getInstance("").Log("RecPROCESS", "ERROR", "IBAN : " + standingOrders[i].IBAN + ",BIC empty or IBAN empty ", DateTime.Now);
                                                withError = true;
                                                // Same log and alert as an empty lookup result, so
                                                // the two failure shapes look the same in the logs.
                                                Global.getInstance("EOD").SendNewMailReport(Global.getInstance("EOD").emailsToAlert, "End Of Day SOReport", "End Of Day SOReport not sent, MerchantID :" + standingOrders[i].MerchantID + ", TransimIDs " + standingOrders[i].MapToTrans + " Error : Couldnt get BIC From IBAN", "", "", "");

                                            }
                                        }
                                        else
                                        {
                                            Global.getInstance("").Log("RecPROCESS", "ERROR", "IBAN : " + standingOrders[i].IBAN + ",BIC empty or IBAN empty ", DateTime.Now);
                                            withError = true;
                                            Global.getInstance("EOD").SendNewMailReport(Global.getInstance("EOD").emailsToAlert, "End Of Day SOReport", "End Of Day SOReport not sent, MerchantID :" + standingOrders[i].MerchantID + ", TransimIDs " + standingOrders[i].MapToTrans + " Error : Couldnt get BIC From IBAN", "", "", "");

                                        }
                                    }


                                    // The summary mail is sent only when no entry failed in this
                                    // tick.
                                    if (!withError)
                                    {
                                        Global.getInstance("EOD").SendNewMailReport(Global.getInstance("EOD").emailsToAlert, "Daily SOReport", "Daily SOReport sent", "", "", "");
                                    }
                                    Global.getInstance("EOD").Log("EODPROCESS", "OUT", "withError :" + withError, DateTime.Now);
                                    // Keeps srv_EODMsTimeDelay from above for the next tick.
                                    EODTimer.Enabled = true;
                                }
                                //--------------Couldnt not get so per merchant 
                                else
                                {
                                    // The interval stays at srv_EODMsTimeDelay, so the query is
                                    // retried on the next tick.
                                    Global.getInstance("EOD").Log("EODProcess", "ERROR", "Couldn't get all SOs per merchant per month from DB", DateTime.Now);
                                    EODTimer.Enabled = true;
                                }
                                    

                            

                        }

                        //------------Couldnt not get sys config  
                        else
                        {
                            // Missing system configuration, including an empty mobileNbrsToAlert,
                            // falls back to defaultEODTimerDelay.
                            EODTimer.Interval = Global.getInstance("EOD").defaultEODTimerDelay;
                            Global.getInstance("EOD").Log("EODPROCESS", "ERROR", "Couldnt get sys configuration-Didnt Run The Service " + " NEXT TICK = " + (EODTimerTick + 1) + " IN " + EODTimer.Interval + " ms", DateTime.Now);
                            EODTimer.Enabled = true;
                        }
                        //-----------------------------

                    } // wait for hour
                    else
                        {
                            // Outside the EOD hour the tick only logs and re-arms with
                            // srv_EODMsTimeDelay.
                            Global.getInstance("EOD").Log("EODProcess", "WARNING", "Waiting for hour :" + Global.getInstance("").EODTime, DateTime.Now);
                            EODTimer.Enabled = true;
                        }
                    

                } //if null so configuration
                

                else
                {
                    // A null SO configuration or a zero srv_EOBDMsTimeDelay leads here.
                    EODTimer.Interval = Global.getInstance("EOD").defaultEODTimerDelay;
                    Global.getInstance("EOD").Log("EODPROCESS", "ERROR", "Couldnt get so configuration-Didnt Run The Service " + " NEXT TICK = " + (EODTimerTick + 1) + " IN " + EODTimer.Interval + " ms", DateTime.Now);
                    EODTimer.Enabled = true;
                }
                //-----------------------------
            }
                

            
            catch (Exception ex)
            {
                // A non-numeric EODTime makes int.Parse throw FormatException, which lands here
                // like any other failure.
                EODTimer.Interval = Global.getInstance("EOD").defaultEODTimerDelay;
                Global.getInstance("EOD").Log("EODPROCESS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                EODTimer.Enabled = true;
            }
            finally
            {
                // Runs after every path, so a stopped service always ends with the timer off
                // whatever a branch set.
                EODTimer.Enabled = !isStopped;
            }
        }

        /// <summary>
        /// Logs each timer family's starting delay, then enables all seven timers and clears
        /// isStopped. An exception in logging skips all of these steps, so no timer starts.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {

                // Each family logs through getInstance with its own key. The EOW, Scheduled, EOM
                // and EOD lines read their default delay from the "" instance.
                Global.getInstance("true").Log("START", "EOBDSTART", "initialEOBDTimerDelay = " + Global.getInstance("true").defaultEOBDTimerDelay, DateTime.Now);
                Global.getInstance("false").Log("START", "RTSTART", "initialRTTimerDelay = " + Global.getInstance("false").defaultRTTimerDelay, DateTime.Now);
                Global.getInstance("").Log("START", "RecSTART", "initialRecTimerDelay = " + Global.getInstance("").defaultRecTimerDelay, DateTime.Now);
                Global.getInstance("EOW").Log("START", "EOWSTART", "initialEOWTimerDelay = " + Global.getInstance("").defaultEOWTimerDelay, DateTime.Now);
                Global.getInstance("Scheduled").Log("START", "ScheduledSTART", "initialScheduledTimerDelay = " + Global.getInstance("").defaultScheduledTimerDelay, DateTime.Now);
                Global.getInstance("EOM").Log("START", "EOMSTART", "initialEOMTimerDelay = " + Global.getInstance("").defaultEOMTimerDelay, DateTime.Now);
                Global.getInstance("EOD").Log("START", "EODSTART", "initialEODTimerDelay = " + Global.getInstance("").defaultEODTimerDelay, DateTime.Now);
                // Enabling starts each timer's first Elapsed after its current Interval.
                EODTimer.Enabled = true;
                EOBDTimer.Enabled = true;
                RTTimer.Enabled = true;
                RecTimer.Enabled = true;
                EOWTimer.Enabled = true;
                ScheduledTimer.Enabled = true;
                EOMTimer.Enabled = true;
                // Cleared so the handlers' finally blocks re-enable their timers after each tick.
                isStopped = false;
            }
            catch (Exception ex)
            {
                Global.getInstance("").Log("Error", "error", "Description : " + ex.Message, DateTime.Now);
            }


        }
        /// <summary>
        /// Logs the tick total of each timer family, then marks the service stopped and disables
        /// all seven timers.
        /// </summary>
        protected override void OnStop()
        {
            Global.getInstance("true").Log("STOP", "EOBDSTOP", "EOBDTicks = " + EOBDTimerTick, DateTime.Now);
            Global.getInstance("false").Log("STOP", "RTSTOP", "RTTicks = " + RTTimerTick, DateTime.Now);
            Global.getInstance("").Log("STOP", "RecSTOP", "RecTicks = " + RecTimerTick, DateTime.Now);
            Global.getInstance("EOW").Log("STOP", "EOWSTOP", "EOWTicks = " + EOWTimerTick, DateTime.Now);
            Global.getInstance("Scheduled").Log("STOP", "ScheduledSTOP", "ScheduledTicks = " + ScheduledTimerTick, DateTime.Now);
            Global.getInstance("EOM").Log("STOP", "EOMSTOP", "EOMTicks = " + EOMTimerTick, DateTime.Now);
            Global.getInstance("EOD").Log("STOP", "EODSTOP", "EODTicks = " + EODTimerTick, DateTime.Now);

            // A tick still running sees this in its finally block and leaves its timer off.
            isStopped = true;
            // Disabling stops future Elapsed events; a tick already running is handled by
            // isStopped above.
            EODTimer.Enabled = false;
            EOBDTimer.Enabled = false;
            RTTimer.Enabled = false;
            RecTimer.Enabled = false;
            EOWTimer.Enabled = false;
            ScheduledTimer.Enabled = false;
            EOMTimer.Enabled = false;
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "elriDor";
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components is created in InitializeComponent, so it is null only if that method
            // never ran.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Called in every case so ServiceBase releases its own resources.
            base.Dispose(disposing);
        }
        #endregion
    }
}
