// Stand-in for BepInEx's plug-in attribute, paths and base plug-in class (not the real BepInEx).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

/// <summary>
/// Stub plug-in types; unlike BepInEx, whose ConfigPath is fixed under its own root, ConfigPath
/// here comes from BEPINEX_CONFIG_PATH and can be set.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }

    public string GUID { get; }

    public string Name { get; }

    public string Version { get; }
}

public static class Paths
{
    public static string ConfigPath { get; set; } = DefaultConfigPath();

    private static string DefaultConfigPath()
    {
        string fromEnvironment = Environment.GetEnvironmentVariable("BEPINEX_CONFIG_PATH");
        return string.IsNullOrEmpty(fromEnvironment) ? "BepInEx/config" : fromEnvironment;
    }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        Logger = new ManualLogSource(info.Name);
    }

    public ConfigFile Config { get; }

    protected ManualLogSource Logger { get; }
}
