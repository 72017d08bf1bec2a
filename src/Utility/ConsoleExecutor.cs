/*
 * Runs an external program or a shell command asynchronously with a time limit and collects its
 * trimmed output. ExecuteShellAsync picks /bin/sh -c or cmd.exe /C by the detected platform and
 * hands the command to ExecuteAsync as separate list arguments. ExecuteAsync starts the process,
 * reads both streams while it waits for exit, kills the process tree on timeout and packs the
 * outcome in a ProcessResult. The exit code is kept only when the wait did not time out.
 */
using Shared.Debug;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Utility
{
    public static class ConsoleExecutor
    {
        /// <summary>
        /// The timeout applies to the wait for exit; reading the output may take up to five seconds
        /// longer.
        /// </summary>
        public static async Task<ProcessResult> ExecuteShellAsync(string arguments, int timeoutMilliseconds = 10000)
        {
            var shell = "/bin/sh";
            var commandFlag = "-c";
            var platform = PlatformInformation.DetectOs();
            if (platform == Shared.Debug.OperatingSystem.Windows)
            {
                shell = "cmd.exe";
                commandFlag = "/C";
            }
            // The flag and the whole command go as two arguments of their own, so the shell gets
            // the command as it was written, quotes included.
            return await ExecuteAsync(shell, null, timeoutMilliseconds, commandFlag, arguments);
        }

        /// <summary>
        /// A non-null arguments string becomes the raw command line. The entries of argumentList
        /// are added through ProcessStartInfo.ArgumentList, and a null arguments string is filled
        /// from them only for logging.
        /// </summary>
        public static async Task<ProcessResult> ExecuteAsync(string fileName, string arguments, int timeoutMilliseconds = 10000, params string[] argumentList)
        {
            // Without an argument string, the list is passed as it is and joined only for the log.
            var hasArgumentList = arguments == null;
            arguments ??= string.Join(" ", argumentList);
            Log.Debug($"Running '''{fileName} {arguments}''' with timeout {timeoutMilliseconds}ms.");
            var psi = new ProcessStartInfo()
            {
                FileName = fileName,
                Arguments = hasArgumentList ? null : arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            foreach (var argument in argumentList)
            {
                psi.ArgumentList.Add(argument);
            }

            using var process = new Process();
            process.StartInfo = psi;
            process.EnableRaisingEvents = false;

            if (!process.Start())
            {
                throw new InvalidOperationException("Failed to start process.");
            }

            // this is a failsafe to wait for; we always want to read stdout and err
            using var finalCancellationTokenSource = new CancellationTokenSource(timeoutMilliseconds + 5000);

            // Both reads start before the wait, so the child can keep writing even when its output
            // exceeds the pipe buffer. They stop at the later token, which with the default 10000
            // ms fires after 15000 ms.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(finalCancellationTokenSource.Token).ConfigureAwait(false);
            var stderrTask = process.StandardError.ReadToEndAsync(finalCancellationTokenSource.Token).ConfigureAwait(false);

            // This separate, shorter token cancels only the exit wait at the timeout, while the
            // reads above keep going.
            using var cancellationTokenSource = new CancellationTokenSource(timeoutMilliseconds);
            var timedOut = false;
            try
            {
                await process.WaitForExitAsync(cancellationTokenSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Log.Warn($"Process '''{fileName} {arguments}''' timed out after {timeoutMilliseconds} milliseconds.");
                timedOut = true;

                // if, and only if, the process is still not dead, try to kill it.
                try
                {
                    // Any failure in checking, killing or the final wait is swallowed, so a
                    // timeout ends in a returned result rather than an exception.
                    if (!process.HasExited)
                    {
                        Log.Debug($"Killing process '''{fileName} {arguments}'''.");
                        // The whole tree is killed, so children the command started end as well,
                        // not only the shell.
                        process.Kill(entireProcessTree: true);

                        // a final wait so that we get some results after killing
                        await process.WaitForExitAsync(finalCancellationTokenSource.Token).ConfigureAwait(false);
                    }
                }
                catch
                {
                }
            }


            // On timeout the exit code stays null, even if the process ended after being killed;
            // TimedOut then tells the caller why.
            int? exitCode = timedOut ? null : process.ExitCode;
            var stdout = "";
            var stderr = "";
            try
            {
                // A cancelled read leaves that stream's text empty, and the other stream is still
                // read.
                stdout = await stdoutTask;
            }
            catch (OperationCanceledException)
            {
                Log.Warn($"Process '''{fileName} {arguments}''' stdout read was cancelled.");
            }

            try
            {
                stderr = await stderrTask;
            }
            catch (OperationCanceledException)
            {
                Log.Warn($"Process '''{fileName} {arguments}''' stderr read was cancelled.");
            }

            Log.Debug($"Process '''{fileName} {arguments}''' completed.\n" +
                      $"stdout: {stdout}\n" +
                      $"stderr: {stderr}\n" +
                      $"exit code: {exitCode}\n" +
                      $"timed out: {timedOut}");
            // Both texts are trimmed, so the program's trailing newlines are dropped.
            return new ProcessResult()
            {
                ExitCode = exitCode,
                StandardOutput = stdout.Trim(),
                StandardError = stderr.Trim(),
                TimedOut = timedOut,
            };
        }

        public class ProcessResult
        {
            public int? ExitCode { get; set; }
            public string StandardOutput { get; set; }
            public string StandardError { get; set; }

            public bool TimedOut { get; set; }

            /// <summary>
            /// Gives stdout, a blank line, stderr, a blank line, then either the timeout note or
            /// "Process has exited with code" followed by the code.
            /// </summary>
            public string FullOutput
            {
                get => $"{StandardOutput}{Environment.NewLine}{Environment.NewLine}{StandardError}{Environment.NewLine}{Environment.NewLine}{(TimedOut ? "[Process timed out]" : "Process has exited with code " + ExitCode.ToString())}";
            }
        }
    }
}
