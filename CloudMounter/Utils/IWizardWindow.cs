namespace CloudMounter.Utils
{
    public interface IUrlOpener
    {
        void OpenPurchaseUrl();
        void OpenChangeHidUrl();
    }

    /// <summary>
    /// The window that shows a WizardModel: its title and three buttons, and the key typed in.
    /// </summary>
    public interface IWizardWindow : IUrlOpener
    {
        Activator Activator { get; }
        string RegCode { get; }
        void SetModel(WizardModel model);
        void ShowWizard(object parent);
        void Hide();
    }
}
