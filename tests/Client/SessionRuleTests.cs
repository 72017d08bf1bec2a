using System.Net.NetworkInformation;
using System.Reflection;
using Nerdbank.Streams;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Url;
using StreamJsonRpc;
using Xunit;

namespace Shared.Tests.Client;

/// <summary>
/// The rules that session control, profiles and settings rest on.
/// </summary>
public class SessionRuleTests
{
    [Theory]
    [InlineData("quit", null)]
    [InlineData("suspend", null)]
    [InlineData("removeProfile", "profile")]
    [InlineData("setProvidedUrl", "url")]
    [InlineData("validateUrl", "url")]
    public async Task TheWebClientIsRefusedTheDesktopsCalls(string method, string parameter)
    {
        var (serviceEnd, uiEnd) = FullDuplexStream.CreatePair();
        using var service = new NoStackTraceJsonRpc(Link(serviceEnd), new EmpowerRpcService(null, null, isWeb: true, Guid.Empty));
        using var ui = new JsonRpc(Link(uiEnd));
        service.StartListening();
        ui.StartListening();
        var arguments = parameter == null ? new Dictionary<string, object>() : new Dictionary<string, object> { [parameter] = "x" };

        var refusal = await Assert.ThrowsAsync<RemoteInvocationException>(() => ui.InvokeWithParameterObjectAsync(method, arguments));
        Assert.Equal((-10, "Not allowed"), (refusal.ErrorCode, refusal.Message));
    }

    private static NewLineDelimitedMessageHandler Link(Stream stream) => new(stream, stream, new SystemTextJsonFormatter());

    [Theory]
    [InlineData("evsatix://profile?url=http%3A%2F%2Fc.example&idp=local", DisplayMessages.InvalidControllerUrl)]
    [InlineData("https://c.example/?name=no-identity-provider", DisplayMessages.InvalidControllerUrl)]
    [InlineData("https://c.example/?idp=local&fingerprint=abc", DisplayMessages.InvalidControllerUrl)]
    [InlineData("https://c.example/?idp=local&fingerprint=" + Admin, DisplayMessages.ProfilesControlledByAdmin)]
    public void AProfileUrlIsRefusedWithItsReason(string url, string reason) =>
        Assert.Equal(reason, Assert.Throws<UrlException>(() => UrlFormatter.ValidateControllerUrl(url, [Admin], out _)).UserFriendlyError);

    private const string Admin = "00000000000000000000000000000000000000000000000000000000000000aa";

    [Fact]
    public void ATimerMadeInactiveAfterARestartIsDueAtOnce()
    {
        var timer = new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive);
        timer.RestartTimer(new Time(10));
        Assert.False(timer.HasTimedOut(new Time(10.5)));
        timer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
        Assert.True(timer.HasTimedOut(new Time(10.5)));
    }

    [Fact]
    public async Task ATrustedDnsSuffixSuspendsOnceAndLeavingItResumes()
    {
        string[] suffixes = ["office.corp.example"];
        var tokens = Fake<ITokenProvider>.Create(name => name == "get_AuthorizationData" ? new AuthorizationData { TrustedNetworkCheckDnsSuffix = "corp.example" } : null);
        var system = Fake<ISystemInformationProvider>.Create(name => name == "GetFilteredDnsSuffixes" ? suffixes : NetworkInterface.GetAllNetworkInterfaces());
        var logic = new DeviceNetworkLogic(tokens, new SiteStatusProvider(tokens, Fake<ICertificateProvider>.Create(_ => null)), system);
        var events = new List<string>();
        logic.OnSuspendAsync += () => Task.Run(() => events.Add("suspend"));
        logic.OnResume += () => events.Add("resume");
        logic.Initialize();

        await logic.ProcessAsync(new Time(100));
        await logic.ProcessAsync(new Time(131));
        suffixes = [];
        await logic.ProcessAsync(new Time(140));
        await logic.ProcessAsync(new Time(162));
        logic.Dispose();
        Assert.Equal(["suspend", "resume"], events);
    }

    /// <summary>
    /// An interface whose members answer by name (value types their default).
    /// </summary>
    public class Fake<T> : DispatchProxy
    {
        private Func<string, object> _answer;

        public static T Create(Func<string, object> answer)
        {
            var fake = DispatchProxy.Create<T, Fake<T>>();
            ((Fake<T>)(object)fake)._answer = answer;
            return fake;
        }

        protected override object Invoke(MethodInfo method, object[] args) =>
            method.Name.StartsWith("add_") || method.Name.StartsWith("remove_") ? null :
            _answer(method.Name) ?? (method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null);
    }
}
