using System.Diagnostics;

namespace RalroRia.Windows;

/// <summary>
/// With --startup-trace FILE, appends "elapsed-ms name [value]" for each step of the start and
/// each transport diagnostic; without it, writes nothing.
/// </summary>
internal static class StartupTrace
{
    /// <summary>
    /// The clock starts when the type is first initialised, so the times count from then and not
    /// from process start.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly object Gate = new();
    private static string? path;

    public static void Configure(string[] args)
    {
        var index = Array.IndexOf(args, "--startup-trace");
        // A trailing --startup-trace with no file leaves tracing off. The path is resolved against
        // the current directory now, so a later directory change does not move the file. Calling
        // Configure again replaces the path; an empty args turns tracing off.
        path = index >= 0 && index + 1 < args.Length ? Path.GetFullPath(args[index + 1]) : null;
    }

    public static void Mark(string name) => Write(name);
    public static void Mark(string name, object value) => Write(name + " " + value);
    public static void Failed(Exception error) => Write("failed " + error.GetType().Name + ": " + error.Message);
    public static void Transport(string message) => Write("transport " + message);

    private static void Write(string line)
    {
        if (path is null) return;
        // The lock keeps lines from different threads apart. Write errors are dropped so that
        // tracing can never stop the start.
        lock (Gate)
        {
            try { File.AppendAllText(path, Clock.ElapsedMilliseconds + " " + line + Environment.NewLine); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }
}
