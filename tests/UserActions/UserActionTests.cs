/*
 * Checks how the user action life cycle logic turns gateway remedies and token renewals into
 * actions in the action center. A fake controller records each password answer and either accepts
 * or refuses it. The identity provider placed in LoginData decides which kind of password action a
 * remedy becomes. Further classes check that app shortcuts open as web links, and that token
 * validity changes after a notice about a token id.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Xunit;

namespace Shared.Tests.UserActions;

public class UserActionLifeCycleLogicTests
{
    /// <summary>
    /// One center and one controller per test. Logic wires both into every logic instance it
    /// builds.
    /// </summary>
    private readonly ActionCenter _actionCenter = new();
    private readonly Controller _controller = new();

    [Theory]
    [InlineData("credentials", "enterPasswordCredentials")]
    [InlineData("saml", "enterPasswordExternal")]
    [InlineData("certificate", "enterPasswordCertificate")]
    [InlineData("certificate with its key on a device", "enterPasswordCertificatePin")]
    public async Task APasswordRemedyIsAskedForAsTheSessionSignedIn(string signIn, string type)
    {
        // The key and the self-signed certificate for CN=alice exist only for this test and are
        // valid for one day.
        using var key = RSA.Create(2048);
        using var made = new CertificateRequest("CN=alice", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        var onDevice = signIn.EndsWith("device");
        // For the device case the certificate is reloaded from its raw DER bytes, which carry no
        // private key. The key then has to come from the file written below.
        var certificate = new SecureCertificate(onDevice ? X509CertificateLoader.LoadCertificate(made.RawData) : made);
        // The key file is named by the certificate's id plus ".p12" inside KeyDevice.Folder.
        var deviceKey = Path.Combine(KeyDevice.Folder, certificate.Id + ".p12");
        if (onDevice)
        {
            Directory.CreateDirectory(KeyDevice.Folder);
            // The PFX is protected with "1234", the same PIN the test enters at submit.
            File.WriteAllBytes(deviceKey, made.Export(X509ContentType.Pfx, "1234"));
        }
        // A using declaration accepts null, so only the device case deletes the key file when the
        // test ends.
        using var cleanUp = onDevice ? new DeleteOnDispose(deviceKey) : null;
        // Both certificate cases use a CertificateProvider holding the certificate, and they
        // differ only in where the key is kept.
        IdentityProvider provider = signIn switch
        {
            "credentials" => new CredentialProvider(Guid.NewGuid(), "local"),
            "saml" => new SamlProvider(Guid.NewGuid(), "saml"),
            _ => new CertificateProvider(Guid.NewGuid(), "cert") { SecureCertificate = certificate }
        };

        var action = await ShowAsync(Logic(provider), new RemedyEnterPassword("Again", Properties, "a1"));

        Assert.Equal(type, action.Type);
        // Only certificate sign-ins are submitted. The controller must get one answer whose signed
        // data holds a PEM certificate, the PIN must be cleared afterwards, and no action may
        // remain pending.
        if (provider is CertificateProvider)
        {
            if (action is EnterPasswordCertificatePinAction pinAction)
            {
                pinAction.Pin = "1234";
            }
            await action.SubmitAsync();
            Assert.Contains("BEGIN CERTIFICATE", Assert.Single(_controller.Answers).SignedData.Certificate);
            Assert.Null(certificate.Pin);
            Assert.Empty(_actionCenter.GetPendingConsumerActions());
        }
    }

    /// <summary>
    /// Deletes the device key file when disposed.
    /// </summary>
    private sealed record DeleteOnDispose(string Path) : IDisposable
    {
        public void Dispose() => File.Delete(Path);
    }

    [Fact]
    public async Task AnAnswerEndsTheOtherActionsOfItsGroupAndARefusedOneShowsItsError()
    {
        var logic = Logic(new CredentialProvider(Guid.NewGuid(), "local"));
        // The password and reason remedies share "group", while a3 below has no group.
        var password = (EnterPasswordCredentialsAction)await ShowAsync(logic, new RemedyEnterPassword("Again", Properties, "a1", "group"));
        await ShowAsync(logic, new RemedyReason("Why?", Properties, "a2", "group"));
        await ShowAsync(logic, new RemedyDisplayMessage("Hello", "a3"));
        // A gateway repeats its remedies; the one pending stays as the user left it.
        Assert.Same(password, await ShowAsync(logic, new RemedyEnterPassword("Again", Properties, "a1", "group")));

        // The controller now refuses the next answer.
        _controller.Accept = false;
        password.Password = "wrong";
        await password.SubmitAsync();
        // A refused answer shows the controller's error on the action, and all three actions stay
        // pending.
        Assert.Equal("Refused.", password.ErrorMessage.Message);
        Assert.Equal(3, _actionCenter.GetPendingConsumerActions().Count);

        _controller.Accept = true;
        password.Password = "alice";
        await password.SubmitAsync();
        // Both answers reached the controller in order, the refused one included.
        Assert.Equal(new[] { "wrong", "alice" }, _controller.Answers.Select(answer => answer.Password));
        // The accepted answer ends a1 and its group partner a2, so only the ungrouped a3 remains.
        Assert.Equal("a3", Assert.Single(_actionCenter.GetPendingConsumerActions().OfType<IUserAction>()).Id);
    }

    [Fact]
    public async Task ARenewalAfterARefusedSignInSignsInAsTheSameUserWithTheNewPassword()
    {
        // The provider starts out signed in as alice with the password "old".
        var provider = new CredentialProvider(Guid.NewGuid(), "local") { Credentials = new Credentials("alice", new SecureBytes("old", RandomNumberGenerator.GetBytes(32))) };
        var logic = Logic(provider);
        // The held token is dropped before the renewal is consumed.
        provider.DiscardToken(discardCache: true);
        var renewed = false;

        // The callback records that the consumable was told the renewal went through.
        await logic.ConsumeAsync(new TokenRenewalConsumable(() => renewed = true));
        // The renewal action is always found under the fixed id "token-renewal".
        var renewal = (TokenRenewalAction)_actionCenter.GetUserActionFromId("token-renewal");
        renewal.Password = "new";
        await renewal.SubmitAsync();

        Assert.Equal("renewCredentials", renewal.Type);
        Assert.True(renewed);
        // The username is kept and only the password is replaced by the one entered.
        Assert.Equal(("alice", "new"), (provider.Credentials.Username, provider.Credentials.Password));
        // Reporting the result with null leaves no pending action behind.
        await logic.TokenRenewalResultAsync(null);
        Assert.Empty(_actionCenter.GetPendingConsumerActions());
    }

    /// <summary>
    /// Gives each remedy a fresh provider id with the password kind and the "local" name.
    /// </summary>
    private static RemedyProperties Properties => new("password", Guid.NewGuid(), "local");

    private UserActionLifeCycleLogic Logic(IdentityProvider provider) =>
        new(new LoginData { IdentityProvider = provider }, _actionCenter, _controller, new ProviderHandlerFactory((_, _) => { }));

    /// <summary>
    /// Consumes the remedy, processes it, and returns whatever action the center holds under the
    /// remedy's identifier. For a repeated remedy this is the instance already pending.
    /// </summary>
    private async Task<IUserAction> ShowAsync(UserActionLifeCycleLogic logic, IRemedyControlChannelAction remedy)
    {
        await logic.ConsumeAsync(remedy, new ConsumableProperties());
        await logic.ProcessAsync();
        return _actionCenter.GetUserActionFromId(remedy.ActionIdentifier);
    }

    /// <summary>
    /// The controller's side of the answers: it takes or refuses each password answer.
    /// </summary>
    private sealed class Controller : IRemedyActionHandler
    {
        /// <summary>
        /// Decides the result of each later call to ValidateEnterPassword.
        /// </summary>
        public bool Accept { get; set; } = true;
        public List<EnterPasswordInfo> Answers { get; } = new();

        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            // Every answer is recorded before the decision, so refused answers appear in Answers
            // too.
            Answers.Add(info);
            errorMessage = Accept ? null : new ErrorMessage("Refused.");
            return Accept;
        }

        /// <summary>
        /// The OTP members throw NotSupportedException, so none of these tests may lead to an OTP
        /// step.
        /// </summary>
        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed) => throw new NotSupportedException();
        public Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled) => throw new NotSupportedException();
        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider) => throw new NotSupportedException();
        public Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled) =>
            throw new NotSupportedException();
    }
}

public class AppShortcutTests
{
    [Theory]
    [InlineData("https://wiki.example/", true)]
    [InlineData("ssh://10.20.0.5", false)]
    [InlineData(null, false)]
    public async Task AnAppShortcutOpensAsAWebLinkOrIsReportedAsNotOpened(string uri, bool opened)
    {
        var actionCenter = new ActionCenter();
        // The one shortcut, "app", comes from source "lab" with the URI taken from the row.
        actionCenter.AppShortcutStore.SetShortcuts("lab", new[] { new AppShortcut { Id = "app", Name = "App", Uri = uri, Source = "lab" } });
        string link = null, source = null;
        bool? launched = null;
        actionCenter.OnSendWeblink += url => link = url;
        actionCenter.OnAppShortcutLaunchedAsync += (_, from, succeeded) =>
        {
            (source, launched) = (from, succeeded);
            return Task.CompletedTask;
        };

        // An unknown id returns false and raises no launched event.
        Assert.False(await actionCenter.LaunchAppShortcutAsync("unknown"));
        Assert.Null(launched);
        // A known id returns true even when its URI cannot be opened. Only an https link is sent
        // as a web link, and the launched event reports whether the shortcut opened.
        Assert.True(await actionCenter.LaunchAppShortcutAsync("app"));
        Assert.Equal((opened ? uri : null, "lab", opened), (link, source, launched));
    }
}

public class TokenProviderTests
{
    [Theory]
    [InlineData("claims", 60, TokenValidity.Expiring, TokenValidity.Valid)]
    [InlineData("claims", 0, TokenValidity.Expired, TokenValidity.Valid)]
    [InlineData("entitlement", 0, TokenValidity.Valid, TokenValidity.Expired)]
    [InlineData("unknown", 0, TokenValidity.Valid, TokenValidity.Valid)]
    public void ATokenNoticeMarksTheHeldTokenWithItsIdAndALaterNoticeNeverMakesItBetter(string id, int timeLeft, TokenValidity claims, TokenValidity entitlements)
    {
        // Holds a claims token with id "claims" and one entitlement token with id "entitlement".
        var provider = new TokenProvider
        {
            ClaimsToken = new ClaimsToken("raw", new ClaimsTokenInfo { TokenId = "claims" }),
            AuthorizationData = new AuthorizationData
            {
                Tokens = { new EntitlementToken("raw", new SiteInfo { Name = "lab" }, new TokenInfo("entitlement", DateTime.Now, null, null), null) }
            }
        };

        // The method returns true only when the id matches a held token. A time left of 60 marks
        // the token as expiring and 0 marks it as expired.
        Assert.Equal(id != "unknown", provider.UpdateTokenId(id, timeLeft));
        // The second notice, with 60 left, must not lift an expired token back to expiring or
        // valid.
        provider.UpdateTokenId(id, 60);

        // Only the token matching the id changes; the other one and the "unknown" row stay valid.
        Assert.Equal((claims, entitlements), (provider.ClaimsTokenValidity, provider.EntitlementTokensValidity));
    }
}
