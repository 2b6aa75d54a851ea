/*
 * Checks the license state and shows the reminder, wizard or alert that matches it. The
 * constructor asks the activator for an asynchronous status refresh with UpdateLicense as the
 * callback, and the timer's Elapsed handler also calls UpdateLicense. Both paths move
 * UpdateLicenseImpl onto the main thread through RunInMainThread. UpdateLicenseImpl loops on the
 * activator's status: the retry branches reactivate online and go round again to re-read the
 * status, and every other branch ends after showing a wizard, opening a page or doing nothing.
 * Subclasses supply the activator, the thread marshalling, wizard creation and the URL opening.
 */
using log4net;
using System;

namespace CloudMounter.Utils
{
    public abstract class LicenseUpdater : IUrlOpener
    {
        readonly ILog logger;
        readonly object parentWindow;
        /// <summary>
        /// Kept in a field so that the delegate handed to native code stays referenced until the
        /// callback arrives.
        /// </summary>
        readonly Action updateLicenseStatusCallback;
        readonly System.Timers.Timer timer;

        protected abstract Activator Activator { get; }

        public LicenseUpdater(object parentWindow)
        {
            this.parentWindow = parentWindow;
            // The interval is six hours, expressed in milliseconds: 21,600,000.
            this.timer = new System.Timers.Timer(TimeSpan.FromHours(6).TotalMilliseconds);
            timer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Elapsed);
            this.logger = log4net.LogManager.GetLogger("Activator");
            this.updateLicenseStatusCallback = new Action(UpdateLicense);
            Activator.UpdateStatusAsync(updateLicenseStatusCallback);
        }

        /// <summary>
        /// Read only in the demo-over branch. When true, it suppresses the expired wizard there.
        /// </summary>
        public bool MainWindowHiddenOnStart { get; set; }

