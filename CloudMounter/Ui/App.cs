using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using CloudMounter.Cloud;
using CloudMounter.Mounter;
using CloudMounter.Utils;

namespace CloudMounter.Ui
{
    /// <summary>
    /// The program's start: the licence check, the one running instance, the drives, the tray and
    /// the pipe that the shell extension talks to.
    /// </summary>
    public sealed class App : Application
    {
        private sealed class AppLicenseUpdater(object parentWindow) : LicenseUpdater(parentWindow)
        {
            protected override CloudMounter.Utils.Activator Activator => CloudMounter.Ui.Activator.Activator.Instance;
            protected override void RunInMainThread(Action action) => Current.Dispatcher.Invoke(action);
            protected override IWizardWindow CreateWizardWindow(WizardModel model) => new WizardWindow(model);
            public override void OpenPurchaseUrl() => Url.OpenUrl(Url.Purchase);
            public override void OpenChangeHidUrl() => Url.OpenUrl(Url.ChangeHid);
        }

        private Mutex mutex;
        private PipeServer pipeServer;
        private LicenseUpdater licenseUpdater;

        [STAThread]
        public static void Main() => new App().Run();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The shell extension looks for this mutex to know that the program runs; a second
            // start leaves the first one alone.
            mutex = new Mutex(true, @"Local\CloudMounterMutex", out var created);
            if (!created)
            {
                Shutdown();
                return;
            }
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // No translations ship: a text is shown under its key.
            Localizer.LocalizeString = key => key;
            AlertWindow.Runner = Alert.Run;

            var window = new MainWindow();
            MainWindow = window;
            var model = Model.Model.Instance;
            model.Load();
            window.Show(model);
            var hidden = e.Args.Contains("/nowindow");
            if (!hidden)
                window.Show();
            licenseUpdater = new AppLicenseUpdater(window) { MainWindowHiddenOnStart = hidden };

            pipeServer = new PipeServer("clm_" + WindowsIdentity.GetCurrent().User.Value, model.GetContextMenuAsync, model.HandleVerbAsync);
            pipeServer.Start();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Only the instance that started the model shuts it down.
            if (pipeServer != null)
            {
                pipeServer.Dispose();
                Model.Model.Instance.Shutdown();
            }
            mutex?.Dispose();
            base.OnExit(e);
        }
    }
}
