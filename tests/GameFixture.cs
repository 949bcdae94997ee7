using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyreRa.Tests;

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameFixture>
{
}

// One loaded plug-in and one woken game for the whole run, with the console captured as the log.
public sealed class GameFixture
{
    private static readonly StringWriter s_log = new();

    public GameFixture()
    {
        Console.SetOut(s_log);
        ConfigFolder = Path.Combine(Path.GetTempPath(), "cyrera-tests-" + Guid.NewGuid().ToString("N"));
        LoadPlugin(ConfigFolder);
        Content.Create();
        Frame.Step();
        StartupLog = Log;
    }

    public string ConfigFolder { get; }

    // What loading the plug-in and waking the game logged.
    public string StartupLog { get; }

    public static string ConfigPath(string folder) => Path.Combine(folder, CyreRaPlugin.PluginGUID + ".cfg");

    public static string Log => s_log.ToString();

    public static void ClearLog() => s_log.GetStringBuilder().Clear();

    // A fresh loader call; the earlier load's patches are undone first.
    public static CyreRaPlugin LoadPlugin(string folder)
    {
        new Harmony(CyreRaPlugin.PluginGUID).UnpatchAll(CyreRaPlugin.PluginGUID);
        Paths.ConfigPath = folder;
        return (CyreRaPlugin)Chainloader.LoadPlugin(typeof(CyreRaPlugin));
    }
}
