using System.Globalization;

namespace CloudMounter.Utils
{
    /// <summary>
    /// Gives the text of a message key, such as "msg203", in the user's language.
    /// </summary>
    public delegate string LocalizeStringDelegate(string key);

    public class Localizer
    {
        /// <summary>
        /// Must be set before L is first used, because L's static fields call it when the class is
        /// initialized.
        /// </summary>
        public static LocalizeStringDelegate LocalizeString;

        public static CultureInfo currentCultureInfo;
    }
}
