/*
 * Supplies the content and button actions of a licensing wizard, along with the data for the
 * dialogs it shows. Each WizardModel subclass gives a title and three button captions with their
 * handlers. The shared helpers open the purchase page, hide the window or swap in a fresh Register
 * model. AlertWindow only carries text, captions and callbacks, and its Run hands it to the static
 * Runner for display. In Register, Activate stores the window and sends the trimmed code to the
 * online activation call. ProcessActivationResult then logs the license state and turns the result
 * code into alerts, a model change or hiding the wizard.
 */
using System;

namespace CloudMounter.Utils
{
    /// <summary>
    /// Display is done entirely by the static Runner, which must be assigned before any Run call.
    /// Invoking a null delegate throws NullReferenceException.
    /// </summary>
    public class AlertWindow
    {
        public static Func<AlertWindow, object, bool> Runner;

        public string Title { get; set; }
        public string FirstLine { get; set; }
        public string SecondLine { get; set; }
        /// <summary>
        /// The OK caption defaults to the localized OK text, so a dialog built with only its two
        /// lines still has a labelled button.
        /// </summary>
        public string OkButtonText { get; set; } = L.IDSA_btn_ok;
        public string CancelButtonText { get; set; }
        public string MiddleButtonText { get; set; }
        public EventHandler OnMiddleButtonHandler;
        public EventHandler OnCancelButtonHandler;
        /// <summary>
        /// Starts as false, and the Runner may change it. In the offline-failure branch of
        /// ProcessActivationResult, a false Run with a null Result opens the manual-activation
        /// dialog. Any other Result stops and hides the wizard.
        /// </summary>
        public bool? Result { get; set; } = false;
        /// <summary>
        /// LoadActivationInfo invokes this to close the manual-activation dialog once offline
        /// activation reports success.
        /// </summary>
        public EventHandler CloseWindowHandler;
        public bool Run(object parent)
        {
            return Runner(this, parent);
        }

        /// <summary>
        /// Set on the manual-activation dialog, whose load handler closes it itself through
        /// CloseWindowHandler after success.
        /// </summary>
        public bool DontCloseWindow { get; set; }
    }

    /// <summary>
    /// The wizard window reads GetTitle and the three caption properties, and calls the matching
    /// On...Click handler. Subclasses differ only in which text goes with which shared action.
    /// </summary>
    public abstract class WizardModel
    {
        public sealed class Expired : WizardModel
        {
            public override string GetTitle(IWizardWindow window)
            {
                return Localizer.LocalizeString("msg066");
            }

            public override string ThirdButton => Localizer.LocalizeString("msg061");
            public override void OnThirdButtonClick(IWizardWindow window) => ContinueDemo(window);

            public override string DefaultButton => Localizer.LocalizeString(PURCHASE);
            public override void OnDefaultButtonClick(IWizardWindow window) => Purchase(window);

            public override string SecondButton => Localizer.LocalizeString(ENTER_CODE);
            public override void OnSecondButtonClick(IWizardWindow window) => EnterCode(window);
        }

        public sealed class Message : WizardModel
        {
            public override string GetTitle(IWizardWindow window)
            {
                // The activator's DaysLimit fills the {0} placeholder of the localized title
                // template.
                return string.Format(Localizer.LocalizeString("msg044"), window.Activator.DaysLimit);
            }

            public override string ThirdButton => Localizer.LocalizeString("msg062");
            public override void OnThirdButtonClick(IWizardWindow window) => ContinueDemo(window);


            public override string DefaultButton => Localizer.LocalizeString(PURCHASE);
            public override void OnDefaultButtonClick(IWizardWindow window) => Purchase(window);

            public override string SecondButton => Localizer.LocalizeString(ENTER_CODE);

            public override void OnSecondButtonClick(IWizardWindow window) => EnterCode(window);
        }

        /// <summary>
        /// Activate is the entry point. Every other member of Register reads ActivationWindow,
        /// which only Activate assigns.
        /// </summary>
        public sealed class Register : WizardModel
        {
            public override string GetTitle(IWizardWindow wizard) => Localizer.LocalizeString("msg067");

            public override string ThirdButton => Localizer.LocalizeString(PURCHASE);
            public override void OnThirdButtonClick(IWizardWindow window) => Purchase(window);

            public override string DefaultButton => L.IDSA_btn_activate;
            public override void OnDefaultButtonClick(IWizardWindow window) => Activate(window);

            public override string SecondButton => L.IDSA_btn_activate_later;
            public override void OnSecondButtonClick(IWizardWindow window) => ActivateLater(window);
            /// <summary>
            /// "Activate later" is the same action as continuing the demo: the wizard is hidden.
            /// </summary>
            private void ActivateLater(IWizardWindow window) => ContinueDemo(window);

            /// <summary>
            /// Stays null until Activate runs on this instance. The dialog callbacks below depend
            /// on it, since they run after Activate has set it.
            /// </summary>
            private IWizardWindow ActivationWindow { get; set; }

