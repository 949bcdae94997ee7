// The host's part, and no more: loads CyreRa through the stand-in loader into the stand-in game and
// wakes the game. What the plug-in logs is printed as it goes.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using CyreRa;

Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "cyrera-example", "config");
Console.WriteLine($"Config folder: {Paths.ConfigPath}");
Chainloader.LoadPlugin(typeof(CyreRaPlugin));
Content.Create();
