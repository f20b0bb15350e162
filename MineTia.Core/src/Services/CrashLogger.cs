/*
 * Keeps one process-wide crash logger that writes each unhandled or unobserved exception to its
 * own timestamped file and appends short one-line entries to a shared error.log. Install builds
 * the instance under a lock, stores it in _instance and subscribes the runtime hooks, so the first
 * call fixes the directory and later calls only return that instance. Info, Warn, Error and
 * WriteCrash all end in SafeAppend or SafeWrite. Those take the same static lock that Install uses
 * and swallow IO errors, so no logging call throws because of the file system. Describe turns an
 * exception and its inner chain into the text that both the crash files and error.log receive.
 */
using System.Text;

namespace MineTia.Core.Services;

/// <summary>
/// 未処理例外でプロセスが落ちた際の自己診断ログ。
/// <para>
/// <see cref="AppDomain.UnhandledException"/> / <see cref="TaskScheduler.UnobservedTaskException"/> を
/// フックするので、<see cref="Install"/> を一度呼べば以降の失敗点を回収できる。
/// 既定の出力先は <c>%AppData%\MineTia\logs</c>。
/// </para>
/// </summary>
public sealed class CrashLogger
{
    /// <summary>
    /// Shared by Install and by every file write, so only one instance is ever built and appends
    /// from different threads do not interleave.
    /// </summary>
    private static readonly object _gate = new();
    /// <summary>
    /// Set once inside Install and never cleared; Current reads it without taking the lock.
    /// </summary>
    private static CrashLogger? _instance;

    public string LogDirectory { get; }
    public string ErrorLogPath { get; }

    private CrashLogger(string logDir)
    {
        LogDirectory = logDir;
        ErrorLogPath = Path.Combine(logDir, "error.log");
        try { Directory.CreateDirectory(logDir); } catch { /* a missing folder surfaces later, as writes that fail silently */ }
    }

