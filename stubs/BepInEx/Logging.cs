// Stands in for BepInEx.Logging: a named log source writing to the console and BepInEx/LogOutput.log.
namespace BepInEx.Logging;

[Flags]
public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

public class ManualLogSource
{
    static readonly object Gate = new();
    public ManualLogSource(string sourceName) => SourceName = sourceName;
    public string SourceName { get; }

    /// <summary>
    /// Writes straight to the console and LogOutput.log; in BepInEx a source only raises LogEvent,
    /// and listeners do the writing.
    /// </summary>
    public void Log(LogLevel level, object data)
    {
        var line = $"[{level,-7}:{SourceName,10}] {data}";
        lock (Gate)
        {
            Console.WriteLine(line);
            if (Paths.BepInExRootPath is { } root && Directory.Exists(root)) File.AppendAllText(Path.Combine(root, "LogOutput.log"), line + Environment.NewLine);
        }
    }
    public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogMessage(object data) => Log(LogLevel.Message, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);
}
