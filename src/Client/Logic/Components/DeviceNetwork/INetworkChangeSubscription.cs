using System;

namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>
/// A subscription to the system's network address changes; disposing it ends the subscription.
/// </summary>
public interface INetworkChangeSubscription : IDisposable
{
}
