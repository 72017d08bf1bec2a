using System;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user to apply the profile configuration a collective sent. Accepting starts applying
/// it (the setup logic does so on its next tick); there is one such action at a time.
/// </summary>
public class ProfileConfigurationUpdateAction : UserAction
{
    public const string FixedId = "profile-configuration-update";

    public override string Type => "profileConfigurationUpdate";

    public ProfileConfigurationUpdateAction(Func<Task> applyProfileConfiguration)
        : base(FixedId, "Your administrator has changed the profiles. Apply the changes now?", null, null)
    {
        OnUserInputAsync += () =>
        {
            _ = applyProfileConfiguration();
            return Task.CompletedTask;
        };
    }
}
