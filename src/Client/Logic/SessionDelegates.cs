using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic;

/// <summary>
/// Asks the session to sign out, removing the stored credentials when removeCredentials is set.
/// </summary>
public delegate void LogoutDelegate(bool removeCredentials, ErrorMessage errorMessage);

/// <summary>
/// Asks for the selected profile to be chosen again; true when a new selection was started.
/// </summary>
public delegate bool RefreshSelectedProfileDelegate();
