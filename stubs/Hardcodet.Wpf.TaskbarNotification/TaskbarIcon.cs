// Stand-in for the Hardcodet.Wpf.TaskbarNotification package, which no registry here serves: the
// tray icon of the desktop program, with only what it calls, handed on to the Windows Forms
// NotifyIcon. The icon shows IconSource, a right click opens the WPF ContextMenu, and balloons
// are the NotifyIcon's.
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon { None, Info, Warning, Error }

    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        private readonly Forms.NotifyIcon notifyIcon = new Forms.NotifyIcon();

        public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(
            nameof(IconSource), typeof(ImageSource), typeof(TaskbarIcon),
            new PropertyMetadata(null, (d, e) => ((TaskbarIcon)d).SetIcon((ImageSource)e.NewValue)));

        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(
            nameof(ToolTipText), typeof(string), typeof(TaskbarIcon),
            new PropertyMetadata(null, (d, e) => ((TaskbarIcon)d).notifyIcon.Text = (string)e.NewValue));

        public TaskbarIcon()
        {
            notifyIcon.MouseUp += (sender, e) =>
            {
                if (e.Button == Forms.MouseButtons.Right && ContextMenu != null)
                    ContextMenu.IsOpen = true;
            };
            // In this stub the tray icon shows from construction until Dispose and ignores the
            // element's Visibility, which in the real control shows or hides the icon.
            notifyIcon.Visible = true;
        }

        public ImageSource IconSource
        {
            get => (ImageSource)GetValue(IconSourceProperty);
            set => SetValue(IconSourceProperty, value);
        }

        public string ToolTipText
        {
            get => (string)GetValue(ToolTipTextProperty);
            set => SetValue(ToolTipTextProperty, value);
        }

        private void SetIcon(ImageSource source)
        {
            if (source is not BitmapSource bitmap)
            {
                notifyIcon.Icon = null;
                return;
            }
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            using var image = new System.Drawing.Bitmap(stream);
            notifyIcon.Icon = System.Drawing.Icon.FromHandle(image.GetHicon());
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
            => notifyIcon.ShowBalloonTip(10000, title, message, (Forms.ToolTipIcon)symbol);

        public void Dispose() => notifyIcon.Dispose();
    }
}