            private void SaveActivationInfo(object sender, EventArgs e)
            {
                // Passes the trimmed registration code to the activator's offline request. The
                // returned string is not used.
                ActivationWindow.Activator.OfflineRequest(ActivationWindow.RegCode.Trim());
            }

            private void LoadActivationInfo(object sender, EventArgs e)
            {
                // The dialog is closed only for APE_OK or APE_ALREADY; after any other result it
                // stays open. The cast expects the sender to be the AlertWindow that raised the
                // event. Every result, including success, is then reported through
                // ProcessActivationResult.
                string result = ActivationWindow.Activator.ActivateOffline();
                if (result == Activator.APE_OK || result == Activator.APE_ALREADY)
                { (sender as AlertWindow).CloseWindowHandler?.Invoke(null, null); }
                ProcessActivationResult(ActivationWindow.RegCode.Trim(), result);
            }

            /// <summary>
            /// Always returns null. ProcessActivationResult(key, null) therefore ends at once, and
            /// the outcome of manual activation is reported only by the dialog's own button
            /// handlers.
            /// </summary>
            private string ShowManualActivationMessage()
            {
                var activationResultAlert = new AlertWindow
                {
                    FirstLine = L.IDSA_btn_activate_manually,
                    SecondLine = L.IDSA_msg_activate_manually,
                    OkButtonText = L.IDSA_btn_activate_later,
                    MiddleButtonText = L.IDSA_btn_save_act_info,
                    CancelButtonText = L.IDSA_btn_load_act_file,
                    DontCloseWindow = true
                };
                activationResultAlert.OnMiddleButtonHandler += SaveActivationInfo;
                activationResultAlert.OnCancelButtonHandler += LoadActivationInfo;
                activationResultAlert.Run(ActivationWindow);
                return null;
            }

            /// <summary>
            /// Keeps the first four characters and hides the rest. For example, "ABCD-1234" becomes
            /// "ABCD****", while null, empty or keys of four characters or fewer become "****", so
            /// no short key is logged whole.
            /// </summary>
            private static string MaskKey(string key)
            {
                if (string.IsNullOrEmpty(key) || key.Length <= 4)
                {
                    return "****";
                }

                return key.Substring(0, 4) + "****";
            }

