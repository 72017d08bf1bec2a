using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Tells the user that an app shortcut could not be opened on this device.
/// </summary>
public class UnsupportedShortcutAction : UserAction
{
    public override string Type => "unsupportedShortcut";

    public UnsupportedShortcutAction(string source)
        : base(Guid.NewGuid().ToString(), $"The app shortcut from '{source}' cannot be opened on this device.", null, null)
    {
        Source = source;
    }

    public string Source { get; }

    public override string ToString()
    {
        return $"Message: {Message}";
    }
}
