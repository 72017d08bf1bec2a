/*
 * Drives DeviceNetworkLogic with interfaces faked through DispatchProxy, each member answered by
 * its name. It records the suspend and resume events the logic raises as the DNS suffixes change
 * between ticks.
 */
using System.Net.NetworkInformation;
using System.Reflection;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Xunit;

namespace Shared.Tests.Client;

/// <summary>
/// The rules that session control, profiles and settings rest on.
/// </summary>
public class SessionRuleTests
{
    [Fact]
    public async Task ATrustedDnsSuffixSuspendsOnceAndLeavingItResumes()
    {
        string[] suffixes = ["office.corp.example"];
        var tokens = Fake<ITokenProvider>.Create(name => name == "get_AuthorizationData" ? new AuthorizationData { TrustedNetworkCheckDnsSuffix = "corp.example" } : null);
        // The lambda captures the suffixes variable, so reassigning it before a later tick changes
        // the answer. Every other member gets the machine's real network interfaces.
        var system = Fake<ISystemInformationProvider>.Create(name => name == "GetFilteredDnsSuffixes" ? suffixes : NetworkInterface.GetAllNetworkInterfaces());
        var logic = new DeviceNetworkLogic(tokens, new SiteStatusProvider(tokens, Fake<ICertificateProvider>.Create(_ => null)), system);
        var events = new List<string>();
        logic.OnSuspendAsync += () => Task.Run(() => events.Add("suspend"));
        logic.OnResume += () => events.Add("resume");
        logic.Initialize();

        // office.corp.example ends in the trusted corp.example. Two ticks 31 seconds apart must
        // raise one suspend, and once the suffix is gone, two ticks 22 seconds apart must raise
        // one resume.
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

        /// <summary>
        /// Event add and remove accessors do nothing. A null answer becomes the default of a value
        /// return type, such as 0 or false, and null otherwise. Property getters arrive named get_
        /// followed by the property name.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args) =>
            method.Name.StartsWith("add_") || method.Name.StartsWith("remove_") ? null :
            _answer(method.Name) ?? (method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null);
    }
}
