namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// What the UI shows about a session. Idle (0) also stands for "no session".
    /// </summary>
    public enum ConnectionStatus
    {
        Idle,
        Connecting,
        Connected,
        Disconnecting
    }

    public static class ConnectionStatusExtensions
    {
        /// <summary>
        /// Signed in: connecting to the sites or connected.
        /// </summary>
        public static bool IsLoggedIn(this ConnectionStatus status) =>
            status is ConnectionStatus.Connecting or ConnectionStatus.Connected;

        public static bool IsDisconnected(this ConnectionStatus status) => !status.IsLoggedIn();
    }
}
