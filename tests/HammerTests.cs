/*
 * Checks the hover log pieces the plug-in builds on the hammer. It covers one prefab per variant
 * with its name, recipe, station, colliders and tinted icon. It also covers a variant leaving the
 * hammer when disabled, being skipped when its wood item is missing, falling back to the workbench
 * when its station is missing, and recipe parsing. HoverLogPrefabs.Build is run again after each
 * change and once more in finally, so the shared hammer is back as it was for later tests. The
 * last theory builds models outside the cache through the private Create method.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace CyreRa.Tests;

[Collection("Game")]
public class HammerTests : GameTest
{
    /// <summary>
    /// Kept for its StartupLog, which holds what the plug-in logged while loading.
    /// </summary>
    private readonly GameFixture m_game;

    public HammerTests(GameFixture game)
    {
        m_game = game;
    }

    /// <summary>
    /// The hammer's piece table, read fresh from ObjectDB each time.
    /// </summary>
    private static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

    [Fact]
    public void EachLogWithItsWoodIsOnTheHammer()
    {
        // Each of the 20 variants has a prefab named "CyreRa_HoverLog_" plus its key on the
        // hammer. Its recipe is the config string rebuilt as comma-joined "item:amount" pairs, and
        // its station is the one named in its config.
        Assert.Equal(20, HoverLogVariant.All.Count);
        foreach (HoverLogVariant variant in HoverLogVariant.All)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("CyreRa_HoverLog_" + variant.Key);
            Assert.Contains(prefab, Hammer.m_pieces);
            Piece piece = prefab.GetComponent<Piece>();
            Assert.Equal(variant.Name, piece.m_name);
            Assert.Equal(variant.Describe(), piece.m_description);
            Assert.Equal(variant.RecipeCfg.Value, string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
            Assert.Equal(CyreRaPlugin.StationPrefab(variant.StationCfg.Value), piece.m_craftingStation.name);
            Transform frame = prefab.transform.Find("frame");
            Assert.NotNull(frame.GetComponent<CapsuleCollider>());
            Assert.NotNull(frame.Find("deck").GetComponent<BoxCollider>());
            Assert.Same(frame.Find("attach"), prefab.GetComponent<HoverLog>().m_attachPoint);
            // Only the RGB of the icon's first pixel is compared with the tint; alpha is dropped.
            Color pixel = piece.m_icon.texture.GetPixels()[0];
            Assert.Equal(variant.Tint, new Color(pixel.r, pixel.g, pixel.b));
        }
        Assert.Contains("[Info   :CyreRa] Wolf: walk 2, run 9 m/s", m_game.StartupLog);
    }

    [Fact]
    public void ALogThatIsNoLongerBuildableLeavesTheHammer()
    {
        ConfigEntry<bool> buildable = HoverLogVariant.Get("Wood").Enabled;
        // With Wood made unbuildable, a rebuild removes its prefab from the hammer. Re-enabling it
        // and rebuilding in finally puts it back.
        buildable.Value = false;
        try
        {
            HoverLogPrefabs.Build(ObjectDB.instance);
            Assert.DoesNotContain(HoverLogPrefabs.PrefabFor("Wood"), Hammer.m_pieces);
        }
        finally
        {
            buildable.Value = true;
            HoverLogPrefabs.Build(ObjectDB.instance);
        }
    }

    [Fact]
    public void ALogWhoseWoodIsMissingIsSkippedWithAWarning()
    {
        // The prefab is made once, so it is taken out of the plug-in's cache to be made again.
        var made = (Dictionary<string, GameObject>)typeof(HoverLogPrefabs).GetField("s_prefabs", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        GameObject prefab = made["Frostwood"];
        GameObject wood = ObjectDB.instance.GetItemPrefab("Frostwood");
        // Both the cached prefab and the Frostwood item are removed, so Build must try again and
        // find no wood. They are restored in finally before the last rebuild.
        made.Remove("Frostwood");
        ObjectDB.instance.m_items.Remove(wood);
        try
        {
            HoverLogPrefabs.Build(ObjectDB.instance);
            Assert.Null(HoverLogPrefabs.PrefabFor("Frostwood"));
            Assert.Contains("Timberwood Hover Log: item Frostwood isn't in this game version, so this log is skipped.", GameFixture.Log);
        }
        finally
        {
            ObjectDB.instance.m_items.Add(wood);
            made["Frostwood"] = prefab;
            HoverLogPrefabs.Build(ObjectDB.instance);
        }
    }

    [Fact]
    public void ARecipeLeavesOutWhatItCannotRead()
    {
        HoverLogVariant variant = HoverLogVariant.Get("Wood");
        // Of this string, only Wood:10 and TrollHide survive, and TrollHide with no amount counts
        // as 1. Nothing is an unknown item and Resin:x has no whole number, and both are logged.
        // Guck:0 is left out without a message checked here, and the space after each comma
        // doesn't matter.
        Set(variant.RecipeCfg, "Wood:10, Nothing:3, Resin:x, Guck:0, TrollHide");
        Assert.Equal(new[] { ("Wood", 10), ("TrollHide", 1) },
            HoverLogPrefabs.PrefabFor("Wood").GetComponent<Piece>().m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        Assert.Contains("Hover Log recipe: there's no item called 'Nothing', so it's left out.", GameFixture.Log);
        Assert.Contains("Hover Log recipe: 'Resin:x' needs a whole number after the colon.", GameFixture.Log);
    }

    [Fact]
    public void AStationMissingFromTheHammerFallsBackToTheWorkbench()
    {
        // Taking the mage table off the hammer makes the YggdrasilWood log fall back to the
        // workbench with a warning. The table is put back and the hammer rebuilt in finally.
        GameObject galdr = Hammer.m_pieces.Single(p => p.name == "piece_magetable");
        Hammer.m_pieces.Remove(galdr);
        try
        {
            HoverLogPrefabs.Build(ObjectDB.instance);
            Assert.Equal("piece_workbench", HoverLogPrefabs.PrefabFor("YggdrasilWood").GetComponent<Piece>().m_craftingStation.name);
            Assert.Contains("Yggdrasil Hover Log: no crafting station piece_magetable in this game version; using the workbench.", GameFixture.Log);
        }
        finally
        {
            Hammer.m_pieces.Add(galdr);
            HoverLogPrefabs.Build(ObjectDB.instance);
        }
    }

    // Builds a variant's model afresh in each style (the hammer's own prefabs are made once).
    [Theory]
    [InlineData(ModelStyle.RawWood, "Wood", "Wood", null)]
    [InlineData(ModelStyle.BuildPiece, "Wood", "new", null)]
    [InlineData(ModelStyle.Mixed, "Wood", "Wood", "new")]
    [InlineData(ModelStyle.Saddle, "Wood", "Wood", "SaddleLox")]
    [InlineData(ModelStyle.RawWood, "Fish1", "Fish1", null)]
    public void EachModelStyleBuildsItsModel(ModelStyle style, string variant, string visualMesh, string saddleMesh)
    {
        // The style is set before Create runs, which builds the model for that style.
        Set(CyreRaPlugin.Model, style);
        MethodInfo create = typeof(HoverLogPrefabs).GetMethod("Create", BindingFlags.NonPublic | BindingFlags.Static);
        CraftingStation workbench = Hammer.m_pieces.Single(p => p.name == "piece_workbench").GetComponent<CraftingStation>();
        // The hammer as it was before the logs were added to it.
        var hammer = new PieceTable { m_pieces = Hammer.m_pieces.Where(p => p.GetComponent<HoverLog>() == null).ToList() };
        var prefab = (GameObject)create.Invoke(null, new object[] { HoverLogVariant.Get(variant), ObjectDB.instance, hammer, workbench });
        Transform frame = prefab.transform.Find("frame");
        Transform visual = frame.Find("visual");
        // The visual holds exactly one mesh, named as expected. It has no behaviours and no
        // colliders, so the model is only drawn.
        Assert.Equal(new[] { visualMesh }, visual.GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh.name));
        Assert.Empty(visual.GetComponentsInChildren<MonoBehaviour>(true));
        Assert.Empty(visual.GetComponentsInChildren<Collider>(true));
        // A saddle child exists only in the Mixed and Saddle styles; otherwise the lookup is null
        // and so is the expected name.
        Assert.Equal(saddleMesh, frame.Find("saddle")?.GetComponentInChildren<MeshFilter>(true).sharedMesh.name);
        Bounds laid = HoverLogPrefabs.Bounds(visual);
        if (variant == "Fish1")
        {
            // A fish keeps its proportions (0.25 : 0.45 : 1.1) instead of being stretched to the log.
            Assert.Equal(0.45f / 0.25f, laid.size.y / laid.size.x, 2);
            // A fish model gets a positive seat lift.
            Assert.True(prefab.GetComponent<HoverLog>().m_seatLift > 0f);
        }
        else
        {
            // A wood model is laid so the frame is 2.6 long along z.
            Assert.Equal(2.6f, HoverLogPrefabs.Bounds(frame).size.z, 2);
        }
        // The freshly built prefab is destroyed because the cached hammer prefabs are the ones
        // other tests use.
        Object.DestroyImmediate(prefab);
    }
}
