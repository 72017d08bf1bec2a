/*
 * Each test writes through one set of instances on a temporary folder, then reads back through new
 * instances on the same folder, and expects stored profiles, credentials, CA certificates, cookies
 * and settings to come back as stored or as migrated. SetupLogic.Process is what loads the stored
 * setup into the SessionCollection, so the assertions on sessions hold only after it has run.
 */
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.IdentityProviders;
using Xunit;

namespace Shared.Tests.App;

/// <summary>
/// The settings, the secure storage and the profiles are files in the data folder; a restart is
/// new instances on the same folder.
/// </summary>
public class PersistenceTests
{
    /// <summary>
    /// A fresh folder for every test and every theory case, because xUnit makes a new class
    /// instance for each one.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("client-data-").FullName;

    /// <summary>
    /// Its ExtractedId is expected to be a.test:8443-cert, which is the host with its port, a dash,
    /// then the identity provider's name.
    /// </summary>
    private readonly Profile _user = new("user", new ControllerUrl(new Uri("https://a.test:8443")), "f1",
        new CertificateProvider(Guid.NewGuid(), "cert"));

    /// <summary>
    /// With no port in its URL, its id is b.test-local. RememberMe, the grouping and
    /// ConfiguringCollective are set here so the test can see that they survive the reload.
    /// </summary>
    private readonly Profile _grouped = new("grouped", new ControllerUrl(new Uri("https://b.test")), "f1",
        new CredentialProvider(Guid.NewGuid(), "local") { RememberMe = true })
    {
        ConfiguringCollective = "f1",
        Grouping = new ProfileGrouping { Name = "g", Weight = 2 }
    };

    /// <summary>
    /// A stored id that names a profile keeps that profile selected. An id such as gone, which
    /// names no profile, ends with a.test:8443-cert selected, and the settings' Profile is
    /// rewritten to it as well.
    /// </summary>
    [Theory]
    [InlineData("b.test-local", "b.test-local")]
    [InlineData("gone", "a.test:8443-cert")]
    public void SettingsSecretsAndProfilesSurviveARestartWithTheStoredProfileSelected(string storedId, string selectedId)
    {
        var storage = new SecureStorage(_folder);
        var setup = new Setup(_folder, new SessionCollection(), storage);
        setup.StoreProfile(_user, null);
        setup.StoreProfile(_grouped, "CA");
        storage.StoreCredentials(_grouped.ExtractedId, "alice", "secret");
        // This instance is dropped at once, so setting Profile and AutoSaml must itself write them
        // to the folder for the SettingsManager built below to read them.
        new SettingsManager(_folder, false, false) { Profile = storedId, AutoSaml = true };

        var sessions = new SessionCollection();
        var settings = new SettingsManager(_folder, false, false);
        storage = new SecureStorage(_folder);
        // From here on every object is a new instance on the same folder, which stands for a
        // restart. Process loads the profiles and applies the stored selection.
        new SetupLogic(new Setup(_folder, sessions, storage), settings, null).Process(Time.GetTimeInSecondsSinceStart());

        Assert.Equal(selectedId, sessions.SelectedProfile.ExtractedId);
        Assert.Equal(selectedId, settings.Profile);
        Assert.True(sessions.HasQueuedSessionSelections());
        var grouped = sessions.Profiles.Single(profile => profile.Name == "grouped");
        Assert.Equal(("f1", "g", 2, true), (grouped.ConfiguringCollective, grouped.Grouping.Name, grouped.Grouping.Weight,
            ((CredentialProvider)grouped.IdentityProvider).RememberMe));
        Assert.IsType<CertificateProvider>(sessions.Profiles.Single(profile => profile.Name == "user").IdentityProvider);
        Assert.True(settings.AutoSaml);
        Assert.True(storage.TryFetchCredentials(_grouped.ExtractedId, out var user, out var password));
        Assert.Equal(("alice", "secret", "CA"), (user, password, storage.FetchCaCertificate("b.test", false)));
        if (!OperatingSystem.IsWindows())
        {
            // On Unix the secure storage file must be readable and writable by its owner only.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(_folder, SecureStorage.FileName)));
        }
    }

    [Fact]
    public void AMigrationToTheNextCaMovesTheTrustedCaTheCookiesAndTheProfilesFingerprints()
    {
        var storage = new SecureStorage(_folder);
        var setup = new Setup(_folder, new SessionCollection(), storage);
        setup.StoreProfile(_grouped, "old CA");
        storage.StoreNextCaCertificate("b.test", "next CA");
        storage.StoreOnBoardingCookie("onboarding:f1:alice", "cookie");

        // The next CA replaces the current one for b.test, and cookie keys that start with
        // onboarding:f1: are renamed, so onboarding:f1:alice becomes onboarding:f2:alice.
        storage.MigrateNextCaCertificate("b.test", "onboarding:f1:", "onboarding:f2:");
        setup.MigrateProfilesCaFingerprints("f1", "f2");

        storage = new SecureStorage(_folder);
        Assert.Equal(("next CA", (string)null), (storage.FetchCaCertificate("b.test", false), storage.FetchNextCaCertificate("b.test")));
        Assert.Equal(("cookie", (string)null), (storage.FetchOnBoardingCookie("onboarding:f2:alice"), storage.FetchOnBoardingCookie("onboarding:f1:alice")));
        var profile = Assert.Single(setup.FetchAllProfiles());
        Assert.Equal(("f2", "f2"), (profile.CaFingerprint, profile.ConfiguringCollective));
    }

    [Fact]
    public void AConfiguredProfileWhoseControllerDoesNotAnswerIsNoUpdate()
    {
        var setupLogic = new SetupLogic(new Setup(_folder, new SessionCollection(), new SecureStorage(_folder)),
            new SettingsManager(_folder, false, false), () => throw new IOException("The controller does not answer."));
        setupLogic.Process(Time.GetTimeInSecondsSinceStart());
        var updates = 0;
        // The handler is attached after the first Process so the initial load is not counted. Only
        // the configuration below could raise OnSetupUpdated.
        setupLogic.OnSetupUpdated += () => updates++;

        var configured = new ProfileContract { Name = "c", Url = "https://c.test", IdentityProviderName = "local", CaFingerprint = "f2" };
        setupLogic.HandleProfileConfiguration(new ProfileSettingsContract { ControlledByAdmin = true, Profiles = { configured } },
            new ConfiguringCollectiveIdentifier("f2", "c.test"), applyProfilesDirectly: true);
        setupLogic.Process(Time.GetTimeInSecondsSinceStart());

        Assert.Equal(0, updates);
    }

    [Fact]
    public void WithoutSessionsATokenRenewalAsksForAReconnect() =>
        Assert.True(new SetupLogic(new Setup(_folder, new SessionCollection(), new SecureStorage(_folder)),
            new SettingsManager(_folder, false, false), null).ShouldTryReconnectOnTokenRenewal());
}
