using System;
using System.IO;
using Shared.Utility.Json;

namespace Shared.Client.App.Configuration;

/// <summary>
/// Reads and writes one object as a JSON file; a missing or unreadable file reads as a new object.
/// </summary>
internal static class JsonFile
{
    public static T Read<T>(string path) where T : new()
    {
        if (!File.Exists(path))
        {
            return new T();
        }

        try
        {
            return Serializer.ToObject<T>(File.ReadAllText(path)) ?? new T();
        }
        catch (Exception e)
        {
            Debug.Log.Error($"Could not read '{path}': {e.Message}");
            return new T();
        }
    }

    /// <summary>
    /// Writes to a temporary file first and moves it in place, so a crash never leaves half a file.
    /// With ownerOnly set, only the owner may read the file (where the OS has such modes).
    /// </summary>
    public static void Write<T>(string path, T value, bool ownerOnly = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, Serializer.ToJson(value, Serializer.IndentedJson));
        if (ownerOnly && !OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(temporaryPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        File.Move(temporaryPath, path, true);
    }
}
