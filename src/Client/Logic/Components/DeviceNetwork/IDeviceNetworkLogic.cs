/*
 * Contract for the network watcher: three events, plus Initialize, ProcessAsync and ResetTimeout
 * with empty default bodies. An implementer that declares only the events and Dispose, such as
 * NullDeviceNetworkLogic, therefore does nothing.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork
{
    public interface IDeviceNetworkLogic : IDisposable
    {
        event Func<Task> OnSuspendAsync;
        event Resume OnResume;
        event IpAddressChange OnIpAddressChange;

        // default implementation => no-op
        public void Initialize()
        { }

        // default implementation => no-op
        public Task ProcessAsync(Time currentTime) => Task.CompletedTask;

        // default implementation => no-op
        public void ResetTimeout(int? addSeconds = null)
        { }
    }
}
