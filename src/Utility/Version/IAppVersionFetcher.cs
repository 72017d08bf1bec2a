namespace Shared.Utility.Version
{
    /// <summary>
    /// Supplies the application's name and version where the entry assembly does not tell them.
    /// </summary>
    public interface IAppVersionFetcher
    {
        ApplicationVersion Version();
    }
}
