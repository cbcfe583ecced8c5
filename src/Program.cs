using System;
using System.Windows.Forms;

namespace TorroRel;

static class Program
{
    /// <summary>
    /// The application's main entry point.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // With CatchException, exceptions on the UI thread go to ThreadException, are logged, and
        // the message loop keeps running.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => CrashLog.Write(e.Exception);
        // Exceptions on other threads are only logged here; the runtime still ends the process.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => CrashLog.Write(e.ExceptionObject);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.UseWaitCursor = false;

        // Prewarm the background and splash before the first frame is shown.
        if (StartupPaint.WarmsCircuitBeforeRun)
        {
            try
            {
                BackgroundCache.Warm(AuthChrome.Client, BackgroundFace.Shared);
                UiTheme.WarmSplash();
            }
            catch
            {
                // Visual prewarm is opportunistic only.
            }
        }

        // Locations are loaded before Login is built.
        Global.loadLocations();

        bool isFirstRunActive = ReadFirstRunGate(args);
        Login login = new Login(
            false,
            isFirstRunActive);

        AuthChrome.Pin(login);

        try
        {
            Application.Run(login);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            // Rethrowing after logging lets a failure in the message loop still end the process.
            throw;
        }
    }

    /// <summary>
    /// A replay request (the argument, Shift held at start, or the environment variable) clears
    /// the saved flags first; then the first-run gate is decided from the saved first-run,
    /// privacy and notification flags.
    /// </summary>
    internal static bool ReadFirstRunGate(string[] args)
    {
        if (FirstRunGate.WantsReset(args, (Control.ModifierKeys & Keys.Shift) == Keys.Shift,
                Environment.GetEnvironmentVariable(FirstRunGate.ResetEnv)))
        {
            FirstRunFlags.Reset();
        }

        return FirstRunGate.ShouldShow(
            Properties.Settings.Default.HasSeenFirstRun,
            Properties.Settings.Default.AcceptedPrivacy,
            Properties.Settings.Default.HasSeenNotificationPrompt);
    }
}
