using System;
using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// How a profile's user signs in at the controller. Each kind builds its own sign-in request.
/// Profiles store providers as JSON, with the kind in "$type"; secrets are not stored.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(CredentialProvider), CredentialsType)]
[JsonDerivedType(typeof(SamlProvider), SamlType)]
[JsonDerivedType(typeof(CertificateProvider), CertificateType)]
public abstract class IdentityProvider
{
    public const string CredentialsType = "Credentials";
    public const string SamlType = "Saml";
    public const string CertificateType = "Certificate";

    protected IdentityProvider(Guid id, string name)
    {
        Id = id;
        Name = name;
    }

    public Guid Id { get; }

    public string Name { get; }

    public abstract string Type { get; }

    /// <summary>
    /// True while the provider cannot sign in without the user (no password, token or
    /// certificate at hand).
    /// </summary>
    public abstract bool RequireUiAction { get; }

    /// <summary>
    /// Builds the provider of the kind the controller names; unknown kinds sign in with
    /// credentials.
    /// </summary>
    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject providerNameObject)
    {
        switch (providerNameObject.Type)
        {
            case SamlType:
                return new SamlProvider(providerNameObject.Id, providerNameObject.Name) { RedirectUrl = providerNameObject.RedirectUrl };
            case CertificateType:
                return new CertificateProvider(providerNameObject.Id, providerNameObject.Name);
            default:
                return new CredentialProvider(providerNameObject.Id, providerNameObject.Name);
        }
    }

    public virtual LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        return new LoginContract
        {
            ProviderName = Name,
            ProviderType = Type,
            Device = deviceInfo
        };
    }

    /// <summary>
    /// Drops what was used to sign in once it is spent; discardCache also drops what is kept for
    /// signing in again (a stored password or pin).
    /// </summary>
    public abstract void DiscardToken(bool discardCache);

    public override string ToString() => $"{Type} '{Name}'";
}
