namespace Shared.Base.Utility
{
    /// <summary>
    /// A setting the controller may force on or off, or leave to the user.
    /// </summary>
    public enum Toggle
    {
        Undefined,
        Enabled,
        Disabled
    }
}
