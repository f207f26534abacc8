using System.Windows;
using BravoTra.Diagnostics;
using TVBrowser.Licensing;

namespace TVBrowser
{
    public partial class App : Application
    {
        private const string InstanceName = "TVBrowser-one-instance";
        private const string ShowName = "TVBrowser-show-window";

        private Mutex? _instance;
        private bool _crashed;

        protected override async void OnStartup(StartupEventArgs e)
        {
            AppLog.Init("TVBrowser");

            // One TVBrowser at a time: a second start asks the running one to show itself.
            _instance = new Mutex(true, InstanceName, out bool first);
            var show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowName);
            if (!first)
            {
                show.Set();
                Shutdown();
                return;
            }

            base.OnStartup(e);
            DispatcherUnhandledException += (_, args) =>
            {
                args.Handled = true;
                Crashed(args.Exception);
            };
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
                CrashReporter.Handled((Exception)args.ExceptionObject, "Unhandled exception off the UI thread");
            SessionEnding += (_, _) => (MainWindow as MainWindow)?.AllowExit();

            // The view model and the playlists read IsLicensed as they are made: a kept key goes to
            // the licence server again first, and only its answer unlocks this run.
            var keptKey = TVBrowser.Properties.Settings.Default.LicenceKey;
            if (!string.IsNullOrEmpty(keptKey))
                await LicenceState.ActivateAsync(keptKey);

            var window = new MainWindow();
            MainWindow = window;
            window.Show();

            new Thread(() =>
            {
                while (show.WaitOne())
                    Dispatcher.BeginInvoke(() => (MainWindow as MainWindow)?.BringToFront());
            }) { IsBackground = true, Name = "Show window" }.Start();
        }

        private void Crashed(Exception exception)
        {
            // one message for a crash, however many exceptions follow it
            if (_crashed) return;
            _crashed = true;
            CrashReporter.Handled(exception, "Unhandled exception");
            (MainWindow as MainWindow)?.CloseAfterCrash();
            System.Windows.MessageBox.Show("TVBrowser ran into a problem and has to close. Sorry about that.",
                "TVBrowser", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _instance?.Dispose();
            base.OnExit(e);
        }
    }
}
