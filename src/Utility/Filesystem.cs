/*
 * Filesystem helpers that watch for reparse points such as symbolic links and junctions: they
 * remove or refuse a link destination before creating, copying or deleting, and in most paths they
 * log failures instead of throwing. IsLink is the shared check. RemoveFolder and the private
 * RemoveFilesInFolder call each other to empty a tree. The zip helpers collect files and folders
 * into a temp archive under labelled entries. Version-named folders can be ranked, and temp
 * folders are created with a random GUID suffix.
 */
using Shared.Debug;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;

namespace Shared.Utility
{
    public static class Filesystem
    {
        /// <summary>
        /// A path is a link when its attributes carry ReparsePoint; a missing path raises an
        /// IOException subtype and counts as not a link. With checkParent the containing folder is
        /// checked as well, one level up only.
        /// </summary>
        public static bool IsLink(string path, bool checkParent = false)
        {
            var isLink = false;
            try
            {
                var fi = File.GetAttributes(path);
                isLink = (fi & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
            }
            catch (IOException)
            {
            }
            // The parent is checked even when the path itself does not exist yet, which is the
            // usual case for a copy destination.
            if (!isLink && checkParent)
            {
                isLink = IsLink(new FileInfo(path).Directory.FullName);
            }
            return isLink;
        }

        /// <summary>
        /// Tries a file delete and then a non-recursive directory delete, so either kind of link at
        /// the path is removed, while a real non-empty directory survives the second call. Every
        /// error is ignored.
        /// </summary>
        public static void RemoveLinkMaybe(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
                // do nothing
            }
            try
            {
                Directory.Delete(path);
            }
            catch
            {
                // do nothing
            }
        }

