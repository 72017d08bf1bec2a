/*
 * Reports the current OS, and any OS that is neither Windows nor macOS counts as Linux.
 */
namespace Shared.Debug
{
    public enum OperatingSystem
    {
        Windows,
        Linux,
        MacOs
    }

    public static class PlatformInformation
    {
        public static OperatingSystem DetectOs()
        {
            // Fully qualified, since this namespace's own OperatingSystem enum hides the system
            // class.
            if (System.OperatingSystem.IsWindows())
            {
                return OperatingSystem.Windows;
            }
            return System.OperatingSystem.IsMacOS() ? OperatingSystem.MacOs : OperatingSystem.Linux;
        }
    }
}
