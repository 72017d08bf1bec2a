using System;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// Secrets and certificates the client keeps between starts.
/// </summary>
public interface ISecureStorage
{
    /// <summary>
    /// Raised when the whole storage was replaced from a blob.
    /// </summary>
    event Action OnReload;

    /// <summary>
    /// The CA certificate trusted for the controller host, null when none is stored.
    /// </summary>
    string FetchCaCertificate(string host, bool requireStoredInSystem);

    /// <summary>
    /// Trusts the CA certificate (verified against the profile's fingerprint) for the host.
    /// </summary>
    void StoreCaCertificate(string host, string certificate);

    string FetchNextCaCertificate(string host);

    void StoreNextCaCertificate(string host, string certificate);

    /// <summary>
    /// Makes the stored next CA certificate of the host its trusted CA certificate and moves the
    /// on-boarding cookies kept under the current CA's prefix to the next CA's prefix.
    /// </summary>
    void MigrateNextCaCertificate(string host, string currentOnBoardingPrefix, string nextOnBoardingPrefix);

    string FetchClientCertificate(string storageName);

    void StoreClientCertificate(string storageName, string certificate);

    void RemoveClientCertificate(string storageName);

    string FetchOnBoardingCookie(string key);

    void StoreOnBoardingCookie(string key, string cookie);

    /// <summary>
    /// Keeps the user's credentials for the profile ("remember me").
    /// </summary>
    void StoreCredentials(string profileId, string username, string password);

    bool TryFetchCredentials(string profileId, out string username, out string password);

    void RemoveCredentials(string profileId);

    void RemoveOidcRefreshToken(string identityProviderName);

    /// <summary>
    /// Replaces the whole storage with the blob the UI kept for it.
    /// </summary>
    void SaveFromBlob(string blob);

    void Wipe();
}
