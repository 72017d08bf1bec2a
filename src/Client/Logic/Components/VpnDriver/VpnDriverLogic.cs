/*
 * Drives the VPN driver from a periodic Process call. A retry timer gates each pass. A pass
 * connects the driver when site prerequisites hold, pushes the log level, deploys or closes
 * according to the prerequisites, applies queued site statuses and reports disconnected gateways.
 * Driver events arrive through handlers: site statuses are parked in _updatedSites under a lock on
 * the site status provider and applied on the next pass, while connection, address and idle
 * changes go straight to subscribers. Every driver event is ignored while the session is
 * suspended. Status tells the caller whether more passes are needed.
 */
using Shared.Base.Exceptions;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Communication.Http;
using Shared.Client.Logic.Communication.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Exceptions;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnDriverLogic
{
    public LogicStatus Status { get; private set; }
    /// <summary>
    /// Mirrors the last connection event from the driver, which is separate from
    /// _vpnDriver.Connected. Site updates are dropped while it is false.
    /// </summary>
    private bool _connected;
    private string? _ipV4;
    private string? _ipV6;

    private readonly IVpnDriver _vpnDriver;
    private readonly RetryTimer _vpnDriverReconnectRetryTimer;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly string _debugName;
    /// <summary>
    /// Set on connect and on any global log level change, and cleared once the driver accepted the
    /// current level.
    /// </summary>
    private bool _trySetLogLevel;
    /// <summary>
    /// Becomes true once a pass sees prerequisites fulfilled, so the driver is closed only once
    /// when they later lapse.
    /// </summary>
    private bool _canUnDeploy;
    /// <summary>
    /// Latest full site set from the driver, waiting for the next pass. It is guarded by locking
    /// _siteStatusProvider, and a newer set replaces an older one.
    /// </summary>
    private Sites.Types.Sites? _updatedSites;

    public event VpnDriverSettingsChangedDelegate? OnVpnStatusUpdated;
    public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;

    public delegate void VpnDriverSettingsChangedDelegate(bool connected, string? ipV4, string? ipV6);

    public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

    public VpnDriverLogic(
        IVpnDriver vpnDriver, RetryTimer reconnectRetryTimer, ISiteStatusProvider siteStatusProvider,
        ICertificateProvider certificateProvider)
    {
        Status = LogicStatus.Working;
        _debugName = vpnDriver.DriverName;
        _vpnDriver = vpnDriver;
        _vpnDriverReconnectRetryTimer = reconnectRetryTimer;
        _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
        _siteStatusProvider = siteStatusProvider;
        _certificateProvider = certificateProvider;
        _vpnDriver.OnSiteStatusChanged += HandleOnSiteStatusesChanged;
        _vpnDriver.OnError += HandleError;
        _vpnDriver.OnConnectionChanged += VpnDriverOnConnectionChanged;
        _vpnDriver.OnNetworkIdleStatus += HandleNetworkIdleStatus;
        _siteStatusProvider.OnSiteConfigUpdated += HandleOnSiteConfigUpdated;
        Log.OnLogLevelChanged += HandleLogLevelChanged;
    }

    public void Dispose()
    {
        _vpnDriver.OnSiteStatusChanged -= HandleOnSiteStatusesChanged;
        _vpnDriver.OnError -= HandleError;
        _vpnDriver.OnConnectionChanged -= VpnDriverOnConnectionChanged;
        _vpnDriver.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
        _siteStatusProvider.OnSiteConfigUpdated -= HandleOnSiteConfigUpdated;
        Log.OnLogLevelChanged -= HandleLogLevelChanged;

        Log.Info(_debugName.CreateCallerLog("Closing connection."));
        _vpnDriver.Close();
    }

    public void Process(Time currentTime)
    {
        Status = LogicStatus.Working;
        // Nothing happens until the retry timer expires.
        if (!_vpnDriverReconnectRetryTimer.HasTimedOut(currentTime)) return;

        try
        {
            // The timer is re-armed as Normal before any work, so an exception leaves it active
            // and the pass is retried at the next timeout. ProcessInternal returns true on every
            // path, so only a thrown exception skips the block below.
            _vpnDriverReconnectRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
            if (ProcessInternal())
            {
                // This means that all commands sent to the driver were received by the driver. It is probable
                // at this point that the driver is in sync, or we should at least try to see. It might be possible that
                // after a network switch that the driver is out of sync.
                _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;

                // An out-of-sync driver keeps Status at Working, so the caller keeps calling
                // Process.
                Status = _vpnDriver.OutOfSync ? LogicStatus.Working : LogicStatus.Idle;
            }
        }
        catch (IOException e)
        {
            // IO and RPC failures are only logged; the active timer makes the next timeout retry
            // the pass.
            Log.Error(_debugName.CreateCallerLog($"Connection failed. Reason '{e.Message}'."));
        }
        catch (RpcException e)
        {
            Log.Debug(_debugName.CreateCallerLog($"Unexpected RPC error received. Error '{e.RpcError}'."));
        }
        catch (FormatException e)
        {
            // Format and not-implemented errors are escalated to the caller as API version
            // incompatibility instead of being retried.
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
        catch (NotImplementedException e)
        {
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
    }

    public void LogExtraInfo()
    {
        _vpnDriver.LogExtraInfo();
    }

    private bool ProcessInternal()
    {
        if (!_vpnDriver.Connected)
        {
            // While disconnected with unmet prerequisites, the pass counts as complete without
            // connecting.
            if (!_siteStatusProvider.ArePrerequisitesFulfilled())
            {
                return true;
            }

            Log.Info(_debugName.CreateCallerLog("Connecting."));
            _vpnDriver.Connect();
            // A fresh connection always gets the current log level pushed in the same pass.
            _trySetLogLevel = true;
        }

        if (_trySetLogLevel)
        {
            var level = Log.Level;
            Log.Info(_debugName.CreateCallerLog($"Setting log level to '{level}'."));
            _vpnDriver.SetLogLevel(level);
            // This is cleared only after SetLogLevel succeeds, and only when the level did not
            // change meanwhile. If it throws, the flag stays set and the next pass tries again.
            _trySetLogLevel = Log.Level != level;
        }

        // Checked again after connecting, because prerequisites can lapse between passes.
        if (!_siteStatusProvider.ArePrerequisitesFulfilled())
        {
            // Attempt to synchronize the driver with change of certificates, credentials and suspend.
            if (_canUnDeploy)
            {
                // Close VPN connection.
                Log.Info(_debugName.CreateCallerLog("Closing connection - waiting for prerequisites (re-authenticate || VPN certificate || Suspend)."));
                _vpnDriver.Close();
                _canUnDeploy = false;
            }
        }
        else
        {
            _canUnDeploy = true;

            if (_vpnDriver.Connected)
            {
                // SynchronizeSiteConfig is called only when the provider has a config and the
                // driver reports Connected.
                if (_siteStatusProvider.SiteConfig != null && _vpnDriver.SynchronizeSiteConfig(_siteStatusProvider.SiteConfig))
                {
                    // A new deployment rebuilds the tunnels of every site, so their gateways are
                    // logged in again once the driver reports them connected.
                    _siteStatusProvider.SetAllSitesDisconnected();
                }
            }
        }
        
        // Same lock as the event handlers, so a site update arriving on another thread cannot be
        // lost between the read and the clear.
        lock (_siteStatusProvider)
        {
            if (_updatedSites != null)
            {
                Log.Debug(_debugName.CreateCallerLog("Applying site updates from the driver."));
                _siteStatusProvider.Sites = _updatedSites;
                _updatedSites = null;
            }
        }

        // Disconnected gateways are drained and reported after the queued statuses have been
        // applied.
        var disconnectedGateways = _siteStatusProvider.PopDisconnectedSites();
        if (disconnectedGateways.Count > 0)
        {
            _vpnDriver.GatewayDisconnected(disconnectedGateways);
        }

        return true;
    }

    private void HandleError(VpnErrorCode code, string message)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug("Ignoring driver error because this session is suspended");
            return;
        }

        Log.Warn(_debugName.CreateCallerLog($"Error: '{code}'. Message: {message}"));
        // A rejected client certificate requests a VPN certificate renewal, unless a CA
        // certificate update is already forced; that setting is not overwritten.
        if (code.IsBadClientCertificate() &&
            _certificateProvider.CertificationForceUpdate !=
            CertificationForceUpdate.NextCaCert)
        {
            Log.Info(_debugName.CreateCallerLog($"Rejected the VPN certificate with '{message}'. Will renew it."));
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
        }
    }

    private void HandleNetworkIdleStatus(uint secondsIdle)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug("Ignoring idle timeout update because this session is suspended");
            return;
        }

        OnNetworkIdleStatus?.Invoke(secondsIdle);
    }

    private void HandleOnSiteStatusesChanged(Sites.Types.Sites sites, string? ip4, string? ip6)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug("Ignoring site update because this session is suspended");
            return;
        }

        if (!_connected)
        {
            // Driver is diconnecting.
            Log.Debug("Ignoring site update because driver disconnect is ongoing");
            return;
        }

        var states = string.Join(";", sites.Statuses);
        Log.Debug(_debugName.CreateCallerLog($"Statuses: '{states}'"));

        lock (_siteStatusProvider)
        {
            // Driver returns all sites.
            if (_updatedSites != null)
            {
                // We got new sites update. Ignore this one without applying it.
                // This could happen because driver just disconnected
                Log.Debug("Got new sites updated. Ignoring queued.");
            }
            // The newer set always replaces a queued one; the branch above only logs it.
            _updatedSites = sites;
        }
        _ipV4 = ip4;
        _ipV6 = ip6;
        // Raised outside the lock with the addresses just stored.
        OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
    }

    private void HandleOnSiteConfigUpdated(SiteConfig siteConfig)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug("Ignoring site config update because this session is suspended");
            return;
        }

        // Only switches Status back to Working. The retry timer is not restarted here.
        Status = LogicStatus.Working;
    }

    private void VpnDriverOnConnectionChanged(bool connected)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug("Ignoring driver connection update because this session is suspended");
            return;
        }

        if (!connected)
        {
            lock (_siteStatusProvider)
            {
                // On disconnect, queued statuses are discarded and every site is marked
                // disconnected under the same lock, so a stale update is not applied later.
                _updatedSites = null;
                _siteStatusProvider.SetAllSitesDisconnected();
            }
        }

        _connected = connected;
        OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
    }

    private void HandleLogLevelChanged(LogLevel logLevel)
    {
        // Picked up by the next pass that runs ProcessInternal.
        _trySetLogLevel = true;
    }
}
