using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface IDeviceClaimsHandler
{
    DeviceClaimsToken DeviceClaimsToken { get; }

    /// <summary>
    /// Collects the on-demand claims (downloading the trusted scripts that are missing or changed
    /// through downloadFunction) and renews the device claims token when they changed.
    /// </summary>
    Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction);

    void CleanUp();
}
