/*
 * Stores the approval callback and hands that same callback to every
 * ProfileConfigurationUpdateAction that CreateUserAction builds.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// A collective's profile configuration waits for the user's approval.
/// </summary>
public class ProfileConfigurationUpdateConsumable : IConsumable
{
    private readonly Func<Task> _applyProfileConfiguration;

    public ProfileConfigurationUpdateConsumable(Func<Task> applyProfileConfiguration)
    {
        _applyProfileConfiguration = applyProfileConfiguration;
    }

    public IUserAction CreateUserAction() => new ProfileConfigurationUpdateAction(_applyProfileConfiguration);
}
