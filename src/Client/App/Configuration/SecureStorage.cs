/*
 * Holds all secrets in one in-memory object, loaded once from a single JSON file at construction,
 * with every read and change going through one lock. Each change runs inside that lock and then
 * rewrites the whole file with owner-only access. SaveFromBlob swaps out the entire content and
 * raises OnReload. Wipe deletes the file and resets memory without raising it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using Shared.Client.App.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.App.Configuration;

/// <summary>
/// Keeps secrets and certificates in secure-storage.json in the data folder, readable by the owner
/// only; every change is written at once.
/// </summary>
public class SecureStorage : ISecureStorage
{
    public const string FileName = "secure-storage.json";

    private readonly object _lock = new();
    private readonly string _path;
    private Content _content;

    public event Action OnReload;

    public SecureStorage(string dataFolder)
    {
        _path = Path.Combine(dataFolder, FileName);
        _content = JsonFile.Read<Content>(_path);
    }

    public string FetchCaCertificate(string host, bool requireStoredInSystem) => Get(_content.CaCertificates, host);

    public void StoreCaCertificate(string host, string certificate) => Update(c => c.CaCertificates[host] = certificate);

    public string FetchNextCaCertificate(string host) => Get(_content.NextCaCertificates, host);

    public void StoreNextCaCertificate(string host, string certificate) =>
        Update(c => c.NextCaCertificates[host] = certificate);

    public void MigrateNextCaCertificate(string host, string currentOnBoardingPrefix, string nextOnBoardingPrefix)
    {
        Update(c =>
        {
            // A next certificate replaces the current one only when one was stored, and it then
            // leaves the next list.
            if (c.NextCaCertificates.Remove(host, out var nextCaCertificate))
            {
                c.CaCertificates[host] = nextCaCertificate;
            }

            if (string.IsNullOrEmpty(currentOnBoardingPrefix) || string.IsNullOrEmpty(nextOnBoardingPrefix))
            {
                return;
            }

            // ToList copies the matching keys first, since the dictionary cannot change while it
            // is being enumerated. For example, prefixes "a-" and "b-" turn key "a-42" into
            // "b-42", overwriting any cookie already stored there.
            foreach (var key in c.OnBoardingCookies.Keys.Where(k => k.StartsWith(currentOnBoardingPrefix)).ToList())
            {
                c.OnBoardingCookies.Remove(key, out var cookie);
                c.OnBoardingCookies[nextOnBoardingPrefix + key.Substring(currentOnBoardingPrefix.Length)] = cookie;
            }
        });
        // This is logged even when nothing was moved.
        Log.Info($"Migrated the next CA certificate of '{host}'.");
    }

    public string FetchClientCertificate(string storageName) => Get(_content.ClientCertificates, storageName);

    public void StoreClientCertificate(string storageName, string certificate) =>
        Update(c => c.ClientCertificates[storageName] = certificate);

    public void RemoveClientCertificate(string storageName) => Update(c => c.ClientCertificates.Remove(storageName));

    public string FetchOnBoardingCookie(string key) => Get(_content.OnBoardingCookies, key);

    public void StoreOnBoardingCookie(string key, string cookie) => Update(c => c.OnBoardingCookies[key] = cookie);

    public void StoreCredentials(string profileId, string username, string password) =>
        Update(c => c.Credentials[profileId] = new StoredCredentials { Username = username, Password = password });

    public bool TryFetchCredentials(string profileId, out string username, out string password)
    {
        lock (_lock)
        {
            // A null id is looked up as the empty key because Dictionary rejects null keys; when
            // there is no entry, both outputs are null and the result is false.
            _content.Credentials.TryGetValue(profileId ?? "", out var credentials);
            username = credentials?.Username;
            password = credentials?.Password;
            return credentials != null;
        }
    }

    public void RemoveCredentials(string profileId)
    {
        // A null id changes nothing and skips the file write.
        if (profileId != null)
        {
            Update(c => c.Credentials.Remove(profileId));
        }
    }

    public void RemoveOidcRefreshToken(string identityProviderName)
    {
        if (identityProviderName != null)
        {
            Update(c => c.OidcRefreshTokens.Remove(identityProviderName));
        }
    }

    public void SaveFromBlob(string blob)
    {
        // Parsed before taking the lock, so a blob that fails to parse throws and leaves the
        // stored content untouched.
        var content = Serializer.ToObject<Content>(blob);
        lock (_lock)
        {
            _content = content;
            JsonFile.Write(_path, _content, ownerOnly: true);
        }
        // Raised after the lock is released, on the calling thread.
        OnReload?.Invoke();
    }

    public void Wipe()
    {
        lock (_lock)
        {
            // File.Delete does not throw when the file is already gone; the next change writes a
            // new file.
            File.Delete(_path);
            _content = new Content();
        }
    }

    private string Get(Dictionary<string, string> entries, string key)
    {
        lock (_lock)
        {
            // A null key gives null instead of an exception.
            return key != null && entries.TryGetValue(key, out var value) ? value : null;
        }
    }

    private void Update(Action<Content> change)
    {
        lock (_lock)
        {
            change(_content);
            // The whole content is rewritten on every change, not only the entry that changed.
            JsonFile.Write(_path, _content, ownerOnly: true);
        }
    }

    /// <summary>
    /// A newly created Content starts with every map empty.
    /// </summary>
    private class Content
    {
        [JsonPropertyName("caCertificates")]
        public Dictionary<string, string> CaCertificates { get; set; } = new();

        [JsonPropertyName("nextCaCertificates")]
        public Dictionary<string, string> NextCaCertificates { get; set; } = new();

        [JsonPropertyName("clientCertificates")]
        public Dictionary<string, string> ClientCertificates { get; set; } = new();

        [JsonPropertyName("onBoardingCookies")]
        public Dictionary<string, string> OnBoardingCookies { get; set; } = new();

        [JsonPropertyName("credentials")]
        public Dictionary<string, StoredCredentials> Credentials { get; set; } = new();

        [JsonPropertyName("oidcRefreshTokens")]
        public Dictionary<string, string> OidcRefreshTokens { get; set; } = new();
    }

    private class StoredCredentials
    {
        [JsonPropertyName("username")]
        public string Username { get; set; }

        [JsonPropertyName("password")]
        public string Password { get; set; }
    }
}
