/*
 * An inert watcher whose events are never raised; it relies on the interface's empty default
 * methods.
 */
using System;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.DeviceNetwork
{
    public class NullDeviceNetworkLogic : IDeviceNetworkLogic
    {
        public event Func<Task> OnSuspendAsync;
        public event Resume OnResume;
        public event IpAddressChange OnIpAddressChange;

        public void Dispose() { }
    }
}
