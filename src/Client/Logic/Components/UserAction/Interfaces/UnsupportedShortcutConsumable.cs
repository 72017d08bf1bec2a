using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// An app shortcut from the given source could not be opened.
/// </summary>
public class UnsupportedShortcutConsumable : IConsumable
{
    public UnsupportedShortcutConsumable(string source)
    {
        Source = source;
    }

    public string Source { get; }

    public IUserAction CreateUserAction() => new UnsupportedShortcutAction(Source);
}
