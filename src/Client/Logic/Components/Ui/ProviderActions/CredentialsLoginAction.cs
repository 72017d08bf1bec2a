/*
 * Fills a credentials login from the configuration manager's stored credentials and then submits
 * it.
 */
using System.Security;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CredentialsLoginAction : AuthenticationLoginAction
{
    public string Username { get; set; }
    public SecureBytes Password { get; set; }

    public override async Task ServiceResponseAsync(IConfiguratorManager configurationManager)
    {
        // Null credentials leave Username and Password null. RememberMe is forced on and
        // UseStoredCredentials off before submitting.
        var credentials = configurationManager.GetCredentials();
        Username = credentials?.Username;
        Password = credentials?.SecurePassword?.Clone();
        RememberMe = true;
        UseStoredCredentials = false;

        await SubmitAsync();
    }
}
