/*
 * Checks config migration and refresh: an old file stamped with an earlier balance version is
 * reset only where a later rebalance applies, the reload button rereads the file, and a recipe or
 * station change updates the built piece. LoadOldFile loads the plug-in on a temporary folder and
 * always reloads it on the run's own config afterwards, so later tests see the usual settings.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace CyreRa.Tests;

[Collection("Game")]
public class SettingsTests : GameTest
{
    private readonly GameFixture m_game;

    public SettingsTests(GameFixture game)
    {
        m_game = game;
    }

    // Loads the plug-in on a config file with these lines, then goes back to the run's own config.
    private void LoadOldFile(string text, Action check)
    {
        // A fresh folder on each call keeps the files of different cases apart.
        string folder = Path.Combine(m_game.ConfigFolder, "old-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(GameFixture.ConfigPath(folder), text);
        try
        {
            GameFixture.LoadPlugin(folder);
            check();
            // Every migrated file is rewritten with the current stamp 6.
            Assert.Contains("Balance Version = 6", File.ReadAllLines(GameFixture.ConfigPath(folder)));
        }
        finally
        {
            GameFixture.LoadPlugin(m_game.ConfigFolder);
        }
    }

    /// <summary>
    /// The stamp goes into Internal's Balance Version; the other lines are edited values that each
    /// rebalance either keeps or resets.
    /// </summary>
    private static string OldFile(int stamp) => $@"
[1 - Riding]
Riding Pose = LieDown
Model = BuildPiece
[3 - Balance]
Fish Quality Required = 50
[6 - Sled]
Team Animals = Wolf:8.5:180,Hare:10.5:60
[Internal]
Balance Version = {stamp}
[Log - Hover Log]
Load Capacity = 999
Top Speed = 20
Recipe = Wood:1
[Log - Core Wood Battering Log]
Acceleration = 1
Ram Damage = 1
[Log - Hover Perch]
Recipe = Fish1:2
";

    [Fact]
    public void AnOldFileIsBroughtUpToTheCurrentBalance()
    {
        LoadOldFile(OldFile(3), () =>
        {
            HoverLogVariant log = HoverLogVariant.Get("Wood");
            Assert.Equal(RiderPose.Surf, CyreRaPlugin.Pose.Value);
            Assert.Equal(ModelStyle.RawWood, CyreRaPlugin.Model.Value);
            // Stamp 3 resets the load capacity to 210 but keeps the edited top speed of 20.
            Assert.Equal(210f, log.LoadCapacityCfg.Value);
            Assert.Equal(20f, log.MaxSpeedCfg.Value);
            // Each sled animal gains two more fields: 1 and 0.6 for the wolf, 1.1 and 0.4 for the
            // hare.
            Assert.Equal("Wolf:8.5:180:1:0.6,Hare:10.5:60:1.1:0.4", CyreRaPlugin.SledAnimals.Value);
        });
    }

    // Each rebalance resets only configs stamped before it; version 6 keeps every edit, in range.
    [Theory]
    [InlineData(1, true, true, true, true)]
    [InlineData(2, false, true, true, true)]
    [InlineData(4, false, false, false, true)]
    [InlineData(6, false, false, false, false)]
    public void EachRebalanceResetsOnlyOlderConfigs(int stamp, bool speeds, bool recipes, bool loads, bool v5)
    {
        // Stamp 1 resets everything listed, 2 keeps speeds, 4 keeps all but the pose and ram
        // stats, 6 keeps all; the model goes back to RawWood below 6, the Fish1 recipe is kept at
        // every stamp, and fish quality 50 always comes out as 10.
        LoadOldFile(OldFile(stamp), () =>
        {
            HoverLogVariant log = HoverLogVariant.Get("Wood"), ram = HoverLogVariant.Get("RoundLog");
            Assert.Equal(speeds ? 7f : 20f, log.MaxSpeedCfg.Value);
            Assert.Equal(recipes ? log.Recipe : "Wood:1", log.RecipeCfg.Value);
            Assert.Equal("Fish1:2", HoverLogVariant.Get("Fish1").RecipeCfg.Value);
            Assert.Equal(loads ? 210f : 999f, log.LoadCapacityCfg.Value);
            Assert.Equal(v5 ? RiderPose.Surf : RiderPose.LieDown, CyreRaPlugin.Pose.Value);
            Assert.Equal(v5 ? (6f, 90f) : (1f, 1f), (ram.AccelerationCfg.Value, ram.RamDamageCfg.Value));
            Assert.Equal(stamp < 6 ? ModelStyle.RawWood : ModelStyle.BuildPiece, CyreRaPlugin.Model.Value);
            Assert.Equal(10, CyreRaPlugin.FishQuality.Value);
        });
    }

    [Fact]
    public void TheReloadButtonReadsTheFileAgain()
    {
        ConfigFile config = CyreRaPlugin.Steering.ConfigFile;
        Set(CyreRaPlugin.Steering, SteeringMode.Camera);
        Set(CyreRaPlugin.FuelCapacity, 20);
        string path = config.ConfigFilePath;
        // The file is edited directly, so only a reread can pick up Keys and 35.
        File.WriteAllText(path, File.ReadAllText(path).Replace("Steering = Camera", "Steering = Keys").Replace("Fuel Capacity = 20", "Fuel Capacity = 35"));

        ConfigEntryBase reload = config["1 - Riding", "Reload Config From Disk"];
        // The drawer sees Reload now as clicked; finally clears it so later drawers aren't
        // triggered.
        GUILayout.clickedButton = "Reload now";
        try
        {
            DrawerOf(reload)(reload);
        }
        finally
        {
            GUILayout.clickedButton = null;
        }

        Assert.Equal(SteeringMode.Keys, CyreRaPlugin.Steering.Value);
        Assert.Equal(35, CyreRaPlugin.FuelCapacity.Value);
        Assert.Contains("[Info   :CyreRa] Config reloaded from disk.", GameFixture.Log);
    }

    [Fact]
    public void ASettingChangeRefreshesThePieces()
    {
        HoverLogVariant log = HoverLogVariant.Get("Wood");
        Piece piece = HoverLogPrefabs.PrefabFor("Wood").GetComponent<Piece>();
        Set(log.RecipeCfg, "Wood:5,Resin:2");
        // Changing the recipe setting rebuilds the piece's requirements in the given order.
        Assert.Equal(new[] { ("Wood", 5), ("Resin", 2) }, piece.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        Set(log.StationLevelCfg, 3);
        Assert.Contains("station level 3", piece.m_description);
    }
}
