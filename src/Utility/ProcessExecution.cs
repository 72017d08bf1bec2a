/*
 * Starts external processes. The two OpenUrl overloads hand a URL either to the shell or to a
 * given browser executable, and turn a launch failure into an ErrorMessageException.
 * RunProcessAndGetOutput runs a program synchronously, gathers stdout and stderr through
 * asynchronous line events, logs a summary and returns the trimmed stdout, or null on timeout.
 * Launched browsers get the user profile as their working directory.
 */
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Shared.Utility
{
    public static class ProcessExecution
    {
        /// <summary>
        /// Launches URL using the process wide default configured browser.
        /// invalid URL / No default browser
        /// </summary>
        public static bool OpenUrl(string url)
        {
            try
            {
                var process = Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), // Environment.CurrentDirectory will cause application deadlock ref. https://stackoverflow.com/a/32154124
                    UseShellExecute = true,
                    ErrorDialog = true
                });
                return process != null;
            }
            catch (Win32Exception e)
            {
                Log.Error($"Something went wrong when launching URL '{url}' with message '{e.Message}'");
                throw new ErrorMessageException(DisplayMessages.ProcessFailedToStart);
            }
        }

        /// <summary>
        /// Executes the provided browser path passing url and arguments.
        /// </summary>
        /// <param name="browserPath">Path to the executable</param>
        public static bool OpenUrl(string browserPath, string url, params string[] arguments)
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = browserPath,
                    ArgumentList = { url },
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    UseShellExecute = true,
                    ErrorDialog = true,
                };
                foreach (var arg in arguments)
                {
                    startInfo.ArgumentList.Add(arg);
                }
                return Process.Start(startInfo) != null;
            }
            catch (Win32Exception e)
            {
                Log.Error($"Something went wrong when launching URL '{string.Join(" ", arguments)}' with message '{e.Message}'");
                throw new ErrorMessageException(DisplayMessages.ProcessFailedToStart);
            }
        }

        // this is broken out so that we can serialize lists of arguments without quotes, e.g.: `verify -a cert -a key`
        public static string RunProcessAndGetOutput(string path, string args, ProcessStartInfo processInfo = null, int timeout = 5000, bool onlyLogError = false)
        {
            var watch = new Stopwatch();
            watch.Start();

            if (processInfo == null)
            {
                processInfo = new ProcessStartInfo(path, args);
            }
            processInfo.RedirectStandardOutput = true;
            processInfo.RedirectStandardError = true;
            processInfo.UseShellExecute = false;
            processInfo.CreateNoWindow = true;
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();


            using (var process = new Process { StartInfo = processInfo })
            {
                // Counts the two end-of-stream events: each handler signals once when it receives
                // null Data, which marks its stream as closed.
                var countdownEvent = new CountdownEvent(2);
                process.OutputDataReceived += (_, e) =>
                {
                    if (e.Data != null)
                    {
                        lock (stdout)
                        {
                            stdout.AppendLine(e.Data);
                        }
                    }
                    else
                    {
                        countdownEvent.Signal();
                    }
                };
                process.ErrorDataReceived += (_, e) =>
                {
                    if (e.Data != null)
                    {
                        lock (stderr)
                        {
                            stderr.AppendLine(e.Data);
                        }
                    }
                    else
                    {
                        countdownEvent.Signal();
                    }
                };
                // The handlers are attached before Start and line reading begins right after it,
                // so no output line is lost.
                process.Start();

                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // After a timely exit the streams get at most half the timeout more to finish,
                // e.g. 5000 ms for exit plus up to 2500 ms for output. If they are still not done,
                // whatever arrived so far is returned.
                if (process.WaitForExit(timeout))
                {
                    countdownEvent.Wait(timeout / 2); // magic 2, don't ever wait for the entire thing
                    watch.Stop();

                    // The handlers may still be appending when the wait above gives up.
                    string tmpout, tmperr;
                    lock (stdout)
                    {
                        tmpout = stdout.ToString().Trim();
                    }
                    lock (stderr)
                    {
                        tmperr = stderr.ToString().Trim();
                    }
                    // Newlines become a literal backslash-n, so the log entry stays on one line.
                    var stdoutStr = tmpout.Replace(Environment.NewLine, "\\n").Trim();
                    Log.Debug($"Full stdout: {stdoutStr}");
                    // truncate stdout at not-das-uiwrapper calls to 100 chars to keep log noise to a minimum
                    if (stdoutStr.Length > 100)
                    {
                        // For example, a 150-character output is logged as its first 100
                        // characters followed by "...[150]".
                        int origlen = stdoutStr.Length;
                        stdoutStr = $"{stdoutStr[..100]}...[{origlen}]";
                    }

                    if (!onlyLogError)
                    {
                        Log.Info($"'{path} {args}' finished with return code {process.ExitCode}. " +
                                 $"stdout: \"{stdoutStr}\", " +
                                 $"stderr: \"{tmperr}\", " +
                                 $"elapsed: {watch.Elapsed.TotalMilliseconds}ms");
                    }
                    else
                    {
                        // This quiet variant leaves stdout out of the info entry, though it still
                        // appears in the debug entry above.
                        Log.Info($"'{path} {args}' finished with return code {process.ExitCode}. " +
                                 $"stderr: \"{tmperr}\", " +
                                 $"elapsed: {watch.Elapsed.TotalMilliseconds}ms");
                    }

                    return tmpout;
                }

                watch.Stop();
                Log.Warn($"Process '{path} {args}' took longer ({watch.Elapsed.TotalMilliseconds}ms) than the timeout of {timeout} milliseconds. Killing it.");
                try
                {
                    // Only the process itself is killed, not its children, and a failed kill is
                    // logged while null is still returned.
                    process.Kill();
                }
                catch (Exception ex)
                {
                    Log.Warn($"Failed to kill process '{path}'. {ex.Message}");
                }
                return null;
            }
        }

    }
}
