/*
 * Checks that loading the plug-in writes a config with exactly the expected sections and stamps,
 * and that Harmony holds patches owned by the plug-in on every game method it depends on.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace CyreRa.Tests;

[Collection("Game")]
public class LoadingTests
{
    private readonly GameFixture m_game;

    public LoadingTests(GameFixture game)
    {
        m_game = game;
    }

    [Fact]
    public void LoadingWritesEverySettingAndPatchesTheGame()
    {
        string[] lines = File.ReadAllLines(GameFixture.ConfigPath(m_game.ConfigFolder));
        string[] sections = lines.Where(l => l.StartsWith('[')).ToArray();
        string[] expected = new[] { "1 - Riding", "2 - Ramming", "3 - Balance", "4 - Fuel", "5 - Wear", "6 - Sled", "9 - Debug", "Internal" }
            .Concat(HoverLogVariant.All.Select(v => "Log - " + v.Name)).Select(s => $"[{s}]").ToArray();
        // Sorted ordinally and compared as a whole, so a missing, extra or duplicated section
        // fails as well as a wrong name.
        Assert.Equal(expected.OrderBy(s => s, System.StringComparer.Ordinal), sections);
        Assert.Contains("Balance Version = 6", lines);
        Assert.Contains("Reload Config From Disk = false", lines);

        // Only methods whose patch owners include the plug-in's GUID count, so patches from other
        // Harmony instances are ignored.
        string[] patched = Harmony.GetAllPatchedMethods()
            .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(CyreRaPlugin.PluginGUID))
            .Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();
        // Subset lets the plug-in patch more methods than listed; it fails only when one of these
        // is missing.
        Assert.Subset(patched.ToHashSet(), new[] { "ObjectDB.Awake", "ZNetScene.Awake", "ZNetScene.CreateObject", "Player.SetControls",
            "Player.UpdateAttackBowDraw", "Player.IsAttached", "Attack.FireProjectileBurst", "Attack.DoMeleeAttack", "Projectile.FixedUpdate",
            "Projectile.Update", "Character.CanMove", "Player.HaveRequirements", "Player.ConsumeResources", "Player.CheckCanRemovePiece",
            "Player.TeleportTo", "Player.UpdateTeleport", "Player.UpdateAttach", "Player.UpdateHover", "Vagon.InUse" }.ToHashSet());
    }
}
