/*
 * Identity provider that signs in with a username and password held in a Credentials object, with
 * a remember-me flag for each provider.
 */
using System;
using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Cryptography;

namespace Shared.Client.Logic.IdentityProviders;

public class Credentials
{
    public Credentials(string username, SecureBytes securePassword)
    {
        Username = username;
        SecurePassword = securePassword;
    }

    public string Username { get; }

    public SecureBytes SecurePassword { get; }

    /// <summary>
    /// Converts the secure password to a plain string on each read; null when no secure password is
    /// held.
    /// </summary>
    public string Password => SecurePassword?.ToUnsecureString();
}

/// <summary>
/// Sign-in with username and password.
/// </summary>
public class CredentialProvider : IdentityProvider, IRememberMe
{
    public CredentialProvider(Guid id, string name) : base(id, name)
    {
    }

    public override string Type => CredentialsType;

    /// <summary>
    /// Never read from or written to JSON, so the credentials do not persist with the provider;
    /// while they are null, RequireUiAction is true.
    /// </summary>
    [JsonIgnore]
    public Credentials Credentials { get; set; }

    public bool RememberMe { get; set; }

    public override bool RequireUiAction => Credentials == null;

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        // Without credentials, both fields are left null.
        contract.Username = Credentials?.Username;
        contract.Password = Credentials?.Password;
        return contract;
    }

    /// <summary>
    /// The password stays for signing in again unless the cache is dropped too.
    /// </summary>
    public override void DiscardToken(bool discardCache)
    {
        if (discardCache)
        {
            // The secure password is disposed before the credentials are dropped, after which
            // RequireUiAction turns true.
            Credentials?.SecurePassword?.Dispose();
            Credentials = null;
        }
    }
}
