using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// The session of one profile: its sign-in, connection and user actions.
    /// </summary>
    public interface ISessionLogic : IAsyncDisposable
    {
        Profile Profile { get; }

        IActionCenter ActionCenter { get; }

        SessionDetailsHandler SessionDetailsHandler { get; }

        ConnectionStatus ConnectionStatus { get; }

        ControllerDefinedClientSettings ClientSettings { get; }

        string HelpUrl { get; }

        bool IsSuspended { get; }

        /// <summary>
        /// When the profile's controller was last found unavailable.
        /// </summary>
        DateTimeOffset UnavailableAt { get; set; }

        Task ProcessAsync(Time currentTime);

        Task SuspendAsync(bool suspendVpn = false);

        void Resume();

        void Logout(bool removeCredentials, ErrorMessage errorMessage = null);

        /// <summary>
        /// True when the controller answers, false when it doesn't, null when that can't be told.
        /// </summary>
        Task<bool?> IsControllerReachable(CancellationToken cancellationToken);

        Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime);

        void ResetAllSitesDownTimeStamp();

        void PortalBannerShown();

        Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration);

        Task AbortPendingUserActionsAsync(Type type);

        bool IsLicenseExpiredErrorMessage();

        void ClearLoginErrorMessage();

        void LogExtraInfo(string systemTempDir);
    }
}
