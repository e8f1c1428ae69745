// Stand-ins for .NET members that net48 lacks and the Polyfill package does not supply, doing
// the real work: PeriodicTimer, string.EnumerateRunes(), ConcurrentDictionary.TryRemove(pair),
// Path.IsPathFullyQualified and Application.SetHighDpiMode (Mono has no DPI modes, so it
// accepts the mode and returns false).
using System.Collections.Concurrent;
using System.Diagnostics;

namespace System.Threading
{
    /// <summary>Ticks every period from its creation; a tick that was missed is reported at once.</summary>
    internal sealed class PeriodicTimer(TimeSpan period) : IDisposable
    {
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly CancellationTokenSource disposed = new();
        private long ticks;

        /// <summary>True at the next tick, false once disposed; throws when the token is cancelled.</summary>
        public async Task<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
        {
            using var either = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, disposed.Token);
            try
            {
                var wait = TimeSpan.FromTicks(period.Ticks * (ticks + 1)) - clock.Elapsed;
                if (wait > TimeSpan.Zero) await Task.Delay(wait, either.Token);
                ticks = clock.Elapsed.Ticks / period.Ticks;
                return !disposed.IsCancellationRequested;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return false; }
        }

        public void Dispose() => disposed.Cancel();
    }
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    internal static class ApplicationDpiExtensions
    {
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }
    }
}

namespace RalroRia.Windows
{
    internal static class NetFrameworkExtensions
    {
        /// <summary>The text's Unicode code points, each as a string; a lone surrogate reads as U+FFFD.</summary>
        public static IEnumerable<string> EnumerateRunes(this string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsSurrogatePair(text, i)) yield return text.Substring(i++, 2);
                else yield return char.IsSurrogate(text[i]) ? "\uFFFD" : text[i].ToString();
            }
        }

        /// <summary>Removes the key only while it still holds this value.</summary>
        public static bool TryRemove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, KeyValuePair<TKey, TValue> item) =>
            ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(item);

        extension(Path)
        {
            /// <summary>Whether the path names one place on its own: rooted at "/" here, or a drive or share on Windows.</summary>
            public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
                ? path.StartsWith("/", StringComparison.Ordinal)
                : path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/' || path.Length >= 2 && path[0] is '\\' or '/' && path[1] is '\\' or '/';
        }
    }
}
