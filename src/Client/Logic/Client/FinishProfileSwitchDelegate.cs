namespace Shared.Client.Logic.Client;

/// <summary>
/// Raised when a profile switch (or a logout of the current profile) has finished.
/// </summary>
public delegate void FinishProfileSwitchDelegate();
