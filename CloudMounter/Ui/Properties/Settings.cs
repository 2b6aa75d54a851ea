using System.Configuration;

namespace CloudMounter.Ui.Properties
{
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Drives that were mounted when the program ended are mounted again when it starts.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool AutoMount
        {
            get => (bool)this[nameof(AutoMount)];
            set => this[nameof(AutoMount)] = value;
        }
    }
}
