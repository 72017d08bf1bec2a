using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// One step of the sign-in. StartAsync and ProcessAsync finish when the step has a result: user
/// input to process, the next state, or an error to show with the login form.
/// </summary>
public interface ILoginHandler : IAsyncDisposable
{
    Task<(bool handledSuccessfully, LoginHandlerResult loginResult)> AutoLoginAsync(bool allowAutoLogin);
    Task<LoginHandlerResult> StartAsync();
    Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null);
    Task<LoginHandlerResult> ProcessAsync();
}
