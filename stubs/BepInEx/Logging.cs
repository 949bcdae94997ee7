// Stand-in for BepInEx's logging (not the real BepInEx): a log source that writes to the console.
using System;

namespace BepInEx.Logging;

public class ManualLogSource
{
    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void LogInfo(object data) => Write("Info", data);

    public void LogWarning(object data) => Write("Warning", data);

    private void Write(string level, object data)
    {
        Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
