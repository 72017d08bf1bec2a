/*
 * Builds the device claims token from the on-demand claims the controller requests.
 * StartDeviceClaimsUpdateAsync first refreshes the listed scripts through the caller's download
 * function when any claim is a runScript. It then resolves each claim from DeviceInfo or from a
 * verified script's output, and replaces the token only when the claims changed.
 * DeviceClaimsUpdated fires for every new token, and DeviceClaimsNeedUpdate fires only when an
 * earlier token was replaced. CleanUp drops the token, so the next update counts as a first
 * collection again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility;

namespace Shared.Client.DeviceClaims;

/// <summary>
/// Collects the device claims the controller asks for and keeps the device claims token. A
/// "runScript" claim runs a device script: only scripts the controller listed with a checksum are
/// downloaded and run, and only when their content matches that checksum.
/// </summary>
public class DeviceClaimsHandler : IDeviceClaimsHandler, IDeviceClaimsTokenConsumer
{
    private const string RunScriptCommand = "runScript";

    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly string _scriptFolder;

    public DeviceClaimsHandler(ISystemInformationProvider systemInformationProvider, string scriptFolder)
    {
        _systemInformationProvider = systemInformationProvider;
        _scriptFolder = scriptFolder;
    }

    /// <summary>
    /// Raised when a later update found changed claims, so the entitlements are asked for again.
    /// </summary>
    public event Action DeviceClaimsNeedUpdate;

    public event Action<DeviceClaimsToken> DeviceClaimsUpdated;

    public DeviceClaimsToken DeviceClaimsToken { get; private set; }

    public async Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
    {
        // Null lists are treated as empty. With no claims and no earlier token, the method then
        // ends without creating a token.
        onDemandClaims ??= new List<OnDemandClaimContract>();
        deviceScriptChecksums ??= new List<DeviceScriptChecksumContract>();

        // Scripts are fetched before any claim runs, so a script downloaded now serves this same
        // pass.
        if (onDemandClaims.Any(claim => claim.Command == RunScriptCommand))
        {
            DownloadScripts(deviceScriptChecksums, downloadFunction);
        }

        // Keyed by claim name, so of two claims with the same name the later value wins. A claim
        // whose value is null is left out entirely.
        var claims = new Dictionary<string, string>();
        foreach (var claim in onDemandClaims)
        {
            // Claims are resolved one after another, so scripts run sequentially, never in
            // parallel.
            var value = claim.Command == RunScriptCommand
                ? await RunScriptAsync(claim.Argument, deviceScriptChecksums).ConfigureAwait(false)
                : ReadDeviceFact(claim.Command);
            if (value != null)
            {
                claims[claim.Name] = value;
            }
        }

        var previous = DeviceClaimsToken;
        // && binds tighter than ||. The method returns when nothing was collected and there was
        // never a token, or when the current token reports the same claims. An empty result
        // against an existing token goes on unless that token reports the same claims.
        if (claims.Count == 0 && previous == null || previous != null && previous.HasSameClaims(claims))
        {
            return;
        }

        DeviceClaimsToken = new DeviceClaimsToken(claims);
        Log.Info($"Device claims collected: {DeviceClaimsToken}");
        DeviceClaimsUpdated?.Invoke(DeviceClaimsToken);
        // A first token raises only DeviceClaimsUpdated; a replaced one also raises
        // DeviceClaimsNeedUpdate.
        if (previous != null)
        {
            DeviceClaimsNeedUpdate?.Invoke();
        }
    }

    public void CleanUp()
    {
        DeviceClaimsToken = null;
    }

    /// <summary>
    /// An unknown command logs a warning and gives null, so its claim is dropped instead of failing
    /// the update. A known command can also give null when DeviceInfo holds null for it.
    /// </summary>
    private string ReadDeviceFact(string command)
    {
        var deviceInfo = _systemInformationProvider.DeviceInfo;
        switch (command)
        {
            case "hostname": return deviceInfo.Hostname;
            case "os": return deviceInfo.OperatingSystem;
            case "osVersion": return deviceInfo.OsVersion;
            case "clientVersion": return deviceInfo.ClientVersion;
            case "deviceId": return deviceInfo.DeviceId;
            default:
                Log.Warn($"Unknown on-demand claim command '{command}'. Skipping it.");
                return null;
        }
    }

    /// <summary>
    /// Path.GetFileName keeps only the last segment, so the name "sub/run.sh" is read and written
    /// as run.sh directly in the script folder.
    /// </summary>
    private string ScriptPath(string name) => Path.Combine(_scriptFolder, Path.GetFileName(name));

    /// <summary>
    /// The hex comparison ignores case, so the controller's checksum may use either case. An absent
    /// file, or a null path, never matches.
    /// </summary>
    private static bool HasChecksum(string path, string checksum) =>
        File.Exists(path) && Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))
            .Equals(checksum, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fetches the listed scripts that are missing or differ from their checksum; a download that
    /// does not match its checksum is dropped.
    /// </summary>
    private void DownloadScripts(List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
    {
        // A listed script counts as missing when its file is absent or its hash differs, so a file
        // changed locally is fetched again.
        var missing = deviceScriptChecksums.Where(script => !HasChecksum(ScriptPath(script.Name), script.Checksum))
                                           .Select(script => script.Name).ToList();
        if (missing.Count == 0)
        {
            return;
        }

        // The folder is created only when something must be fetched.
        Directory.CreateDirectory(_scriptFolder);
        // A null download result is treated as nothing downloaded.
        foreach (var file in downloadFunction(missing) ?? new List<DeviceScriptFileContract>())
        {
            // A file the controller did not list has no checksum and is refused. When names
            // repeat, Find takes the first listed checksum.
            var checksum = deviceScriptChecksums.Find(script => script.Name == file.Name)?.Checksum;
            // Null content decodes to zero bytes, which must still match the checksum to be kept.
            var content = Convert.FromBase64String(file.Content ?? "");
            if (checksum == null ||
                !Convert.ToHexString(SHA256.HashData(content)).Equals(checksum, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warn($"Device script '{file.Name}' does not match its checksum. Ignoring it.");
                continue;
            }

            var path = ScriptPath(file.Name);
            File.WriteAllBytes(path, content);
            // On non-Windows systems the file is restricted to owner read, write and execute, so
            // it can be run as a program.
            if (!System.OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
        }
    }

    /// <summary>
    /// The trimmed output of the script, or null when it is not trusted, missing or fails.
    /// </summary>
    private async Task<string> RunScriptAsync(string name, List<DeviceScriptChecksumContract> deviceScriptChecksums)
    {
        // The script must be listed, and its file on disk must match that listing's checksum at
        // this moment, so a file changed after download is not run.
        var script = deviceScriptChecksums.Find(trusted => trusted.Name == name);
        // A null name gives a null path, which HasChecksum treats as no file.
        var path = name == null ? null : ScriptPath(name);
        if (script == null || !HasChecksum(path, script.Checksum))
        {
            Log.Warn($"Device script '{name}' is not available or not trusted. Skipping its claim.");
            return null;
        }

        var result = await ConsoleExecutor.ExecuteShellAsync(path).ConfigureAwait(false);
        // A nonzero exit drops the claim and logs the script's standard error.
        if (result.ExitCode != 0)
        {
            Log.Warn($"Device script '{name}' failed with exit code {result.ExitCode}. {result.StandardError}");
            return null;
        }

        // Trimmed so a trailing newline does not become part of the claim value; null output stays
        // null.
        return result.StandardOutput?.Trim();
    }
}
