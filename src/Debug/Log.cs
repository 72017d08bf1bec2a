using System;
using System.IO;

namespace Shared.Debug
{
    /// <summary>
    /// Writes each line to the console and, once a folder is set, to a log file in that folder.
    /// </summary>
    public static class Log
    {
        public const string LogFileName = "client.log";

        private static readonly object WriteLock = new();
        private static LogLevel _level = LogLevel.Info;

        public static event Action<LogLevel> OnLogLevelChanged;

        public static LogLevel Level
        {
            get => _level;
            set
            {
                if (_level == value)
                {
                    return;
                }
                _level = value;
                OnLogLevelChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// The folder that holds the log file; null writes to the console only.
        /// </summary>
        public static string Folder { get; set; }

        public static bool IsDebugEnabled => Level <= LogLevel.Debug;

        public static bool IsTraceEnabled => Level <= LogLevel.Trace;

        public static void Dump(string message) => Write(LogLevel.Dump, message);

        public static void Trace(string message) => Write(LogLevel.Trace, message);

        public static void Debug(string message) => Write(LogLevel.Debug, message);

        public static void Info(string message) => Write(LogLevel.Info, message);

        public static void Warn(string message) => Write(LogLevel.Warn, message);

        public static void Error(string message) => Write(LogLevel.Error, message);

        public static void Fatal(string message) => Write(LogLevel.Fatal, message);

        private static void Write(LogLevel level, string message)
        {
            if (level < Level)
            {
                return;
            }
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] {message}";
            lock (WriteLock)
            {
                Console.Error.WriteLine(line);
                if (Folder == null)
                {
                    return;
                }
                try
                {
                    Directory.CreateDirectory(Folder);
                    File.AppendAllText(Path.Combine(Folder, LogFileName), line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // the console line is enough when the file can't be written
                }
            }
        }
    }
}
