/*
 * Message with an optional numeric code that defaults to 0. ToString returns an empty string for a
 * null message.
 */
namespace Shared.Client.Logic.Components.Ui.Types;

public class ErrorMessage
{
    public ErrorMessage(string message, int code = 0)
    {
        Message = message;
        Code = code;
    }

    public string Message { get; }
    public int Code { get; }

    public override string ToString()
    {
        return string.IsNullOrEmpty(Message) ? "" : Message;
    }
}
