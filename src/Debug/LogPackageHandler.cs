using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Utility;
using Shared.Utility.Json;

namespace Shared.Debug
{
    /// <summary>
    /// Packs the log folder and the extra info into one zip file. The extra info is what the
    /// OnSaveLogs handler writes into the folder it is given (entitlements, VPN driver info); the
    /// object it returns (the app shortcuts) is added as JSON.
    /// </summary>
    public class LogPackageHandler
    {
        public const string ExtraStateFileName = "state.json";

        public event Func<string, object> OnSaveLogs;

        /// <summary>
        /// Returns the path of the zip file; the caller owns it.
        /// </summary>
        public Task<string> SaveLogsAsync()
        {
            return Task.Run(() =>
            {
                var extraInfoFolder = Filesystem.CreateTempDirectory();
                try
                {
                    var extraState = OnSaveLogs?.Invoke(extraInfoFolder);
                    if (extraState != null)
                    {
                        File.WriteAllText(Path.Combine(extraInfoFolder, ExtraStateFileName),
                            Serializer.ToJson(extraState, Serializer.IndentedJson));
                    }

                    var zipPath = Filesystem.CreateTempZipFromPaths(new[]
                    {
                        (Log.Folder, "logs"),
                        (extraInfoFolder, "extra")
                    });
                    Log.Info($"Logs saved to '{zipPath}'.");
                    return zipPath;
                }
                finally
                {
                    Filesystem.RemoveFolder(extraInfoFolder);
                }
            });
        }
    }
}
