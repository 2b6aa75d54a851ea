using System.Windows;
using System.Windows.Controls;
using CloudMounter.Mounter.Crypto;
using CloudMounter.Utils;

namespace CloudMounter.Ui.Crypto
{
    /// <summary>
    /// Asks the password of an encrypted folder, shows its hint, and takes only a password that
    /// the folder's verifier accepts.
    /// </summary>
    public sealed class PasswordDialog : Window
    {
        private readonly PasswordVerifier verifier;
        private readonly PasswordBox password = new PasswordBox { Margin = new Thickness(0, 8, 0, 8) };
        private readonly TextBlock error = new TextBlock { Text = "Wrong password", Visibility = Visibility.Collapsed };
        private readonly CheckBox save = new CheckBox { Content = "Save password", Margin = new Thickness(0, 0, 0, 8) };

        private PasswordDialog(PasswordVerifier verifier, string path, bool offerSave)
        {
            this.verifier = verifier;
            Title = path;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var ok = new Button { Content = L.IDSA_btn_ok, IsDefault = true, Margin = new Thickness(4) };
            ok.Click += (sender, e) =>
            {
                if (verifier.Key(password.Password) != null)
                    DialogResult = true;
                else
                    error.Visibility = Visibility.Visible;
            };
            var cancel = new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(4) };
            save.Visibility = offerSave ? Visibility.Visible : Visibility.Collapsed;
            Content = new StackPanel
            {
                Margin = new Thickness(12),
                MinWidth = 300,
                Children =
                {
                    new TextBlock { Text = verifier.Hint },
                    password, error, save,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } }
                }
            };
        }

        public static PasswordDialog AskPasswordToUnlock(PasswordVerifier verifier, string path)
            => new PasswordDialog(verifier, path, true);

        /// <summary>
        /// The password, or null when the dialog is cancelled.
        /// </summary>
        public static string AskPasswordToDecrypt(PasswordVerifier verifier, string path)
            => new PasswordDialog(verifier, path, false).AskPassword(out _);

        /// <summary>
        /// The password, or null when the dialog is cancelled; save tells whether it is to be kept.
        /// </summary>
        public string AskPassword(out bool save)
        {
            var ok = ShowDialog() == true;
            save = ok && this.save.IsChecked == true;
            return ok ? password.Password : null;
        }
    }
}
