using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BoomboxController.Core
{
    public sealed class ProcessResult
    {
        public int ExitCode { get; set; }
        public string StdOut { get; set; }
        public string StdErr { get; set; }
        public bool TimedOut { get; set; }
    }

    public static class ProcessRunner
    {
        // Bounds the wait for the last output after a kill, should something outside the tree
        // still hold a pipe.
        private static readonly TimeSpan KillGrace = TimeSpan.FromSeconds(5);

        public static ProcessResult Run(string exe, string arguments, string workingDirectory, TimeSpan timeout,
                                        CancellationToken ct, IDictionary<string, string> extraEnvironment)
        {
            ct.ThrowIfCancellationRequested();
            var utf8 = new UTF8Encoding(false);
            var info = new ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = utf8,
                StandardErrorEncoding = utf8,
                WorkingDirectory = workingDirectory ?? string.Empty
            };
            if (extraEnvironment != null)
            {
                // Environment starts as a copy of ours, so these add to or override it.
                foreach (KeyValuePair<string, string> pair in extraEnvironment)
                {
                    info.Environment[pair.Key] = pair.Value;
                }
            }

            using (var process = Process.Start(info))
            {
                // Both pipes are drained concurrently, so a child filling one pipe cannot block
                // while we wait on the other.
                Task<string> stdout = process.StandardOutput.ReadToEndAsync();
                Task<string> stderr = process.StandardError.ReadToEndAsync();
                Task all = Task.WhenAll(stdout, stderr, process.WaitForExitAsync());
                bool timedOut = false;
                try
                {
                    int ms = (int)Math.Min(timeout.TotalMilliseconds, int.MaxValue);
                    if (!all.Wait(ms, ct))
                    {
                        timedOut = true;
                        KillTree(process, all);
                    }
                }
                catch (OperationCanceledException)
                {
                    KillTree(process, all);
                    throw;
                }
                return new ProcessResult
                {
                    ExitCode = process.HasExited ? process.ExitCode : -1,
                    StdOut = stdout.IsCompletedSuccessfully ? stdout.Result : string.Empty,
                    StdErr = stderr.IsCompletedSuccessfully ? stderr.Result : string.Empty,
                    TimedOut = timedOut
                };
            }
        }

        private static void KillTree(Process process, Task all)
        {
            try
            {
                // yt-dlp starts ffmpeg and deno, so the children must go too.
                process.Kill(true);
            }
            catch (InvalidOperationException)
            {
                // It exited on its own in the meantime.
            }
            try
            {
                all.Wait(KillGrace);
            }
            catch (AggregateException)
            {
            }
        }

        // Quotes one argument by the rules the Windows C runtime and .NET (also on Unix) use to
        // split a command line: backslashes are literal unless they precede a quote.
        public static string Quote(string arg)
        {
            if (string.IsNullOrEmpty(arg))
            {
                return "\"\"";
            }
            bool needsQuotes = false;
            foreach (char c in arg)
            {
                if (c == '"' || char.IsWhiteSpace(c))
                {
                    needsQuotes = true;
                    break;
                }
            }
            if (!needsQuotes)
            {
                return arg;
            }
            var sb = new StringBuilder(arg.Length + 8);
            sb.Append('"');
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Each backslash before a quote is doubled, and the quote itself escaped.
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                sb.Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so they don't escape the closing quote.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
