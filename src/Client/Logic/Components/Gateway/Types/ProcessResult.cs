namespace Shared.Client.Logic.Components.Gateway.Types;

/// <summary>
/// Outcome of one gateway processing pass.
/// </summary>
public enum ProcessResult
{
    Success,
    Continue,
    Aborted,
    Failed
}
