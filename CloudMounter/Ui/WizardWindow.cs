/*
 * Shows whichever WizardModel it holds and sends each button click to that model, with the window
 * itself as the IWizardWindow. Through that interface the model can read RegCode, put in its next
 * model with SetModel, hide the window or open a web page. The click handlers read the model field
 * at click time, so after SetModel the same buttons act for the new model.
 */
using System.Windows;
using System.Windows.Controls;
using CloudMounter.Utils;

namespace CloudMounter.Ui
{
    /// <summary>
    /// Shows a <see cref="WizardModel"/>: its title, the key box (when registering) and its three
    /// buttons.
    /// </summary>
    public sealed class WizardWindow : Window, IWizardWindow
    {
        private readonly TextBlock title = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 480, Margin = new Thickness(0, 0, 0, 8) };
        private readonly TextBox code = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
        private readonly Button defaultButton = new Button { IsDefault = true, Margin = new Thickness(4) };
        private readonly Button secondButton = new Button { Margin = new Thickness(4) };
        private readonly Button thirdButton = new Button { Margin = new Thickness(4) };
        private WizardModel model;

        public WizardWindow(WizardModel model)
        {
            Title = "CloudMounter";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = new StackPanel
            {
                Margin = new Thickness(12),
                Children =
                {
                    title, code,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { thirdButton, secondButton, defaultButton } }
                }
            };
            // The handlers use this.model, not the constructor's argument, so that clicks reach
            // whatever model SetModel last set.
            defaultButton.Click += (sender, e) => this.model.OnDefaultButtonClick(this);
            secondButton.Click += (sender, e) => this.model.OnSecondButtonClick(this);
            thirdButton.Click += (sender, e) => this.model.OnThirdButtonClick(this);
            SetModel(model);
        }

        /// <summary>
        /// Every window returns the same shared instance.
        /// </summary>
        public CloudMounter.Utils.Activator Activator => CloudMounter.Ui.Activator.Activator.Instance;

        public string RegCode => code.Text;

        public void SetModel(WizardModel model)
        {
            this.model = model;
            title.Text = model.GetTitle(this);
            // The key box is shown only for WizardModel.Register; its text stays when it is
            // hidden.
            code.Visibility = model is WizardModel.Register ? Visibility.Visible : Visibility.Collapsed;
            defaultButton.Content = model.DefaultButton;
            secondButton.Content = model.SecondButton;
            thirdButton.Content = model.ThirdButton;
        }

        public void ShowWizard(object parent) => ShowWizard(parent, true);

        public void ShowWizard(object parent, bool modal)
        {
            // WPF refuses an Owner that has not been shown yet, hence the IsLoaded check; any
            // other parent leaves no owner, and the window centres on the screen.
            if (parent is Window owner && owner.IsLoaded)
                Owner = owner;
            // ShowDialog blocks until the window closes; Show returns at once.
            if (modal)
                ShowDialog();
            else
                Show();
        }

        public void OpenPurchaseUrl() => Url.OpenUrl(Url.Purchase);

        public void OpenChangeHidUrl() => Url.OpenUrl(Url.ChangeHid);
    }
}