            /// <summary>
            /// Logs the license state, then maps the result code to an alert. Null means there is
            /// nothing to report: it comes only from the manual-activation path, because Activate
            /// turns a null online result into the text "null".
            /// </summary>
            private void ProcessActivationResult(string key, string result)
            {
                void ShowOkAlert(string firstLine, string secondLine)
                {
                    new AlertWindow { FirstLine = firstLine, SecondLine = secondLine }.Run(ActivationWindow);
                }

                if (result == null)
                {
                    return;
                }

                var logger = log4net.LogManager.GetLogger("Activator");
                // Any exception from reading the native properties is logged and swallowed.
                // Logging therefore never stops the alert handling below.
                try
                {
                    logger.Info("*********ProcessActivationResult*********");
                    logger.Info("activation result: " + result);
                    logger.Info($"Is demo key: {ActivationWindow.Activator.IsDemoKey}");
                    logger.Info($"Is expired: {ActivationWindow.Activator.IsExpired}");
                    logger.Info($"License type: {ActivationWindow.Activator.LicenseType}");
                    logger.Info("License status: " + ActivationWindow.Activator.LicenseStatus);
                    logger.Info("License description: " + ActivationWindow.Activator.LicenseDescription);
                    logger.Info($"Is good to work: {ActivationWindow.Activator.IsGoodToWork}");
                    logger.Info($"Is pro: {ActivationWindow.Activator.IsPro}");
                    logger.Info($"Number limit: {ActivationWindow.Activator.NumberLimit}");
                    logger.Info($"Days limit: {ActivationWindow.Activator.DaysLimit}");
                    logger.Info($"Is bad local time: {ActivationWindow.Activator.IsBadLocaltime}");
                    logger.Info($"Is time backward: {ActivationWindow.Activator.IsTimeBackward}");
                    logger.Info("Next reactivation date: " + ActivationWindow.Activator.NextReactivation);
                    logger.Info("First activation date: " + ActivationWindow.Activator.FirstActivation);
                    logger.Info("Activation date: " + ActivationWindow.Activator.ActivationDate);
                    logger.Info("HID: " + ActivationWindow.Activator.HID);
                }
                catch (Exception ex)
                {
                    logger.Info("exception: " + ex.Message);
                }
                finally
                {
                    logger.Info("******************");
                }

                // Cases ending in break reach the Hide call at the end and close the wizard. These
                // are: success, the offline case when Run returns false with a non-null Result,
                // the HID-limit case and unrecognised codes. Cases ending in return leave the
                // wizard on screen.
                AlertWindow alert;
                // Please DO NOT localize string constants that are compared below
                switch (result)
                {
                case Activator.APE_OK:
                case Activator.APE_ALREADY:
                    logger.Info("Activation: " + result);
                    ShowOkAlert(L.IDSA_title_success, L.IDSA_message_success);
                    break;
                case Activator.APE_BAD_LOCALTIME:
                    logger.Error("Bad local time");
                    ShowOkAlert(L.IDSA_title_activation, L.IDSA_err_badlocaltime);
                    return;
                case Activator.APE_DEMO_IS_OVER:
                    logger.Info("Demo is over");
                    // The window stays open but switches to the expired-demo content.
                    ActivationWindow.SetModel(new Expired());
                    return;
                case Activator.APE_OFFLINE:
                    logger.Error($"Key '{MaskKey(key)}' activation failed due to a server connection problem");
                    alert = new AlertWindow
                    {
                        FirstLine = L.IDSA_title_failed,
                        SecondLine = L.IDSA_msg_nolink,
                        OkButtonText = L.IDSA_btn_tryagain,
                        MiddleButtonText = L.IDSA_btn_activate_manually,
                        CancelButtonText = L.IDSA_btn_activate_later
                    };
                    // A true return leaves the wizard open without repeating the activation.
                    if (alert.Run(ActivationWindow)) { return; }
                    // A null Result opens the manual-activation dialog. The recursive call then
                    // receives null and returns at once.
                    if (alert.Result != null) { break; }
                    else { ProcessActivationResult(key, ShowManualActivationMessage()); return; }
                case Activator.APE_MAX_HIDS:
                    logger.Error($"Key '{MaskKey(key)}' activation failed due to maximum activations reached (HID)");
                    alert = new AlertWindow
                    {
                        Title = L.IDSA_title_failed,
                        FirstLine = L.IDSA_msg_maxhids,
                        SecondLine = string.Format(L.IDSA_msg_maxhids_update, L.IDSA_btn_upd_info),
                        CancelButtonText = L.IDSA_btn_activate_later,
                        OkButtonText = L.IDSA_btn_upd_info
                    };
                    // When the alert returns true, the change-HID page is opened. The wizard is
                    // hidden either way.
                    if (alert.Run(ActivationWindow)) { ActivationWindow.OpenChangeHidUrl(); }
                    break;
                case Activator.APE_KEY_BANNED:
                    logger.Error($"Activation failed: key '{MaskKey(key)}' banned");
                    ShowOkAlert(L.IDSA_title_error, L.IDSA_err_banned);
                    return;
                case Activator.APE_BAD_KEY:
                    logger.Error($"Bad key: '{MaskKey(key)}'");
                    ShowOkAlert(L.IDSA_title_error, L.IDSA_err_wrong_code);
                    return;
                case Activator.APE_UNK_VERSION:
                case Activator.APE_UNK_PRODUCT:
                    logger.Error($"'{MaskKey(key)}' => {result}");
                    ShowOkAlert(L.IDSA_title_error, L.IDSA_err_wrong_version);
                    return;
                case Activator.APE_UNK_LICENSE:
                case Activator.APE_BAD_REQ_NOHID:
                case Activator.APE_BAD_REQ_NOKEY:
                case Activator.APE_BAD_REQ_NOPID:
                case Activator.APE_BAD_REQ_NOVER:
                case Activator.APE_SRV_ERR_SAVE:
                case Activator.APE_SRV_ERR_UPD:
                    logger.Error($"'{MaskKey(key)}' => {result}");
                    ShowOkAlert(L.IDSA_title_error, L.IDSA_cant_activate_ask_us);
                    return;
                // This case includes the text "null" produced in Activate when the online call
                // returns null.
                default:
                    logger.Error($"'{MaskKey(key)}' => {result}");
                    ShowOkAlert(L.IDSA_title_error, L.IDSA_generic_cant_activate);
                    break;
                }

                ActivationWindow.Hide();
            }

            /// <summary>
            /// The window must be stored first, because ProcessActivationResult and the
            /// manual-activation callbacks all read ActivationWindow.
            /// </summary>
            private void Activate(IWizardWindow window)
            {
                ActivationWindow = window;

                string key = window.RegCode.Trim();
                // A null from the online call becomes "null". That matches no case, so it is
                // reported by the default branch.
                string result = window.Activator.ActivateOnline(key) ?? "null";

                ProcessActivationResult(key, result);
            }
        }

        protected const string ENTER_CODE = "msg064";
        protected string PURCHASE = L.IDSA_btn_ordernow;

        public abstract string DefaultButton { get; }
        public abstract string SecondButton { get; }
        public abstract string ThirdButton { get; }

        /// <summary>
        /// The three shared actions are used by all subclasses.
        /// </summary>
        protected void Purchase(IWizardWindow window) => window.OpenPurchaseUrl();
        protected void ContinueDemo(IWizardWindow window) => window.Hide();
        /// <summary>
        /// Each press creates a new Register instance, whose ActivationWindow is unset until its
        /// own Activate runs.
        /// </summary>
        protected void EnterCode(IWizardWindow window) => window.SetModel(new Register());

        public abstract string GetTitle(IWizardWindow window);

        public abstract void OnDefaultButtonClick(IWizardWindow window);
        public abstract void OnSecondButtonClick(IWizardWindow window);
        public abstract void OnThirdButtonClick(IWizardWindow window);
    }
}
