using System;
using System.Collections.Generic;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces;

/// <summary>
/// Keeps the control channel to one gateway of a site logged in and its tokens current.
/// </summary>
public interface IGatewayLogic : IDisposable
{
    string GatewayName { get; }

    bool IsConnected { get; }

    bool NeedsUpdate { get; }

    void Process(Time currentTime);

    void ForceReconnect();

    void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames);
}
