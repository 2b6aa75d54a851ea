/*
 * Builds a dialog in code that gathers a folder-encryption request: a password, a hint and three
 * choices. The caller sets FirstLine before showing the dialog with ShowDialog and reads the
 * answers from the properties after it closes. The OK button closes with a true result only when a
 * password was typed.
 */
using System.Windows;
using System.Windows.Controls;
using CloudMounter.Utils;

namespace CloudMounter.Ui.Crypto
{
    /// <summary>
    /// Asks how to encrypt a folder: its password and hint, whether names and the files already in
    /// it are encrypted, and whether the password is saved.
    /// </summary>
    public sealed class EncryptDialog : Window
    {
        private readonly TextBlock firstLine = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 400 };
        private readonly PasswordBox password = new PasswordBox { Margin = new Thickness(0, 8, 0, 4) };
        private readonly TextBox hint = new TextBox { Margin = new Thickness(0, 4, 0, 8) };
        /// <summary>
        /// Names and existing files start checked; saving the password starts unchecked.
        /// </summary>
        private readonly CheckBox names = new CheckBox { Content = "Encrypt names", IsChecked = true };
        private readonly CheckBox files = new CheckBox { Content = "Encrypt existing files", IsChecked = true };
        private readonly CheckBox save = new CheckBox { Content = "Save password", Margin = new Thickness(0, 0, 0, 8) };

        public EncryptDialog()
        {
            Title = "CloudMounter";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var ok = new Button { Content = L.IDSA_btn_ok, IsDefault = true, Margin = new Thickness(4) };
            // Setting DialogResult closes a dialog shown with ShowDialog, so OK with an empty
            // password closes it with false, the same result as Cancel, instead of keeping it
            // open.
            ok.Click += (sender, e) => DialogResult = password.Password.Length > 0;
            // IsCancel makes Escape and this button close the dialog with a false result without a
            // handler of its own.
            var cancel = new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(4) };
            Content = new StackPanel
            {
                Margin = new Thickness(12),
                MinWidth = 300,
                Children =
                {
                    firstLine, password, new TextBlock { Text = "Hint" }, hint, names, files, save,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } }
                }
            };
        }

        public string FirstLine { get => firstLine.Text; set => firstLine.Text = value; }
        public string Password => password.Password;
        public string Hint => hint.Text;
        /// <summary>
        /// IsChecked is a nullable bool; comparing it with true turns an unset (null) state into
        /// false, as unchecked.
        /// </summary>
        public bool ShouldEncryptNames => names.IsChecked == true;
        public bool ShouldEncryptFiles => files.IsChecked == true;
        public bool SavePassword => save.IsChecked == true;
    }
}
