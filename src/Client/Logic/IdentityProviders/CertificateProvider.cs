/*
 * Identity provider that signs in with a certificate: when one is set, the login contract carries
 * the current UTC time signed by it, together with the certificate in PEM.
 */
using System;
using System.Text.Json.Serialization;
using System.Text;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with a user certificate: the request carries the current time signed with it.
/// </summary>
public class CertificateProvider : IdentityProvider
{
    public CertificateProvider(Guid id, string name) : base(id, name)
    {
    }

    public override string Type => CertificateType;

    [JsonIgnore]
    public SecureCertificate SecureCertificate { get; set; }

    /// <summary>
    /// True when no certificate is set or it cannot sign; a null certificate gives null, which is
    /// not true.
    /// </summary>
    public override bool RequireUiAction => SecureCertificate?.CanSign() != true;

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        if (SecureCertificate != null)
        {
            // The round-trip "O" text is signed as UTF-8 bytes, and the same text is sent as Data,
            // so the signed bytes and the data match exactly.
            var now = DateTimeOffset.UtcNow.ToString("O");
            contract.SignedData = new SignedData
            {
                Data = now,
                Signature = Convert.ToBase64String(SecureCertificate.Sign(Encoding.UTF8.GetBytes(now))),
                Certificate = SecureCertificate.Certificate.ExportCertificatePem()
            };
        }
        return contract;
    }

    public override void DiscardToken(bool discardCache)
    {
        // Only a full discard removes the certificate's PIN; otherwise nothing is dropped.
        if (discardCache)
        {
            SecureCertificate?.RemoveCertificatePin();
        }
    }
}
