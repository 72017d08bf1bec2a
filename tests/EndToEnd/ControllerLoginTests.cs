/*
 * Builds ControllerApi and ControllerLoginApi from the real storage, token and certificate
 * providers on a data folder under Programs, then signs in against the running collective. It
 * checks the CA by its fingerprint first, then tries a refused password and an accepted one, and
 * finally checks the stored tokens and the issued VPN certificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using CertificateProvider = Shared.Client.Logic.Provider.CertificateProvider;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Cryptography;
using Xunit;

namespace Shared.Tests.EndToEnd;

/// <summary>
/// ControllerLoginApi, made of the parts the service gives it, against the controller stand-in.
/// </summary>
public class ControllerLoginTests
{
    [Fact]
    public async Task SignsInWithCredentialsOverHttpsTrustingOnlyTheControllersCa()
    {
        using var programs = new Programs();
        var folder = Path.Combine(programs.Folder, "data");
        var secureStorage = new SecureStorage(folder);
        var tokenProvider = new TokenProvider();
        // This is the alias for Provider.CertificateProvider, not the identity provider of the
        // same name in IdentityProviders.
        var certificateProvider = new CertificateProvider(secureStorage, tokenProvider);
        var systemInformationProvider = new SystemInformationProvider();
        var controllerApi = new ControllerApi(secureStorage, systemInformationProvider, certificateProvider, tokenProvider,
            new Setup(folder, new SessionCollection(), secureStorage), new DeviceClaimsHandler(systemInformationProvider, Path.Combine(folder, "scripts")),
            new OverrideSrcIpProvider(), new SettingsManager(folder, isService: false, isWeb: false).TimeoutSettings.ControllerConnectionTimeout);
        using var api = new ControllerLoginApi(controllerApi, certificateProvider, secureStorage, tokenProvider, false);

        // Takes the text after the first occurrence of CA fingerprint: up to the line end. A next
        // CA's fingerprint is printed only on a later line, which index 1 never reaches.
        var fingerprint = programs.Output.Split("CA fingerprint: ")[1].Split('\n')[0].Trim();
        var url = new ControllerUrl(UrlFormatter.ValidateControllerUrl(programs.ProfileUrl("Credentials"), null, out var config));
        Assert.Equal(fingerprint, config.CaFingerprint);
        // A fingerprint other than the printed one must fail with InvalidCertificateError before
        // any sign-in.
        var untrusted = Assert.Throws<ErrorMessageException>(() => api.InitializeController(url, new string('0', 64), "local", null, out _, out _, out _));
        Assert.Equal(DisplayMessages.InvalidCertificateError, untrusted.ErrorMessage.Message);
        // ca comes back as the CA certificate in PEM, which is used below to check who issued the
        // VPN certificate.
        api.InitializeController(url, fingerprint, config.IdentityProviderName, null, out var provider, out var ca, out var matched);
        Assert.Equal(fingerprint, matched);

        var loginData = new LoginData { ControllerUrl = url, IdentityProvider = provider };
        var messages = new AuthenticationDisplayMessages(DisplayMessages.InvalidPassword);
        var key = RandomNumberGenerator.GetBytes(32);
        ((CredentialProvider)provider).Credentials = new Credentials("alice", new SecureBytes("wrong", key));
        // A wrong password surfaces the InvalidPassword text from messages and leaves no claims
        // token behind.
        var refused = await Assert.ThrowsAsync<ErrorMessageException>(() => api.LoginAsync(loginData, messages));
        Assert.Equal(DisplayMessages.InvalidPassword, refused.ErrorMessage.Message);
        Assert.Null(tokenProvider.ClaimsToken);

        ((CredentialProvider)provider).Credentials = new Credentials("alice", new SecureBytes("alice", key));
        await api.LoginAsync(loginData, messages);
        Assert.Equal("alice", tokenProvider.ClaimsToken.Info.Username);
        // The accepted sign-in yields one authorization token per site, compared after sorting so
        // their order does not matter.
        Assert.Equal(new[] { "lab", "office" }, tokenProvider.AuthorizationData.Tokens.Select(t => t.SiteInfo.Name).Order());
        // VpnCertificate holds both the certificate and its private key in one PEM string, so it
        // is passed as both arguments.
        var vpnCertificate = X509Certificate2.CreateFromPem(certificateProvider.VpnCertificate, certificateProvider.VpnCertificate);
        Assert.Equal(X509Certificate2.CreateFromPem(ca).Subject, vpnCertificate.Issuer);
        Assert.True(vpnCertificate.HasPrivateKey);
    }
}
