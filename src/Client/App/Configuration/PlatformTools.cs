using System;
using System.IO;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Debug;

namespace Shared.Client.App.Configuration;

/// <summary>
/// The machine as .NET sees it: the service keeps no browser cookies, and user input is read from
/// the last access of the pseudo terminals (as the "w" command does).
/// </summary>
public class PlatformTools : IPlatformTools
{
    private const string PseudoTerminalFolder = "/dev/pts";

    public bool Pause { get; set; }

    public bool ShouldIBeRunning => !Pause;

    /// <summary>
    /// 0 where no terminal device can be read, so that only network inactivity signs out there.
    /// </summary>
    public int UserIdleSeconds
    {
        get
        {
            if (System.OperatingSystem.IsWindows())
            {
                return 0;
            }

            var lastInput = GetTerminalDevices()
                .Select(File.GetLastAccessTimeUtc)
                .DefaultIfEmpty(DateTime.UtcNow)
                .Max();
            return (int)Math.Max(0, (DateTime.UtcNow - lastInput).TotalSeconds);
        }
    }

    public void ClearCookies()
    {
        Log.Debug("No browser cookies are kept by the service.");
    }

    private static string[] GetTerminalDevices()
    {
        try
        {
            return Directory.GetFiles(PseudoTerminalFolder).Where(path => Path.GetFileName(path) != "ptmx").ToArray();
        }
        catch (Exception)
        {
            return [];
        }
    }
}
