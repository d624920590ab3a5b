namespace FenteZo.Core.Services.Diagnostics;

// Captures engine-level exceptions that can't reach the caller (AppDomain unhandled /
// unobserved task handlers) into a rotating file under the caller-chosen app data
// folder. Inert until Configure() is called.
public static class ErrorLog
{
    private static RotatingLogFile _file;
    private static string _appName = string.Empty;

    public static string CurrentPath => _file?.CurrentPath;

    public static void Configure(string folder, string appName)
    {
        _file = new RotatingLogFile(folder);
        _appName = appName;
    }

    internal static void Reset()
    {
        _file = null;
    }

    public static void Write(string source, Exception ex)
    {
        Write(source, ex.ToString());
    }

    public static void Write(string source, string message)
    {
        // Does nothing while _file is null, that is before Configure or after Reset. Timestamps
        // are UTC, hence the Z suffix.
        _file?.Write($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z [{_appName} engine {EngineInfo.Level}] {source}: {message}");
    }

    // Wires the two unhandled-exception sources that no try/catch happens to cover.
    // No-ops until Configure() has been called.
    public static void InstallGlobalHandlers()
    {
        // Each call adds another pair of handlers, so calling this twice logs every such error
        // twice.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Write(e.IsTerminating ? "Fatal" : "Unhandled", e.ExceptionObject?.ToString() ?? "unknown error");
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("Unobserved task", e.Exception);
            // Marks the task exception as observed, so the runtime no longer treats it as
            // unobserved.
            e.SetObserved();
        };
    }
}
