/*
 * Code-behind of the main window, which stays empty until Show(model) hands it the loaded model.
 * The window and the tray icon then bind to that model, the model's buttons are added, and the
 * tray menu is built from the model's menu items followed by Open and Quit. The click handlers
 * find the Drive from the clicked element's DataContext and pass it to the model, and an edit in
 * the settings grid saves the whole model. Closing only hides the window unless Quit has set
 * quitting.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CloudMounter.Ui.Core.ViewModels;
using Hardcodet.Wpf.TaskbarNotification;

namespace CloudMounter.Ui
{
    /// <summary>
    /// The list of drives with the selected one's settings, the buttons that add a drive, and the
    /// tray icon whose menu holds the drives.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static readonly ImageSource Icon_Rest = Blank();
        public static readonly ImageSource Icon_Sync = Blank();

        private readonly TaskbarIcon trayIcon = new TaskbarIcon { ToolTipText = "CloudMounter" };
        private Model.Model model;
        private bool quitting;

        /// <summary>
        /// The tray icons are blank placeholders.
        /// </summary>
        private static ImageSource Blank()
        {
            // Each of the 16 by 16 pixels takes 4 bytes in Bgra32, so each row spans 64 bytes;
            // Freeze makes the shared static image usable from any thread.
            var image = BitmapSource.Create(16, 16, 96, 96, PixelFormats.Bgra32, null, new byte[16 * 16 * 4], 16 * 4);
            image.Freeze();
            return image;
        }

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the loaded model: its drives, its buttons, and its tray icon and menu.
        /// </summary>
        public void Show(Model.Model model)
        {
            this.model = model;
            DataContext = model;
            foreach (var button in model.GetButtons())
                cloudButtons.Children.Add(button);
            trayIcon.DataContext = model;
            // The binding path is resolved against the tray icon's DataContext set just above, so
            // the icon follows the model's TrayIcon whenever the model raises PropertyChanged for
            // it.
            trayIcon.SetBinding(TaskbarIcon.IconSourceProperty, new Binding(nameof(Model.Model.TrayIcon)));
            var open = new MenuItem { Header = "Open" };
            // This calls Window.Show with no argument, which brings the hidden window back.
            open.Click += (sender, e) => Show();
            var quit = new MenuItem { Header = "Quit" };
            quit.Click += (sender, e) =>
            {
                quitting = true;
                Application.Current.Shutdown();
            };
            // The CollectionContainer keeps the drive items live, so changes that MenuItems
            // reports appear in the menu above the separator, Open and Quit.
            trayIcon.ContextMenu = new ContextMenu
            {
                ItemsSource = new CompositeCollection { new CollectionContainer { Collection = model.MenuItems }, new Separator(), open, quit }
            };
        }

        public void ShowBalloon(string title, string message, BalloonIcon icon) => trayIcon.ShowBalloonTip(title, message, icon);

        /// <summary>
        /// Each button in a drive row inherits that row's Drive as its DataContext; a sender of
        /// another kind throws an invalid cast.
        /// </summary>
        private static Drive DriveOf(object sender) => (Drive)((FrameworkElement)sender).DataContext;

        private void ToggleMount_Click(object sender, RoutedEventArgs e) => model.ToggleMountState(DriveOf(sender));

        private void Remove_Click(object sender, RoutedEventArgs e) => model.RemoveDrive(DriveOf(sender));

        private void ToggleSelected_Click(object sender, RoutedEventArgs e) => model.ToggleSelectedDriveMountState();

        private void RemoveSelected_Click(object sender, RoutedEventArgs e) => model.RemoveSelectedDrive();

        /// <summary>
        /// With nothing selected the grid gets null and shows no options.
        /// </summary>
        private void Drives_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => settings.SelectedObject = model.SelectedDrive?.Options.CloudOptions;

        private void Settings_PropertyValueChanged(object s, System.Windows.Forms.PropertyValueChangedEventArgs e) => model.Save();

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing the window leaves the program in the tray; Quit ends it.
            if (quitting)
                return;
            // Cancelling keeps the window object and the tray icon alive for Open to show again.
            e.Cancel = true;
            Hide();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // Disposing the tray icon removes it from the notification area when the window is
            // really closed.
            trayIcon.Dispose();
            base.OnClosed(e);
        }
    }
}