    /// <summary>
    /// 冪等。<c>AppDomain.UnhandledException</c> と非同期の
    /// <c>TaskScheduler.UnobservedTaskException</c> を購読し、例外を
    /// クラッシュログに書き出す。
    /// </summary>
    public static CrashLogger Install(string? logDir = null)
    {
        lock (_gate)
        {
            if (_instance is not null) return _instance;
            // With no directory given, logs go under ApplicationData in MineTia\logs; later calls
            // return the first instance and ignore their argument.
            logDir ??= Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MineTia", "logs");
            var logger = new CrashLogger(logDir);
            // The instance is stored before the hooks are attached, and this happens inside the
            // lock, so a concurrent Install sees it and returns early.
            _instance = logger;

            // ExceptionObject may be something other than an Exception; the cast then yields null,
            // and WriteCrash records "(no exception object)".
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                logger.WriteCrash("AppDomain.UnhandledException", e.ExceptionObject as Exception, e.IsTerminating);

            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                logger.WriteCrash("TaskScheduler.UnobservedTaskException", e.Exception, isTerminating: false);
                // The exception is marked as observed only after it has been written to disk.
                e.SetObserved();
            };

            // A normal shutdown leaves an INFO "process exit" line, which separates clean exits
            // from crashes when reading error.log.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => logger.Info("process exit");
            logger.Info("crash logger installed → " + logDir);
            return logger;
        }
    }

    /// <summary>フック済みインスタンス。テスト / 呼び出し側から明示的に書くとき用。</summary>
    public static CrashLogger? Current => _instance;

    public void Info(string message) => AppendError("INFO", message);
    public void Warn(string message) => AppendError("WARN", message);
    public void Error(string message, Exception? ex = null) => AppendError("ERROR", message, ex);

    /// <summary>
    /// Each entry is one line of "timestamp [LEVEL] message". When an exception is given, its
    /// Describe output follows on the next lines, and the entry always ends with a newline.
    /// </summary>
    private void AppendError(string level, string message, Exception? ex = null)
    {
        var sb = new StringBuilder().Append(Stamp()).Append(" [").Append(level).Append("] ").Append(message);
        if (ex is not null) sb.Append(Environment.NewLine).Append(Describe(ex));
        SafeAppend(ErrorLogPath, sb.Append(Environment.NewLine).ToString());
    }

    /// <summary>クラッシュ 1 件 = 1 ファイル書き出し。返値はファイルパス。</summary>
    public string WriteCrash(string source, Exception? ex, bool isTerminating)
    {
        // The name is unique only to the millisecond, so two crashes within the same millisecond
        // get the same path.
        var file = $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log";
        var path = Path.Combine(LogDirectory, file);
        // The header records the process state at crash time. The version falls back to "?", and
        // the working set is divided by 1024*1024 and truncated to whole MB, so 157,286,400 bytes
        // shows as 150.
        var body = new StringBuilder()
            .Append("════════════════════════════════════════════════════════════════════").Append('\n')
            .Append("  MineTia — CRASH REPORT").Append('\n')
            .Append("════════════════════════════════════════════════════════════════════").Append('\n')
            .Append("time        : ").Append(Stamp()).Append('\n')
            .Append("source      : ").Append(source).Append('\n')
            .Append("terminating : ").Append(isTerminating).Append('\n')
            .Append("app         : ").Append(GetType().Assembly.GetName().Version?.ToString() ?? "?").Append('\n')
            .Append("os          : ").Append(Environment.OSVersion).Append(" / ").Append(System.Runtime.InteropServices.RuntimeInformation.OSArchitecture).Append('\n')
            .Append("runtime     : ").Append(System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription).Append('\n')
            .Append("machine     : ").Append(SafeMachine()).Append('\n')
            .Append("cpus        : ").Append(Environment.ProcessorCount).Append('\n')
            .Append("working set : ").Append(Environment.WorkingSet / (1024L * 1024L)).Append(" MB").Append('\n')
            .Append("──────────────────────────────────────────────────────────────────── exception\n")
            .Append(ex is null ? "(no exception object)" : Describe(ex)).Append('\n')
            .ToString();
        // The full report is written first. The FATAL line that follows in error.log names only
        // the file, so it can be matched to the report in the same directory.
        SafeWrite(path, body);
        SafeAppend(ErrorLogPath,
            $"{Stamp()} [FATAL] {source}: {ex?.Message ?? "(unknown)"} → {file}{Environment.NewLine}");
        try
        {
            // Kept in its own try block, so a failing console write cannot stop the path from
            // being returned.
            Console.Error.WriteLine($"[FATAL] {source}: {ex?.Message} (see {path})");
        }
        catch { }
        return path;
    }

    /// <summary>
    /// Walks the InnerException chain, writing type and message, then the stack trace if there is
    /// one, with a separator between levels. InnerException exposes only the first fault of an
    /// AggregateException, so when there are more, all of them are listed afterwards by type and
    /// message. For example, three faults add "--- aggregate (3 faults) ---" and three lines, with
    /// no stacks.
    /// </summary>
    private static string Describe(Exception ex)
    {
        var sb = new StringBuilder();
        for (var e = ex; e is not null; e = e.InnerException)
        {
            sb.Append(e.GetType().FullName).Append(": ").Append(e.Message).Append('\n');
            if (!string.IsNullOrEmpty(e.StackTrace)) sb.Append(e.StackTrace).Append('\n');
            if (e.InnerException is not null) sb.Append("--- inner exception ---" + "\n");
        }
        if (ex is AggregateException agg && agg.InnerExceptions.Count > 1)
        {
            sb.Append("--- aggregate (").Append(agg.InnerExceptions.Count).Append(" faults) ---" + "\n");
            foreach (var inner in agg.InnerExceptions)
                sb.Append(inner.GetType().FullName).Append(": ").Append(inner.Message).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Uses local time, so log stamps and crash file names follow the machine's clock and time
    /// zone, not UTC.
    /// </summary>
    private static string Stamp() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
    private static string SafeMachine()
    {
        try { return Environment.MachineName; } catch { return "?"; }
    }
    private static void SafeAppend(string path, string text)
    {
        lock (_gate) { try { File.AppendAllText(path, text); } catch { } }
    }
    private static void SafeWrite(string path, string text)
    {
        lock (_gate) { try { File.WriteAllText(path, text); } catch { } }
    }
}
