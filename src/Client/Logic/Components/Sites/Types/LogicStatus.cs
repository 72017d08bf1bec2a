namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// Whether a logic still has work to do on the next tick.
/// </summary>
public enum LogicStatus
{
    Idle,
    Working,
    NotWorking
}
