namespace Shared.Vpn;

/// <summary>
/// A site's tunnel: Down, Connected (tunnel open, gateway not ready yet) or Up (gateway sent READY).
/// </summary>
public enum VpnSiteStatus
{
    Down,
    Connected,
    Up
}
