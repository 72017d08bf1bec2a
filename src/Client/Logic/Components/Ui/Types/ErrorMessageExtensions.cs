/*
 * Null-safe check in which a null object, a null message or an empty message all count as no
 * error.
 */
namespace Shared.Client.Logic.Components.Ui.Types;

public static class ErrorMessageExtensions
{
    public static bool HasError(this ErrorMessage errorMessage)
    {
        return !string.IsNullOrEmpty(errorMessage?.Message);
    }
}
