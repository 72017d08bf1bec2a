/*
 * Holds one controller connection at a time: Initialize disposes any earlier fetcher, builds a
 * ControllerFetcher over a RestFetcher for the URL and CA, and keeps it only once Connect
 * succeeds. The API methods forward to that fetcher and throw IOException while none is held. The
 * connection timeout and API version are copied into each fetcher as it is built, so they apply
 * only from the next Initialize on. Source-address changes reset the live connection rather than
 * rebuilding it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Communication.Http;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The controller connection of a session: a ControllerFetcher over an HTTPS fetcher made for the
/// controller URL that trusts only the controller's CA.
/// </summary>
public class ControllerCoreApi
{
    /// <summary>
    /// The controller API version this client speaks unless told otherwise.
    /// </summary>
    private const int DefaultApiVersion = 1;

    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    private readonly int _connectionTimeout;
    /// <summary>
    /// Read only in CreateFetcher, so a new value changes nothing until the next fetcher is built.
    /// </summary>
    private int _apiVersion = DefaultApiVersion;
    /// <summary>
    /// Null before Initialize, after a failed Initialize and after CleanUp; IsInitialized and
    /// Fetcher both test it.
    /// </summary>
    private IControllerFetcher _fetcher;

    /// <summary>
    /// connectionTimeout is in seconds.
    /// </summary>
    public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        _overrideSrcIpProvider = overrideSrcIpProvider;
        // Seconds, passed unchanged to every RestFetcher, including the throwaway one in
        // GetCaCertificate.
        _connectionTimeout = connectionTimeout;
        // New connections must leave from the new source address.
        _overrideSrcIpProvider.OnOverrideSrcUpdated += ResetConnection;
    }

    public bool IsInitialized => _fetcher != null;

    public ControllerUrl ControllerUrl { get; private set; }

    /// <summary>
    /// Every forwarding method goes through this, so a call without a connection fails as
    /// IOException instead of NullReferenceException.
    /// </summary>
    private IControllerFetcher Fetcher => _fetcher ?? throw new IOException("The controller connection is not set up.");

    /// <summary>
    /// Connects to the controller trusting only this CA certificate (PEM); throws
    /// CertificateInvalidException when the controller's certificate does not chain to it. Stays
    /// uninitialized when the connection fails.
    /// </summary>
    public void Initialize(ControllerUrl controllerUrl, string caCertificate)
    {
        // The old connection is dropped before the new one is tried, so a failed Initialize leaves
        // no connection, yet ControllerUrl already names the new URL.
        CleanUp();
        ControllerUrl = controllerUrl;
        var fetcher = CreateFetcher(controllerUrl, caCertificate);
        try
        {
            fetcher.Connect();
        }
        catch
        {
            // A fetcher that failed to connect is never stored, so it has to be disposed here
            // before the exception goes on.
            fetcher.Dispose();
            throw;
        }

        // Assigned only after Connect returned, which keeps IsInitialized false for any connection
        // that did not come up.
        _fetcher = fetcher;
        Log.Info($"Connected to controller '{controllerUrl}' (API version {_apiVersion}).");
    }

    public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
    {
        // Must come before Initialize, because CreateFetcher reads _apiVersion when it builds the
        // RestFetcher.
        _apiVersion = apiVersion;
        Initialize(controllerUrl, caCertificate);
    }

    public void ResetConnection()
    {
        // Keeps the fetcher and its settings; does nothing while there is no connection.
        _fetcher?.ResetConnection();
    }

    public void CleanUp()
    {
        _fetcher?.Dispose();
        _fetcher = null;
    }

    /// <summary>
    /// Asks the controller at this URL for its CA certificate before any CA is trusted; the
    /// caller checks the answer against the fingerprint it knows.
    /// </summary>
    public string GetCaCertificate(ControllerUrl controllerUrl)
    {
        // A separate fetcher with no CA, disposed on return; _fetcher and the live connection are
        // left untouched.
        using var fetcher = CreateFetcher(controllerUrl, null);
        return fetcher.GetCaCertificate();
    }

    public string GetNextCaCertificate(ClaimsToken claimsToken) => Fetcher.GetNextCaCertificate(claimsToken);

    public ProviderNameObject GetIdentityProviderByName(string name) => Fetcher.GetProviderByName(name);

    public ProviderNameObject GetIdentityProviderById(Guid id) => Fetcher.GetProviderById(id);

    public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie) =>
        Fetcher.GetClaimsToken(provider, deviceInfo, claimsToken, onBoardingCookie);

    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken) => Fetcher.RefreshClaimsToken(claimsToken);

    public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken) =>
        Fetcher.Authorize(claimsToken, deviceClaimsToken);

    public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password) =>
        Fetcher.InitializeOtpSeed(claimsToken, providerId, password);

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo) =>
        Fetcher.InitializeOnBoardingOtpSeed(provider, deviceInfo);

    public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp,
        string onBoardingRadiusState, int extraTimeout) =>
        Fetcher.OnBoardWithOtp(provider, claimsToken, deviceInfo, otp, onBoardingRadiusState, extraTimeout);

    public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info) =>
        Fetcher.GetOtpAuthenticationClaimsToken(claimsToken, info);

    public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info) =>
        Fetcher.GetEnterPasswordClaimsToken(claimsToken, info);

    public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey) => Fetcher.SignVpnCertificate(claimsToken, publicKey);

    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload) =>
        Fetcher.DownloadScripts(claimsToken, scriptsToDownload);

    public Task UploadLogsAsync(ClaimsToken claimsToken, string filePath, string id, string controllerHostname) =>
        Fetcher.UploadLogsAsync(claimsToken, filePath, id, controllerHostname);

    public void Logout(ClaimsToken claimsToken) => Fetcher.Logout(claimsToken);

    private ControllerFetcher CreateFetcher(ControllerUrl controllerUrl, string caCertificate)
    {
        var restFetcher = new RestFetcher(controllerUrl.Url, caCertificate, _connectionTimeout, _apiVersion,
            () => _overrideSrcIpProvider.OverrideSrcIp);
        return new ControllerFetcher(restFetcher, controllerUrl.Url.Host);
    }
}
