/*
 * Exercises the build and removal checks for hover log pieces through the player's own methods:
 * the boss gate, the crafting station and its level, the materials, and the fish-quality rule.
 * Each test changes shared state such as world keys, player uniques, config values or the
 * inventory. Anything not reset by the fixture is undone in a finally block, so later tests in the
 * shared "Game" collection start clean. Because the tests share one collection, xUnit runs them
 * one at a time, which this shared state needs.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CyreRa.Tests;

[Collection("Game")]
public class BuildingTests : GameTest
{
    /// <summary>
    /// The Piece on the variant's hammer prefab carries the recipe (m_resources) and the station
    /// that the checks read.
    /// </summary>
    private static Piece PieceOf(string variant) => HoverLogPrefabs.PrefabFor(variant).GetComponent<Piece>();

    /// <summary>
    /// The station is spawned 3 m along x, within reach of the player. Its level is set afterwards
    /// so a test can raise it later, as the hint test does.
    /// </summary>
    private CraftingStation Station(string prefab, int level)
    {
        CraftingStation station = Spawn(prefab, new Vector3(3f, 0f, 0f)).GetComponent<CraftingStation>();
        station.m_level = level;
        return station;
    }

    /// <summary>
    /// Each material is given in the recipe's amount. Items whose name starts with "Fish" get
    /// fishQuality (5 by default, above any gate the tests set); every other item gets quality 1.
    /// </summary>
    private static void GiveRecipe(string variant, int fishQuality = 5)
    {
        foreach (Piece.Requirement requirement in PieceOf(variant).m_resources)
        {
            Content.Give(Player, requirement.m_resItem.name, requirement.m_amount, requirement.m_resItem.name.StartsWith("Fish") ? fishQuality : 1);
        }
    }

    private static bool CanBuild(string variant) => Player.HaveRequirements(PieceOf(variant), Player.RequirementMode.CanBuild);

    [Fact]
    public void ALogIsBuiltWithItsBossItsStationAndItsMaterials()
    {
        // With the boss gate on, the full recipe and a level-2 workbench are still not enough
        // while no one has beaten the boss.
        Set(CyreRaPlugin.BossGate, true);
        Station("piece_workbench", 2);
        GiveRecipe("Wood");
        Assert.False(CanBuild("Wood"));
        // The world key alone passes the gate. It is removed in finally so the next step, and
        // later tests, see the gate closed again.
        ZoneSystem.instance.m_globalKeys.Add("defeated_eikthyr");
        try
        {
            Assert.True(CanBuild("Wood"));
        }
        finally
        {
            ZoneSystem.instance.m_globalKeys.Remove("defeated_eikthyr");
        }
        // The player's own unique key passes the gate too, even with the world key gone.
        Player.m_uniques.Add("defeated_eikthyr");
        try
        {
            Assert.True(CanBuild("Wood"));
            // Taking one Resin away shows that the materials are still checked once the gate is
            // open.
            Player.GetInventory().RemoveItem("Resin", 1);
            Assert.False(CanBuild("Wood"));
        }
        finally
        {
            Player.m_uniques.Remove("defeated_eikthyr");
        }
    }

    [Fact]
    public void ALogNeedsItsStationNearAndAtItsLevelWithAHintEveryFiveSeconds()
    {
        // The Fish7 log needs an artisan station; level 1 is enough for it, and none is near at
        // first.
        GiveRecipe("Fish7");
        Assert.False(CanBuild("Fish7"));
        Station("piece_artisanstation", 1);
        Assert.True(CanBuild("Fish7"));

        CraftingStation workbench = Station("piece_workbench", 1);
        GiveRecipe("Wood");
        // The clock is moved on 10 s so the earlier hint is no longer recent. The hint then
        // appears at most once every five seconds: after 4 more seconds the check fails silently,
        // and after 2 more (6 in all) the message comes back.
        Time.time += 10f;
        Assert.False(CanBuild("Wood"));
        Assert.Equal("Needs a level 2 Workbench", Player.m_lastMessage);
        Player.m_lastMessage = "";
        Time.time += 4f;
        Assert.False(CanBuild("Wood"));
        Assert.Equal("", Player.m_lastMessage);
        Time.time += 2f;
        Assert.False(CanBuild("Wood"));
        Assert.Equal("Needs a level 2 Workbench", Player.m_lastMessage);
        workbench.m_level = 2;
        Assert.True(CanBuild("Wood"));
    }

    [Fact]
    public void AFishLogTakesOnlyFishOfTheRequiredQualityLowestFirst()
    {
        // The quality gate is 3, so the recipe's fish given at quality 2 don't count. Adding one
        // fish at quality 4 and one at 3 makes the recipe buildable.
        Set(CyreRaPlugin.FishQuality, 3);
        Station("piece_workbench", 2);
        GiveRecipe("Fish1", 2);
        Assert.False(CanBuild("Fish1"));
        Content.Give(Player, "Fish1", 1, 4);
        Content.Give(Player, "Fish1", 1, 3);
        Assert.True(CanBuild("Fish1"));

        // Consuming takes the lowest fish that still qualifies (the quality 3 one). That leaves
        // the quality 2 stack and the quality 4 fish, and the Resin and TrophyDeer counts are
        // expected to be zero.
        Player.ConsumeResources(PieceOf("Fish1").m_resources, 0);
        Inventory inventory = Player.GetInventory();
        Assert.Equal(new[] { 2, 4 }, inventory.GetAllItems().Where(i => i.m_shared.m_name == "Fish1").Select(i => i.m_quality).OrderBy(q => q));
        Assert.Equal(0, inventory.CountItems("Resin"));
        Assert.Equal(0, inventory.CountItems("TrophyDeer"));
    }

    [Fact]
    public void ALogIsTakenDownAtTheWorkbenchNotItsOwnStation()
    {
        // The log is placed 3 m ahead with no station near, so it cannot be taken down at first.
        // Once a level-1 workbench is near, it can.
        HoverLog log = PlaceLog("FineWood", new Vector3(0f, 0f, 3f));
        Piece piece = log.GetComponent<Piece>();
        Assert.False(Player.CheckCanRemovePiece(piece));
        Station("piece_workbench", 1);
        Assert.True(Player.CheckCanRemovePiece(piece));
        // The removal check leaves the piece's own station (the forge) on the piece after checking
        // against the workbench.
        Assert.Equal("forge", piece.m_craftingStation.name);

        // A log with no station of its own is left with none.
        piece.m_craftingStation = null;
        Assert.True(Player.CheckCanRemovePiece(piece));
        Assert.Null(piece.m_craftingStation);
    }
}
