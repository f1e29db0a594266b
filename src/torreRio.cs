/*
 * Runs as a Windows service that, on a repeating timer, loads settings, SMS details, accounts and
 * payment endpoint values through the Global singleton, then pays pending transfers and reports
 * the outcome. Each tick turns the timer off and walks a chain of loads. A missing piece stops the
 * chain, records a message and falls back to the default delay. The finally block rearms the timer
 * unless OnStop has set the stopped flag. Transfers that fail the bank-name check wait for the
 * scheduled hour on business days. Each successful payment is marked sent, and each failure is
 * logged and pushed as a back-office notification.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Timers;
using torreRio.Model;
using System.Collections.Generic;

namespace torreRio
{
    /// <summary>
    /// The service owns one timer, and that timer's Elapsed handler does all the work; the
    /// constructor wires the handler but only OnStart enables the timer.
    /// </summary>
    public class torreRio : ServiceBase
    {
        /// <summary>
        /// Calls WorkProcess on a thread-pool thread. Each tick rewrites its Interval: the
        /// configured delay on the success path, or defaultTimerDelay on any failure.
        /// </summary>
        private System.Timers.Timer Timer;

        /// <summary>
        /// Counts handler runs since construction. It only ever goes up and appears in the IN, OUT
        /// and STOP log lines.
        /// </summary>
        public int TimerTick;

        /// <summary>
        /// OnStop sets this flag and OnStart clears it. The finally block in WorkProcess reads it
        /// to decide whether the timer is armed again.
        /// </summary>
        private bool stopped;

        public torreRio()
        {
            InitializeComponent();
            // System.Timers.Timer starts disabled by default, so no tick runs before OnStart; the
            // first interval is defaultTimerDelay.
            Timer = new System.Timers.Timer(Global.getInstance().defaultTimerDelay);
            Timer.Elapsed += WorkProcess;
        }
        /// <summary>
        /// Runs on a thread-pool thread from System.Timers.Timer. The timer is disabled at the
        /// start so a slow run cannot overlap the next tick, and it stays off once the service has stopped.
        /// </summary>
        public void WorkProcess(object sender, ElapsedEventArgs e)
        {
            try
            {
                bool isError = false;
                string mailMsg = "";
                Timer.Enabled = false;
                TimerTick++;

                Global.getInstance().Log("PROCESS", "IN", "CURRENT  TICK = " + TimerTick, DateTime.Now);

              
                TrsfExec_Config config = Global.getInstance().getTrsfExecConfig();

                // A null config or a zero delay skips the whole run, and the else branch below
                // logs and waits defaultTimerDelay. Any nonzero delay, even a negative one, lets
                // the run go on.
                if (config != null && config.srv_MsTimeDelay != 0)
                {
                    // The loaded values go into a name-keyed dictionary handed to Global. Later
                    // steps read scheduledTime and srv_MsTimeDelay from Global, not from this
                    // config object.
                    Dictionary<string, object> tmpConfig = new Dictionary<string, object>();

                    tmpConfig.Add("srv_MsTimeDelay", config.srv_MsTimeDelay);
                    tmpConfig.Add("srv_autoSwitch", config.srv_autoSwitch);
                    tmpConfig.Add("scheduledTime", config.scheduledTime);
                    tmpConfig.Add("srv_minutesToNotifyMaintenance", config.srv_minutesToNotifyMaintenance);
                    tmpConfig.Add("ContactPhoneNumber", config.ContactPhoneNumber);

                    Global.getInstance().setTrsfExecConfigUtilities(tmpConfig);


                    // The next tick's delay is read from Global after the setter call. Every error
                    // path below overrides it with defaultTimerDelay.
                    Timer.Interval = Global.getInstance().srv_MsTimeDelay;
                    // A true result runs the whole load-and-pay chain. A false result skips
                    // straight to the OUT log and keeps the interval set above.
                    bool isSrvMaintenance = Global.getInstance().checkSrvMaintenanceAndProcess();

                    if (isSrvMaintenance)
                    {
                        // Every load below is guarded by a null or empty check. A failed check
                        // sets mailMsg to name the missing piece and goes no deeper; the message
                        // is handled once, after the chain.
                        SysConfig sysConfig = Global.getInstance().getSysConfig();

                        if (sysConfig != null && !string.IsNullOrEmpty(sysConfig.mobileNbrsToAlert))
                        {
                            Dictionary<string, object> tmpSys = new Dictionary<string, object>();
                            tmpSys.Add("mobileNbrsToAlert", sysConfig.mobileNbrsToAlert);
                            Global.getInstance().setSysConfigUtilities(tmpSys);

                            SMSConfig sms = Global.getInstance().getSMSConfig();

                            // An SMS config whose SMSSender is empty counts as missing, even if
                            // its other fields are filled.
                            if (sms != null && !string.IsNullOrEmpty(sms.SMSSender))
                            {
                                Dictionary<string, string> tmpSms = new Dictionary<string, string>();

                                tmpSms.Add("SMSSender", sms.SMSSender);
                                tmpSms.Add("SMSSenderID", sms.SMSSenderID);
                                tmpSms.Add("SMSUsername", sms.SMSUsername);
                                tmpSms.Add("SMSPassword", sms.SMSPassword);

                                Global.getInstance().setSMSConfigUtilities(tmpSms);

                                List<SysAccount> accounts = Global.getInstance().getSysAccounts();

                                // An empty account list is treated the same as a null one.
                                if (accounts != null && accounts.Count != 0)
                                {
                                    Dictionary<string, string> tmpSysAcct = new Dictionary<string, string>();
                                    // Find returns null when no account description contains
                                    // "IXRIRIO", so .AccountNo throws; the outer catch then logs it
                                    // and falls back to the default delay.
                                    tmpSysAcct.Add("IXRIRIOAccountNo", accounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).AccountNo);
                                    // The same predicate runs a second time, so both values come
                                    // from the first account whose upper-cased description
                                    // contains the substring.
                                    tmpSysAcct.Add("IXRIRIODescription", accounts.Find(s => s.Description.ToUpper().Contains("IXRIRIO")).Description);

                                    Global.getInstance().setAccounts(tmpSysAcct);

                                    // The flag comes back as a string. Null, empty or the literal
                                    // error value counts as failure. Anything else goes to
                                    // bool.Parse, which accepts only true or false (ignoring case
                                    // and surrounding spaces) and otherwise throws into the catch
                                    // below.
                                    string isProd = Global.getInstance().isServiceOnProduction();
                                    if (!string.IsNullOrEmpty(isProd) && !isProd.Equals("error"))
                                    {

                                        Dictionary<string, object> tmpProd = new Dictionary<string, object>();
                                        tmpProd.Add("isProduction", bool.Parse(isProd));

                                        Global.getInstance().setServiceUtilities(tmpProd);

                                        List<Utility> utils = Global.getInstance().getAppUtilities();

                                        if (utils != null && utils.Count != 0)
                                        {
                                            Dictionary<string, string> tmpUtils = new Dictionary<string, string>();
                                            // Each key is looked up twice: the test value has
                                            // isProduction false and the production value has
                                            // isProduction true, stored under a PRODUCTION_
                                            // prefix. If either row is absent, Find returns null,
                                            // reading utilityValue throws, and the tick ends in
                                            // the catch.
                                            tmpUtils.Add("astroBankApiURI", utils.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction == false).utilityValue);
                                            tmpUtils.Add("PRODUCTION_astroBankApiURI", utils.Find(u => u.utilityKey.Equals("astroBankApiURL") && u.isProduction == true).utilityValue);
                                            tmpUtils.Add("client_id", utils.Find(u => u.utilityKey.Equals("client_id") && u.isProduction == false).utilityValue);
                                            tmpUtils.Add("PRODUCTION_client_id", utils.Find(u => u.utilityKey.Equals("client_id") && u.isProduction == true).utilityValue);
                                            tmpUtils.Add("client_secret", utils.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction == false).utilityValue);
                                            tmpUtils.Add("PRODUCTION_client_secret", utils.Find(u => u.utilityKey.Equals("client_secret") && u.isProduction == true).utilityValue);
                                            tmpUtils.Add("grant_type", utils.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction == false).utilityValue);
                                            tmpUtils.Add("PRODUCTION_grant_type", utils.Find(u => u.utilityKey.Equals("grant_type") && u.isProduction == true).utilityValue);
                                            tmpUtils.Add("scope", utils.Find(u => u.utilityKey.Equals("scope") && u.isProduction == false).utilityValue);
                                            tmpUtils.Add("PRODUCTION_scope", utils.Find(u => u.utilityKey.Equals("scope") && u.isProduction == true).utilityValue);
                                            tmpUtils.Add("username", utils.Find(u => u.utilityKey.Equals("username") && u.isProduction == false).utilityValue);
                                            tmpUtils.Add("PRODUCTION_username", utils.Find(u => u.utilityKey.Equals("username") && u.isProduction == true).utilityValue);
                                            tmpUtils.Add("password", utils.Find(u => u.utilityKey.Equals("password") && u.isProduction == false).utilityValue);
                                            tmpUtils.Add("PRODUCTION_password", utils.Find(u => u.utilityKey.Equals("password") && u.isProduction == true).utilityValue);
                                            tmpUtils.Add("POSTToken", utils.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction == false).utilityValue);
                                            tmpUtils.Add("PRODUCTION_POSTToken", utils.Find(u => u.utilityKey.Equals("POSTToken") && u.isProduction == true).utilityValue);
                                            tmpUtils.Add("POSTInitiatePayment", utils.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction == false).utilityValue);
                                            tmpUtils.Add("PRODUCTION_POSTInitiatePayment", utils.Find(u => u.utilityKey.Equals("POSTInitiatePayment") && u.isProduction == true).utilityValue);
                                            tmpUtils.Add("POSTSubmitPayment", utils.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction == false).utilityValue);
                                            tmpUtils.Add("PRODUCTION_POSTSubmitPayment", utils.Find(u => u.utilityKey.Equals("POSTSubmitPayment") && u.isProduction == true).utilityValue);

                                            Global.getInstance().setUtilities(tmpUtils);

                                            // With isTrace on, logs Global's member variables
                                            // after every setter above has run.
                                            if (Global.getInstance().isTrace)
                                            {
                                                Global.getInstance().Log("PROCESS", "Class member variables", Global.getInstance().getMemberVariables(), DateTime.Now);
                                            }

                                            // get transactions
                                            List<Transaction> list = Global.getInstance().getTransfersHistory();

                                            // A null or empty list is only a warning, not an
                                            // error, so the configured delay set earlier stays in
                                            // effect.
                                            if (list != null && list.Count != 0)
                                            {

                                                // fault and the two mail strings describe only the
                                                // current transfer. trscExec and countInterBank span
                                                // the whole loop and decide the summary after it.
                                                bool fault = false;
                                                string mailBody = "";
                                                string mailBodySuccess = "";
                                                int countInterBank = 0;
                                                // Once any transfer fails or is not marked sent,
                                                // this stays false for the rest of the loop, and no
                                                // summary mail goes out for the run.
                                                bool trscExec = true;

                                                for (int i = 0; i < list.Count; i++)
                                                {

                                                    // A transfer whose upper-cased bank name passes the
                                                    // substring check is paid on any tick. Others are
                                                    // paid only on a business day while the current hour
                                                    // is at most scheduledTime. With scheduledTime "14",
                                                    // a transfer at 14:59 is paid and one at 15:00
                                                    // waits. A non-numeric scheduledTime makes int.Parse
                                                    // throw into the catch.
                                                    if (list[i].BankName.ToUpper().Contains("ASTRO") || (list[i].BankName.ToUpper().Contains("ASTRO") == false && DateTime.Now.Hour <= int.Parse(Global.getInstance().scheduledTime) && Global.getInstance().IsBusinessDay(DateTime.Now)))
                                                    {
                                                        // Success is recognised only by the completion text
                                                        // inside the returned string. Any other reply counts
                                                        // as a failed payment.
                                                        string result = Global.getInstance().initiatePayment(list[i]);
                                                        if (result.Contains("Payment Initiation And Submission Completed"))
                                                        {
                                                            // These are reset here; otherwise the previous
                                                            // transfer's failure would carry over into this
                                                            // one's logging.
                                                            fault = false;
                                                            mailBody = "";
                                                            mailBodySuccess = "";
                                                            // The reply is judged as text: null, empty, false or
                                                            // error, after trimming and lower-casing, all mean
                                                            // the flag was not updated.
                                                            string updateIsSent = Global.getInstance().updateExternalTransferStatus(list[i].TranSimID.ToString());

                                                            // A failed isSent update leaves a paid transfer
                                                            // unmarked, to be picked up again on a later run:
                                                            // it is a fault, notified to the back office.
                                                            if (string.IsNullOrEmpty(updateIsSent) || updateIsSent.Trim().ToLower().Equals("false") || updateIsSent.Trim().ToLower().Equals("error"))
                                                            {
                                                                Global.getInstance().Log("PROCESS", "WARNING", "Failed to update isSent  for transimID : " + list[i].TranSimID + ". Check Why Could not update", DateTime.Now);
                                                                trscExec = false;
                                                                fault = true;
                                                                mailBody = "TransimID  " + list[i].TranSimID + " executed successfully but isSent not updated : mark it sent before the next run pays it again";
                                                            }

                                                            // Written to the log only when no fault was raised,
                                                            // in the else branch below.
                                                            mailBodySuccess += "TransimID  " + list[i].TranSimID + " executed successfully. IsSent : " + updateIsSent;
                                                        }
                                                        else
                                                        {
                                                            // The returned text becomes both the error log entry
                                                            // and the notification body.
                                                            trscExec = false;
                                                            fault = true;
                                                            mailBody = result;
                                                        }

                                                        if (fault)
                                                        {
                                                            Global.getInstance().Log("PROCESS", "ERROR", mailBody, DateTime.Now);
                                                            // Every fault becomes a priority 1 back-office
                                                            // notification. Whether the push succeeds only
                                                            // changes the log wording, and the loop goes on to
                                                            // the next transfer either way.
                                                            ModuleNotification notification = new ModuleNotification();
                                                            notification.subject = " TrsfExec";
                                                            notification.body = mailBody;
                                                            notification.date = DateTime.Now;
                                                            notification.module_name = "Standing Order";
                                                            notification.priority = 1;
                                                            string isNotified = Global.getInstance().pushBOModuleNotification(notification);
                                                            // The push reply is compared as text, and false or
                                                            // error means the notification was not delivered.
                                                            if (isNotified.ToLower().Trim().Equals("false") || isNotified.ToLower().Equals("error"))
                                                            {
                                                                Global.getInstance().Log("PROCESS", "ERROR", "For Loop -NOT NOTIFIED => " + mailBody, DateTime.Now);
                                                            }
                                                            else
                                                                Global.getInstance().Log("PROCESS", "ERROR", "For Loop -NOTIFIED => " + mailBody, DateTime.Now);
                                                        }
                                                        else
                                                        {
                                                            Global.getInstance().Log("PROCESS", "SUCCESS", mailBodySuccess, DateTime.Now);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        isError = false;

                                                        Global.getInstance().Log("PROCESS", "WARNING", "Inter Bank Transfer - Waiting for hour  : " + Global.getInstance().scheduledTime + " and/or weekdays", DateTime.Now);
                                                        // Deferred transfers are counted, not paid. After
                                                        // the loop, this count decides between sending the
                                                        // summary mail and only logging.
                                                        countInterBank++;

                                                    }


                                                }
                                                if (trscExec == true)
                                                {
                                                    // Example: with 5 transfers of which 2 were
                                                    // deferred, 5 > 2, so the mail is sent and notes 2
                                                    // pending. With none deferred, the plain text is
                                                    // sent. If all 5 were deferred, no mail goes out and
                                                    // only a warning is logged.
                                                    if (list.Count > countInterBank)
                                                    {
                                                        // The recipient list is passed as one
                                                        // comma-separated string.
                                                        if (countInterBank == 0)
                                                            Global.getInstance().SendNewMailReport("ops.one@company.example,ops.two@company.example,ops.three@company.example,ops.four@company.example", "Ext Trsf Execution", "External Transfers Executed", "", "");
                                                        else
                                                            Global.getInstance().SendNewMailReport("ops.one@company.example,ops.two@company.example,ops.three@company.example,ops.four@company.example", "Ext Trsf Execution", "External Transfers Executed. " + countInterBank + " interbank transfer(s) pending", "", "");
                                                    }

                                                    else
                                                        Global.getInstance().Log("PROCESS", "WARNING", countInterBank + " interbak transaction(s) pending", DateTime.Now);

                                                }

                                            }
                                            else
                                            {
                                                isError = false;

                                                Global.getInstance().Log("PROCESS", "WARNING", "Transactions list empty or null", DateTime.Now);
                                            }

                                        }

                                        else
                                        {
                                            isError = true;
                                            mailMsg = "Couldn't get utilities from DB";
                                        }

                                    }

                                    else // production flag missing or error
                                    {
                                        isError = true;
                                        mailMsg = "Couldn't check if service is on production from DB";
                                    }

                                }

                                else // sys accounts null
                                {
                                    isError = true;
                                    mailMsg = "Couldn't get sys accounts from DB";
                                }
                            }

                            else // sms null
                            {
                                isError = true;
                                mailMsg = "Couldn't get sms config from DB";
                            }

                        }

                        else // sys config null
                        {
                            isError = true;
                            mailMsg = "Couldn't get sys config from DB";
                        }

                        // Any failure in the chain replaces the configured delay with
                        // defaultTimerDelay for the next tick.
                        if (isError)
                        {
                            Global.getInstance().Log("PROCESS", "ERROR", mailMsg, DateTime.Now);
                            Timer.Interval = Global.getInstance().defaultTimerDelay;
                        }

                        else // no error, set isError to false
                        {
                            isError = false;
                        }
                    }

                    // The OUT line prints the interval now in effect, which shows whether this
                    // tick fell back to the default delay.
                    Global.getInstance().Log("PROCESS", "OUT", "isProcesSON = " + isSrvMaintenance.ToString() + " NEXT TICK = " + (TimerTick + 1) + " IN " + Timer.Interval + " ms", DateTime.Now);
                    // The timer is enabled here and then set again in finally from the stopped
                    // flag, which has the last word.
                    Timer.Enabled = true;
                }
                else
                {
                    // With no usable config there is no configured delay to use, so the default
                    // one is applied.
                    Timer.Interval = Global.getInstance().defaultTimerDelay;
                    Global.getInstance().Log("PROCESS", "ERROR", "Couldnt get SO configuration-Didnt Run The Service" + "  NEXT TICK = " + (TimerTick + 1) + " IN " + Timer.Interval + " ms", DateTime.Now);
                    Timer.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception in the chain lands here, for example from a null Find result or a
                // parse failure. Transfers already handled earlier in the loop are not revisited
                // in this tick; the next one starts after defaultTimerDelay.
                Timer.Interval = Global.getInstance().defaultTimerDelay;
                Global.getInstance().Log("PROCESS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                Timer.Enabled = true;
            }
            finally
            {
                // Guarantees the timer is rearmed even if logging in the catch block throws, unless
                // the service stopped during the run.
                Timer.Enabled = !stopped;
            }
        }


        protected override void OnStart(string[] args)
        {
            Global.getInstance().Log("START", "START", "initialTimerDelay = " + Global.getInstance().defaultTimerDelay, DateTime.Now);
            // stopped is cleared before the timer is enabled, so that ticks after a restart arm
            // the timer again in finally.
            stopped = false;
            Timer.Enabled = true;
        }

        protected override void OnStop()
        {
            // OnStart never resets TimerTick, so this total covers every tick since the service
            // object was built.
            Global.getInstance().Log("STOP", "STOP", "Ticks = " + TimerTick, DateTime.Now);
            // A tick that is already running is not interrupted, and leaves the timer off when it
            // exits.
            stopped = true;
            Timer.Enabled = false;
        }

        
        protected override void Dispose(bool disposing)
        {
            // components is always created by InitializeComponent in the constructor, so the
            // container is disposed together with the base service.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        
        }

        
        /// <summary>
        /// Sets ServiceName to the same name the installer registers for the service.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "torreRio";
        }

        /// <summary>
        /// Holds the container that InitializeComponent creates and Dispose releases.
        /// </summary>
        private IContainer components = null;
    }
}
