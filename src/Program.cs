using System.IO;
using System.Windows;

namespace SollaVo;

/// <summary>Start of the app: settings, theme, then the main window.</summary>
static class Program
{
    [STAThread]
    static void Main()
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.DispatcherUnhandledException += (_, e) => { Log("ui", e.Exception); e.Handled = true; };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log("app", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => { Log("task", e.Exception); e.SetObserved(); };
        AppStore.Init();
        UiKit.Init(Theme.IsDark);
        app.Run(new MainWindow());
    }

    /// <summary>Appends one line to the error log under AppStore.Dir; never throws.</summary>
    public static void Log(string where, Exception? ex)
    {
        try { Directory.CreateDirectory(AppStore.Dir); File.AppendAllText(Path.Combine(AppStore.Dir, "error.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{where}] {ex}\n"); } catch { }
    }
}