        void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            UpdateLicense();
        }

        /// <summary>
        /// The native callback and the timer's Elapsed event do not run on the main thread. The
        /// actual work, which shows dialogs, is passed to RunInMainThread.
        /// </summary>
        void UpdateLicense() => RunInMainThread(UpdateLicenseImpl);
        void UpdateLicenseImpl()
        {
            // Only the retry branches use continue. For example, with a time-backward status,
            // accepting the alert calls ActivateOnline("demo") and the loop re-reads the status.
            // If the status stays bad, accepting again starts another round.
            while (true)
            {
                // The status is read once per round and drives all branches. The logging below
                // reads LicenseStatus again.
                var status = Activator.LicenseStatus;
                logger.Info("*********UpdateLicense*********");
                logger.Info($"Is demo key: {Activator.IsDemoKey}");
                logger.Info($"Is expired: {Activator.IsExpired}");
                logger.Info($"License type: {Activator.LicenseType}");
                logger.Info("License status: " + Activator.LicenseStatus);
                logger.Info("License description: " + Activator.LicenseDescription);
                logger.Info($"Is good to work: {Activator.IsGoodToWork}");
                logger.Info($"Is pro: {Activator.IsPro}");
                logger.Info($"Number limit: {Activator.NumberLimit}");
                logger.Info($"Days limit: {Activator.DaysLimit}");
                logger.Info($"Is bad local time: {Activator.IsBadLocaltime}");
                logger.Info($"Is time backward: {Activator.IsTimeBackward}");
                logger.Info("Next reactivation date: " + Activator.NextReactivation);
                logger.Info("First activation date: " + Activator.FirstActivation);
                logger.Info("Activation date: " + Activator.ActivationDate);
                logger.Info("HID: " + Activator.HID);
                logger.Info("******************");

                // A paid key with a good status shows nothing. A demo key shows the expired wizard
                // if it has expired and the message wizard otherwise, unless the user has opted
                // out of reminders.
                if (status == Activator.APE_OK || status == Activator.APE_ALREADY)
                {
                    if (Activator.IsDemoKey && !Activator.DontShowAgainReminder)
                    {
                        ShowWizardWindow(Activator.IsExpired ? (WizardModel)new WizardModel.Expired() : new WizardModel.Message());
                    }
                    break;
                }

                // An expired demo key with status "0" or ALREADY is handled above. The IsDemoKey
                // and IsExpired test therefore matters only when the status is some other code.
                if (status == Activator.APE_DEMO_IS_OVER || (Activator.IsDemoKey && Activator.IsExpired))
                {
                    if (!Activator.DontShowAgainReminder && !MainWindowHiddenOnStart)
                    {
                        ShowWizardWindow(new WizardModel.Expired());
                    }
                    break;
                }

                // A true return activates the demo key online and loops. A false return opens the
                // purchase page and stops.
                if (status == Activator.APE_TIME_BACKWARD)
                {
                    AlertWindow alert = new AlertWindow
                    {
                        FirstLine = L.IDSA_time_backward,
                        SecondLine = L.IDSA_trial_blocked,
                        OkButtonText = L.IDSA_btn_activate,
                        CancelButtonText = L.IDSA_btn_ordernow
                    };
                    if (alert.Run(parentWindow))
                    {
                        string demoKeyActResult = Activator.ActivateOnline(Activator.AKEY_demo) ?? "null";
                        logger.Info("Demo activation result: " + demoKeyActResult);
                        continue;
                    }

                    OpenPurchaseUrl();
                    break;
                }

                // A true return reactivates online and loops. A false return stops without any
                // other action.
                if (status == Activator.APE_BAD_LOCALTIME)
                {
                    AlertWindow alert = new AlertWindow
                    {
                        FirstLine = L.IDSA_badlocaltime,
                        SecondLine = L.IDSA_setdatetime,
                        OkButtonText = L.IDSA_btn_tryagain,
                    };
                    if (alert.Run(parentWindow))
                    {
                        string reactKeyActResult = Activator.ActivateOnline(Activator.AKEY_reactivate) ?? "null";
                        logger.Info("Reactivation result: " + reactKeyActResult);
                        continue;
                    }

                    break;
                }

                // Returns from the alert: true opens the expired wizard, false opens the purchase
                // page.
                if (status == Activator.APE_KEY_BANNED)
                {
                    AlertWindow alert = new AlertWindow
                    {
                        FirstLine = L.IDSA_error_key_banned,
                        SecondLine = L.IDSA_support_email,
                        OkButtonText = L.IDSA_btn_activate,
                        CancelButtonText = L.IDSA_btn_ordernow
                    };
                    if (alert.Run(parentWindow))
                    {
                        ShowWizardWindow(new WizardModel.Expired());
                        return;
                    }

                    OpenPurchaseUrl();
                    break;
                }

                // A true return opens the expired wizard. A false return opens the change-HID
                // page.
                if (status == Activator.APE_MAX_HIDS)
                {
                    AlertWindow alert = new AlertWindow
                    {
                        Title = L.IDSA_title_cant_reactivate_anymore,
                        FirstLine = L.IDSA_max_hids,
                        SecondLine = string.Format(L.IDSA_msg_maxhids_update, L.IDSA_btn_upd_info),
                        OkButtonText = L.IDSA_btn_activate,
                        CancelButtonText = L.IDSA_btn_upd_info
                    };
                    if (alert.Run(parentWindow))
                    {
                        ShowWizardWindow(new WizardModel.Expired());
                        return;
                    }

                    OpenChangeHidUrl();
                    break;
                }

                // A true return reactivates online and loops. A false return opens the change-HID
                // page.
                if (status == Activator.APE_WRONG_HID)
                {
                    AlertWindow alert = new AlertWindow
                    {
                        Title = L.IDSA_title_reactivation_required,
                        FirstLine = L.IDSA_wrong_hid,
                        SecondLine = L.IDSA_failed_reactivate,
                        OkButtonText = L.IDSA_btn_tryagain,
                        CancelButtonText = L.IDSA_btn_upd_info
                    };
                    if (alert.Run(parentWindow))
                    {
                        string reactKeyActResult = Activator.ActivateOnline(Activator.AKEY_reactivate) ?? "null";
                        logger.Info("Reactivation result: " + reactKeyActResult);
                        continue;
                    }

                    OpenChangeHidUrl();
                    break;
                }

                {
                    // Any status not matched above, including one the library reports
                    // unexpectedly, is shown verbatim in the details line. A true return opens the
                    // expired wizard, and a false return opens the purchase page.
                    AlertWindow alert = new AlertWindow
                    {
                        Title = L.IDSA_title_other_error,
                        FirstLine = L.IDSA_need_activate,
                        SecondLine = string.Format(L.IDSA_error_details, status),
                        OkButtonText = L.IDSA_btn_tryagain,
                        CancelButtonText = L.IDSA_btn_ordernow
                    };
                    if (alert.Run(parentWindow))
                    {
                        ShowWizardWindow(new WizardModel.Expired());
                        return;
                    }

                    OpenPurchaseUrl();
                    break;
                }
            }
        }

        protected abstract void RunInMainThread(Action action);
        protected abstract IWizardWindow CreateWizardWindow(WizardModel model);
        /// <summary>
        /// A new wizard window is built for each call and shown over the same parent window that
        /// the alerts use.
        /// </summary>
        void ShowWizardWindow(WizardModel model) => CreateWizardWindow(model).ShowWizard(parentWindow);
        public abstract void OpenPurchaseUrl();
        public abstract void OpenChangeHidUrl();
    }
}
