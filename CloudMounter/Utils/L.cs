/*
 * Holds localized UI strings, each looked up by key through Localizer. The static fields are
 * filled once, in textual order, when the class is first used, so they keep the text the Localizer
 * returned at that moment and are not refreshed later. Text looks a key up again on every call.
 * The activation wizard, its alerts and the license updater read these fields for titles, messages
 * and button captions.
 */
using System.Globalization;

namespace CloudMounter.Utils
{
    public class L
    {
        public static string IDSA_title_success = Localizer.LocalizeString("msg074");
        public static string IDSA_title_activation = Localizer.LocalizeString("msg069");
        public static string IDSA_title_error = Localizer.LocalizeString("msg070");
        public static string IDSA_title_failed = Localizer.LocalizeString("msg072");

        public static string IDSA_message_success = Localizer.LocalizeString("msg092");
        public static string IDSA_err_badlocaltime = Localizer.LocalizeString("msg091");
        public static string IDSA_msg_nolink = Localizer.LocalizeString("msg073");
        public static string IDSA_msg_maxhids = Localizer.LocalizeString("msg089");
        /// <summary>
        /// A template with a placeholder. Both the wizard and the license updater fill it with
        /// IDSA_btn_upd_info, so the message can name that button.
        /// </summary>
        public static string IDSA_msg_maxhids_update = Localizer.LocalizeString("msg086");
        public static string IDSA_err_banned = Localizer.LocalizeString("msg084");
        public static string IDSA_err_wrong_code = Localizer.LocalizeString("msg080");
        public static string IDSA_err_wrong_version = Localizer.LocalizeString("msg081");
        public static string IDSA_cant_activate_ask_us = Localizer.LocalizeString("msg079");
        public static string IDSA_generic_cant_activate = Localizer.LocalizeString("msg078");
        /// <summary>
        /// Default OkButtonText of every AlertWindow that does not set its own caption.
        /// </summary>
        public static string IDSA_btn_ok = Localizer.LocalizeString("msgOk");
        public static string IDSA_btn_tryagain = Localizer.LocalizeString("msg098");
        public static string IDSA_btn_activate = Localizer.LocalizeString("msg014");
        public static string IDSA_btn_activate_later = Localizer.LocalizeString("msg068");
        public static string IDSA_btn_ordernow = Localizer.LocalizeString("msg063");
        public static string IDSA_btn_upd_info = Localizer.LocalizeString("msg065");
        /// <summary>
        /// This group is read by LicenseUpdater's status alerts rather than by the activation
        /// wizard.
        /// </summary>
        public static string IDSA_time_backward = Localizer.LocalizeString("msg087");
        public static string IDSA_trial_blocked = Localizer.LocalizeString("msg077");
        public static string IDSA_badlocaltime = Localizer.LocalizeString("msg094");
        public static string IDSA_setdatetime = Localizer.LocalizeString("msg097");
        public static string IDSA_max_hids = Localizer.LocalizeString("msg088");
        public static string IDSA_wrong_hid = Localizer.LocalizeString("msg096");
        public static string IDSA_failed_reactivate = Localizer.LocalizeString("msg083");
        public static string IDSA_need_activate = Localizer.LocalizeString("msg076");
        public static string IDSA_error_details = Localizer.LocalizeString("msg071");
        public static string IDSA_error_key_banned = Localizer.LocalizeString("msg085");
        public static string IDSA_support_email = Localizer.LocalizeString("msg095");
        public static string IDSA_title_cant_reactivate_anymore = Localizer.LocalizeString("msg082");
        public static string IDSA_title_reactivation_required = Localizer.LocalizeString("msg090");
        public static string IDSA_title_other_error = Localizer.LocalizeString("msg093");

        /// <summary>
        /// Captions for the manual-activation dialog: its cancel, OK and middle buttons.
        /// </summary>
        public static string IDSA_btn_load_act_file = Localizer.LocalizeString("msg204");
        public static string IDSA_btn_activate_manually = Localizer.LocalizeString("msg205");
        public static string IDSA_btn_save_act_info = Localizer.LocalizeString("msg206");
        /// <summary>
        /// Unlike the overload below, this returns the text without passing it through
        /// string.Format, so any braces in it are left as they are.
        /// </summary>
        public static string Text(string key) => Localizer.LocalizeString(key);

        /// <summary>
        /// The localized text of the key, with the arguments put in its placeholders.
        /// </summary>
        public static string Text(string key, params object[] args) => string.Format(Localizer.LocalizeString(key), args);

        /// <summary>
        /// Fills the first placeholder of the localized template with a fixed address, once, at
        /// type initialization.
        /// </summary>
        public static string IDSA_msg_activate_manually = string.Format(Localizer.LocalizeString("msg207"), "https://activate.example");
    }
}
