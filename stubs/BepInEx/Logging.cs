// Stand-in for BepInEx.Logging (BepInEx.dll): log sources whose lines go to the console
// (standard output) and to <BepInEx root>/LogOutput.log. Own code.
using System;
using System.IO;
using System.Text;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) { Logger.Write(level, SourceName, data); }
        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }

    public static class Logger
    {
        static readonly object Gate = new object();
        static StreamWriter _disk;

        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }

        /// <summary>Lines written from now on go to a new LogOutput.log in the current BepInEx root.</summary>
        internal static void ReopenDiskLog()
        {
            lock (Gate)
            {
                _disk?.Dispose();
                _disk = null;
            }
        }

        // One line per call, "[Info   :ValheimDiscordRelay] text"; any thread may log.
        internal static void Write(LogLevel level, string source, object data)
        {
            string line = $"[{level,-7}:{source,10}] {data}";
            lock (Gate)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
                try
                {
                    if (_disk == null)
                    {
                        Directory.CreateDirectory(Paths.BepInExRootPath);
                        var stream = new FileStream(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                        _disk = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                    }
                    _disk.WriteLine(line);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // The console still has the line; a locked or missing folder must not stop the game.
                }
            }
        }
    }
}
