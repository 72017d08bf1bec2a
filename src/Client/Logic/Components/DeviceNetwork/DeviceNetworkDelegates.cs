namespace Shared.Client.Logic.Components.DeviceNetwork
{
    /// <summary>
    /// The device left a trusted network, so suspended connections may resume.
    /// </summary>
    public delegate void Resume();

    /// <summary>
    /// The device's usable IP addresses changed.
    /// </summary>
    public delegate void IpAddressChange();
}
