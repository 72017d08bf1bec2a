/*
 * User action asking for a credentials password, holding the remedy properties and the password
 * that was entered.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCredentialsAction : UserAction
{
    public override string Type => "enterPasswordCredentials";

    public EnterPasswordCredentialsAction(string id, string message, RemedyProperties remedyProperties, string groupId)
        : base(id, message, remedyProperties?.Name, groupId) => RemedyProperties = remedyProperties;

    public RemedyProperties RemedyProperties { get; }
    public string Password { set; get; }

    public override string ToString()
    {
        // The password is masked: any non-empty value prints as ***, while null or empty prints
        // nothing.
        return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: {(string.IsNullOrEmpty(Password) ? "" : "***")}";
    }
}
