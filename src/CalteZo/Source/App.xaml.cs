/*
 * Runs application startup. It first registers crash logging for dispatcher, AppDomain and
 * unobserved task exceptions, then checks for an update through Velopack, and finally opens the
 * main window, either with a stored token or after a modal login. Each logged failure goes through
 * LogException, which appends timestamped entries to crash.log beside the executable. The update
 * check is awaited to completion before any login or main window is created, so an update that
 * applies restarts the app before the user sees anything else.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Velopack;

namespace BrilaVex;

public partial class App : Application
{
    private async Task CheckForUpdatesAsync()
    {
        // Declared outside the try so the catch can tell whether the failure happened before or
        // after the progress window was shown.
        Window? window = null;
        try
        {
            var um = new UpdateManager("https://releases.example/builds/Releases/");
            var update = await um.CheckForUpdatesAsync();
            // A null result means no newer release exists, so startup continues without showing a
            // window.
            if (update == null)
                return;

            window = new Window
            {
                Title = "Updating CalteZo",
                Width = 340,
                Height = 120,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Content = new System.Windows.Controls.TextBlock
                {
                    Text = $"Downloading update {update.TargetFullRelease.Version}...\nThe app will restart automatically.",
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(16)
                }
            };
            window.Show();
            await um.DownloadUpdatesAsync(update);
            // Applying exits the process and relaunches it, so startup is not expected to continue
            // past this call.
            um.ApplyUpdatesAndRestart(update);
        }
        catch (Exception ex)
        {
            // Failures before the progress window appears, such as a failed check, are dropped
            // without logging.
            if (window == null)
                return;
            // the progress window may be the only window yet: closing it must not shut the app down
            var mode = ShutdownMode;
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            window.Close();
            ShutdownMode = mode;
            LogException(ex, "Update Failed");
        }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

        await CheckForUpdatesAsync();

        var tok = LoginWindow.TryGetStoredToken();
        if (tok != null)
        {
            var main = new MainWindow(tok);
            main.Show();
        }
        else
        {
            // Without explicit shutdown, closing the login dialog would end the app before the
            // main window could be opened.
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var login = new LoginWindow();
            var result = login.ShowDialog();
            if (result == true && login.AuthToken != null)
            {
                // Once logged in, the app lives exactly as long as the main window.
                this.ShutdownMode = ShutdownMode.OnMainWindowClose;
                var main = new MainWindow(login.AuthToken);
                main.Show();
            }
            else
            {
                Shutdown();
            }
        }
    }

    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        LogException(e.Exception, "Dispatcher Unhandled Exception");
    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception; the cast then yields null and LogException
        // ignores it.
        var exception = e.ExceptionObject as Exception;
        LogException(exception, "AppDomain Unhandled Exception");
    }

    private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        LogException(e.Exception, "Unobserved Task Exception");
    }

    private void LogException(Exception exception, string source)
    {
        if (exception == null)
            return;

        try
        {
            string message = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}\n" +
                             $"Message: {exception.Message}\n" +
                             $"StackTrace: {exception.StackTrace}\n" +
                             $"---\n";
            // Appends, so entries from every run accumulate; the empty catch means logging can
            // never throw from inside an exception handler.
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.log"), message);
        }
        catch { }
    }
}
