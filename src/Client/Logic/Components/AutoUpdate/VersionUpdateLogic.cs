/*
 * Tracks one client update offer and fetches its package over HTTP into a local folder.
 * TriggerVersionUpdateAsync checks the URL and records the offer as Available. When the update is
 * forced it runs StartUpdatingAsync at once; otherwise StartUpdatingAsync is called later and
 * reads the recorded link. Every state change replaces the shared result object and raises
 * UpdateStateChangedAsync with it, so listeners see Available, Downloading, then Downloaded or
 * Error in that order.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Downloads the offered update package into the update folder; installing it is left to the
/// machine's administrator.
/// </summary>
public class VersionUpdateLogic : IVersionUpdateLogic
{
    private readonly string _updateFolder;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Holds the latest offer; SetStateAsync replaces it and never changes it in place.
    /// </summary>
    private UpdateClientResult _result = new();

    public event Func<UpdateClientResult, Task> UpdateStateChangedAsync;

    public VersionUpdateLogic(string updateFolder, HttpClient httpClient)
    {
        _updateFolder = updateFolder;
        _httpClient = httpClient;
    }

    /// <summary>
    /// True while an offer still waits for a successful download, including one whose download
    /// failed; None and Downloaded count as settled.
    /// </summary>
    public bool HasPendingVersionUpdate() =>
        _result.State is UpdateClientState.Available or UpdateClientState.Downloading or UpdateClientState.Error;

    public async Task<bool> TriggerVersionUpdateAsync(string updateUrl, bool forceUpdate)
    {
        if (!Uri.TryCreate(updateUrl, UriKind.Absolute, out _))
        {
            Log.Warn($"Client update URL '{updateUrl}' is not an absolute URL.");
            return false;
        }

        // The controller repeats the offer with every token update; it is taken only once.
        if (_result.UpdateLink == updateUrl && _result.State != UpdateClientState.Error)
        {
            // The same link was already taken and has not failed, so nothing runs and success is
            // reported; a link that ended in Error falls through and is tried again.
            return true;
        }

        // A new or failed link is recorded as Available first, so an offer that is not forced
        // waits for StartUpdatingAsync.
        await SetStateAsync(UpdateClientState.Available, updateUrl).ConfigureAwait(false);
        if (forceUpdate)
        {
            Log.Info("Client update is forced; fetching it now.");
            // The error message is dropped; callers of this method only learn success from the
            // returned bool.
            var (succeeded, _) = await StartUpdatingAsync().ConfigureAwait(false);
            return succeeded;
        }

        return true;
    }

    public async Task<(bool, ErrorMessage)> StartUpdatingAsync()
    {
        var updateLink = _result.UpdateLink;
        if (updateLink == null)
        {
            return (false, new ErrorMessage("No client update is available."));
        }

        await SetStateAsync(UpdateClientState.Downloading, updateLink).ConfigureAwait(false);
        try
        {
            var fileName = Path.GetFileName(new Uri(updateLink).AbsolutePath);
            var path = Path.Combine(_updateFolder, string.IsNullOrEmpty(fileName) ? "client-update" : fileName);
            // Creates the folder if it is missing; File.Create overwrites an earlier file of the
            // same name.
            Directory.CreateDirectory(_updateFolder);
            await using (var source = await _httpClient.GetStreamAsync(updateLink).ConfigureAwait(false))
            await using (var target = File.Create(path))
            {
                await source.CopyToAsync(target).ConfigureAwait(false);
            }

            Log.Info($"Client update saved to '{path}'.");
            await SetStateAsync(UpdateClientState.Downloaded, updateLink).ConfigureAwait(false);
            return (true, null);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            // Only network, file and access errors are caught; any other exception propagates and
            // leaves the state at Downloading.
            Log.Error($"Client update from '{updateLink}' failed: {e.Message}");
            await SetStateAsync(UpdateClientState.Error, updateLink).ConfigureAwait(false);
            return (false, new ErrorMessage(e.Message));
        }
    }

    private async Task SetStateAsync(UpdateClientState state, string updateLink)
    {
        // A fresh object per change, so a listener that kept an earlier result keeps its values.
        _result = new UpdateClientResult { State = state, UpdateLink = updateLink };
        await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, _result).ConfigureAwait(false);
    }
}
