/*
 * Attaches a callback to the static NetworkChange.NetworkAddressChanged event and detaches it on
 * Dispose. The wrapping lambda is stored because removal needs the same delegate instance.
 * _subscribed records whether the add succeeded, so Dispose removes only a handler that was added.
 * Failures on either side are logged as warnings, not thrown.
 */
using System;
using System.Net.NetworkInformation;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class NetworkChangeSubscription : INetworkChangeSubscription
{
    private readonly NetworkAddressChangedEventHandler _handler;
    private readonly bool _subscribed;

    public NetworkChangeSubscription(Action onChangeReset)
    {
        _handler = (sender, args) => onChangeReset?.Invoke();
        try
        {
            NetworkChange.NetworkAddressChanged += _handler;
            _subscribed = true;
        }
        catch (NetworkInformationException ex)
        {
            Log.Warn($"Failed to add network address change listener: {ex.GetMessage()}");
        }
    }

    public void Dispose()
    {
        if (!_subscribed) return;
        try
        {
            NetworkChange.NetworkAddressChanged -= _handler;
        }
        catch (NetworkInformationException ex)
        {
            Log.Warn($"Failed to remove network address change listener: {ex.GetMessage()}");
        }
    }
}
