using System;
using System.Threading.Tasks;
using System.Web;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// SAML sign-in: the UI opens the provider's redirect URL in the browser; when the sign-in is
/// done the controller sends the browser to "evsatix://saml?token=&lt;SAML response&gt;&amp;username=&lt;name&gt;",
/// which reaches the client as a callback URL. One sign-in waits for a callback at a time.
/// </summary>
public class SamlHandler : ProviderHandler
{
    private static readonly object PendingLock = new();
    private static SamlHandler _pending;

    private readonly Action<string, Guid?> _sendSamlLink;
    private SamlProvider _samlProvider;
    private Func<Task> _onTokenReceived;

    public SamlHandler(SamlProvider samlProvider, Action<string, Guid?> sendSamlLink)
    {
        _samlProvider = samlProvider;
        _sendSamlLink = sendSamlLink;
    }

    public override Task RenewTokenAsync(Func<Task> onTokenReceived, Guid? liveAppInstance, bool renewal, bool autoLogin)
    {
        _onTokenReceived = onTokenReceived;
        OpenSignIn(liveAppInstance);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens the sign-in page again, for a user who closed the browser.
    /// </summary>
    public void Retry(SamlProvider samlProvider, Guid? liveAppInstance)
    {
        _samlProvider = samlProvider;
        OpenSignIn(liveAppInstance);
    }

    public override void CleanUp()
    {
        lock (PendingLock)
        {
            if (_pending == this)
            {
                _pending = null;
            }
        }
        _onTokenReceived = null;
    }

    /// <summary>
    /// True when the URL is the SAML callback; its token then goes to the waiting sign-in.
    /// </summary>
    public static bool HandleCallbackUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals("evsatix", StringComparison.OrdinalIgnoreCase) ||
            !uri.Host.Equals("saml", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        SamlHandler pending;
        lock (PendingLock)
        {
            pending = _pending;
            _pending = null;
        }

        if (pending == null)
        {
            Log.Warn("A SAML callback arrived but no SAML sign-in waits for it.");
            return true;
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        pending._samlProvider.Token = query["token"];
        if (!string.IsNullOrEmpty(query["username"]))
        {
            pending._samlProvider.Username = query["username"];
        }

        Log.Info("SAML callback received.");
        _ = pending.NotifyTokenReceivedAsync();
        return true;
    }

    private void OpenSignIn(Guid? liveAppInstance)
    {
        if (string.IsNullOrEmpty(_samlProvider.RedirectUrl))
        {
            throw new ErrorMessageException(DisplayMessages.SamlFailed);
        }

        lock (PendingLock)
        {
            _pending = this;
        }

        Log.Info($"Opening the SAML sign-in of '{_samlProvider.Name}' in the browser.");
        _sendSamlLink(_samlProvider.RedirectUrl, liveAppInstance);
    }

    private async Task NotifyTokenReceivedAsync()
    {
        try
        {
            if (_onTokenReceived != null)
            {
                await _onTokenReceived().ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            Log.Error($"Handling the SAML token failed. {e}");
        }
    }
}