        /// <summary>
        /// Leaves a real directory at path. A link is removed first, then any file of the same
        /// name, and if a link is still found afterwards an IOException is thrown.
        /// </summary>
        public static void CreateDirectory(string path)
        {
            if (IsLink(path))
            {
                RemoveLinkMaybe(path);
            }

            // Sometimes we have a FILE named 1.0.0.ABC
            if (File.Exists(path))
            {
                File.Delete(path);
            }


            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);

            }
            if (IsLink(path))
            {
                throw new IOException("Error creating dir: destination exists and is a junction");
            }
        }


        /// <summary>
        /// Recursively copies the tree and overwrites existing files. The whole target is skipped
        /// when it is a link, and a file that fails to copy is logged while the rest continue.
        /// </summary>
        public static void CopyFiles(string sourceDir, string targetDir)
        {
            if (IsLink(targetDir))
            {
                Log.Dump("Error creating dir: destination exists and is a junction");
                return;
            }

            try
            {
                Directory.CreateDirectory(targetDir);
            }
            catch (Exception ex)
            {
                Log.Dump($"Error creating dir '{ex.Message}'");
                return;
            }

            foreach (var file in Directory.GetFiles(sourceDir))
            {
                try
                {
                    File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
                }
                catch (Exception ex)
                {
                    Log.Dump($"Error copying file '{ex.Message}'");
                }
            }

            foreach (var directory in Directory.GetDirectories(sourceDir))
            {
                var directoryName = Path.GetFileName(directory);
                if (!string.IsNullOrEmpty(directoryName))
                {
                    CopyFiles(directory, Path.Combine(targetDir, directoryName));
                }
            }
        }

        /// <summary>
        /// The copy does not overwrite, so an existing newPath fails and returns false, and a link
        /// at newPath or at its folder is refused before copying. The result is true only when the
        /// copy's length equals expectedSize.
        /// </summary>
        public static bool CopyAndVerifySize(string path, string newPath, long expectedSize)
        {
            if (IsLink(newPath, true))
            {
                Log.Warn("Copy failure. Reason: destination dir/file is a junction");
                return false;
            }
            try
            {
                File.Copy(path, newPath);
            }
            catch (Exception ex)
            {
                Log.Warn($"Copy failure. Reason: '{ex.Message}.'");
                return false;
            }
            try
            {
                var newSize = new FileInfo(newPath).Length;
                var sameSize = newSize == expectedSize;
                if (!sameSize)
                {
                    Log.Warn($"Invalid file size of copied installer. Was '{expectedSize}' but got '{newSize}'");
                }
                return sameSize;
            }
            catch (Exception ex)
            {
                Log.Warn($"File info failure. Reason: '{ex.Message}.'");
                return false;
            }
        }

        /// <summary>
        /// A missing file and a failed delete are both only logged at debug level.
        /// </summary>
        public static void RemoveFileIfExists(string path)
        {
            if (!File.Exists(path))
            {
                Log.Debug($"Could not locate file in '{path}'.");
                return;
            }

            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                Log.Debug($"Could not remove file '{path}'. Reason: '{ex.Message}'.");
            }
        }

        /// <summary>
        /// Errors from opening or listing the folder end in false instead of an exception, and file
        /// errors are not logged here.
        /// </summary>
        public static bool RemoveFilesInFolder(string folderName)
        {
            try
            {
                var di = new DirectoryInfo(folderName);
                return RemoveFilesInFolder(di);
            }
            catch (Exception ex)
            {
                Log.Debug($"Could not remove target directory '{folderName}' with reason: '{ex.Message}'");
            }
            return false;
        }

        /// <summary>
        /// Empties the folder first and then deletes it recursively. The result is false if either
        /// step failed, even when the second step removed what the first left behind.
        /// </summary>
        public static bool RemoveFolder(string folderName, bool logFileErrors = false)
        {
            var di = new DirectoryInfo(folderName);
            var result = RemoveFilesInFolder(di, logFileErrors);
            try
            {
                di.Delete(true);
            }
            catch (Exception ex)
            {
                result = false;
                if (logFileErrors)
                {
                    Log.Debug($"Could not remove target directory '{di.Name}' with reason: '{ex.Message}'");
                }
            }
            return result;
        }

        /// <summary>
        /// Returns false for a missing folder, and true for a link without touching what it points
        /// to. Otherwise files are deleted one by one and every subfolder goes through
        /// RemoveFolder, whose logFileErrors stays false, so nested failures are not logged.
        /// </summary>
        private static bool RemoveFilesInFolder(DirectoryInfo dirInfo, bool logFileErrors = false)
        {
            if (!dirInfo.Exists)
            {
                return false;
            }
            if (IsLink(dirInfo.FullName))
            {
                return true;
            }
            var result = true;
            foreach (var fileInfo in dirInfo.GetFiles())
            {
                try
                {
                    fileInfo.Delete();
                }
                catch (Exception ex)
                {
                    result = false;
                    if (logFileErrors)
                    {
                        Log.Debug($"Could not remove file {fileInfo.Name} with reason {ex.Message}");
                    }
                }
            }
            foreach (var subDir in dirInfo.GetDirectories())
            {
                // Every subdirectory is removed, also after an earlier failure.
                result = RemoveFolder(subDir.FullName) && result;
                try
                {
                    // The recursive call above already deleted the directory when it succeeded.
                    if (Directory.Exists(subDir.FullName))
                    {
                        subDir.Delete();
                    }
                }
                catch (Exception ex)
                {
                    result = false;
                    if (logFileErrors)
                    {
                        Log.Debug($"Could not remove directory {subDir.Name} with reason {ex.Message}");
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Picks the folder whose name parses as the highest System.Version, compared numerically,
        /// so "1.10" beats "1.9". Names that do not parse are skipped, null is returned when none
        /// parse, and on equal versions the first folder wins. The first parsed version replaces
        /// the null start because any Version compares greater than null.
        /// </summary>
        public static DirectoryInfo GetMaxVersionInDirs(IEnumerable<DirectoryInfo> directories)
        {
            System.Version maxVersion = null;
            DirectoryInfo maxDirInfo = null;
            foreach (var directory in directories)
            {
                if (System.Version.TryParse(directory.Name, out System.Version version) && version > maxVersion)
                {
                    maxVersion = version;
                    maxDirInfo = directory;
                }
            }
            return maxDirInfo;
        }

        /// <summary>
        /// GetTempPath ends with a separator, so plain concatenation yields a new folder inside the
        /// temp directory, and its full path is returned.
        /// </summary>
        public static string CreateTempDirectory()
        {
            var logPath = Path.GetTempPath() + "evsatix_" + Guid.NewGuid();
            var info = Directory.CreateDirectory(logPath);
            return info.FullName;
        }

        /// <summary>
        /// Each existing path is added as label/filename entries, with a folder contributing only
        /// its top-level files, and missing paths are logged and skipped. The path is returned only
        /// after the using blocks close the archive, so the zip is fully written when the caller
        /// receives it.
        /// </summary>
        public static string CreateTempZipFromPaths(IEnumerable<(string PathToZip, string Label)> paths)
        {
            var archivePath = Path.GetTempPath() + "evsatix_logs_" + Guid.NewGuid() + ".zip";
            using (var uiZipStream = new FileStream(archivePath, FileMode.Create))
            using (var archive = new ZipArchive(uiZipStream, ZipArchiveMode.Create))
            {
                foreach(var (path, label) in paths)
                {
                    try
                    {
                        if (Directory.Exists(path))
                        {
                            AddDirectoryToZip(archive, path, label);
                        }
                        else if (File.Exists(path))
                        {
                            AddFileToZip(archive, path, label);
                        }
                        else
                        {
                            Log.Info($"{path} does not exist and will not be included in log archive");
                        }
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        // An access error on one path is logged, and the remaining paths are still
                        // archived.
                        Log.Error($"Failed to zip: {path}. {e.Message}");
                    }
                }
                return archivePath;
            }
        }


        private static void AddDirectoryToZip(ZipArchive archive, string directory, string label)
        {
            foreach (var file in Directory.GetFiles(directory))
            {
                AddFileToZip(archive, file, label);
            }
        }

        [SuppressMessage("Security", "CA5839:Use SafeHandles.", Justification = "Ref. https://docs.microsoft.com/en-us/dotnet/standard/native-interop/safe-handles")]
        private static void AddFileToZip(ZipArchive archive, string file, string label)
        {
            try
            {
                var fileName = Path.GetFileName(file);

                var newEntry = archive.CreateEntry($"{label}/{fileName}");
                //Modify the entry so that it is using the desired Last Write Time and default 664 rules
                newEntry.LastWriteTime = File.GetLastWriteTime(file);
                // Unix permission bits live in the upper 16 bits of the zip external attributes;
                // the string is parsed as octal.
                newEntry.ExternalAttributes |= (Convert.ToInt32("664",8)) << 16;

                // FileShare.ReadWrite lets files that another process still holds open for writing
                // be read.
                using (var inputStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var newEntryStream = newEntry.Open())
                {
                    inputStream.CopyTo(newEntryStream);
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to add '{file}' to log archive: {ex.Message}");
            }
        }
    }
}
