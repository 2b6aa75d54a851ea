/*
 * Shows a status line and a progress bar for a long task and lends the task a cancellation token.
 * The task's owner passes CancellationToken to the work and calls ReportProgress with each
 * Progress it gets. The Cancel button and any closing of the window both cancel the one token
 * source.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using CloudMounter.Mounter.Crypto;

namespace CloudMounter.Ui.Crypto
{
    /// <summary>
    /// Shows how far a folder's encryption or decryption has gone; Cancel or closing the window
    /// cancels it.
    /// </summary>
    public sealed class ProgressDialog : Window
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly TextBlock firstLine = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 400 };
        private readonly ProgressBar bar = new ProgressBar { Height = 16, Margin = new Thickness(0, 8, 0, 8) };

        public ProgressDialog(string status)
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var cancel = new Button { Content = "Cancel", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
            cancel.Click += (sender, e) => cancellation.Cancel();
            // Closing also fires when code closes the window, so the token is cancelled then as
            // well, not only when the user closes it.
            Closing += (sender, e) => cancellation.Cancel();
            Content = new StackPanel { Margin = new Thickness(12), MinWidth = 300, Children = { firstLine, new TextBlock { Text = status }, bar, cancel } };
        }

        public string FirstLine { get => firstLine.Text; set => firstLine.Text = value; }

        public CancellationToken CancellationToken => cancellation.Token;

        public void ReportProgress(Progress progress)
        {
            // Maximum is set before Value so that Value is checked against the new range; for
            // example, Total 200 and Done 50 fill a quarter of the bar.
            bar.Maximum = progress.Total;
            bar.Value = progress.Done;
        }
    }
}
