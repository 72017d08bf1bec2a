using System;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

public interface IDeviceClaimsTokenConsumer
{
    /// <summary>
    /// Null while no device claims were collected.
    /// </summary>
    DeviceClaimsToken DeviceClaimsToken { get; }

    event Action<DeviceClaimsToken> DeviceClaimsUpdated;
}
