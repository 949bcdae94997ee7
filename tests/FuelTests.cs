/*
 * Checks the fuel a hover log holds. It covers how much goes in, whole items coming out with the R
 * key, drops when the inventory is full, a SurtlingCore that makes fuel last for good, and the
 * order of actions for Shift+E. Fuel is read through the test helper Fuel and set directly on the
 * ZDO key "CyreRa_fuel" where a fractional amount is needed.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CyreRa.Tests;

[Collection("Game")]
public class FuelTests : GameTest
{
    /// <summary>
    /// The shared item data from the item's prefab, as UseItem receives it.
    /// </summary>
    private static ItemDrop.ItemData Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;

    /// <summary>
    /// Dropped items of that name within 3 m of the point.
    /// </summary>
    private static ItemDrop[] DroppedNear(Vector3 point, string item) =>
        ItemDrop.s_instances.Where(d => d.m_itemData.m_shared.m_name == item && Vector3.Distance(d.transform.position, point) < 3f).ToArray();

    [Fact]
    public void FuelGoesInUpToCapacityAndComesOutAsWholeItems()
    {
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        // Of 30 Resin, the first Shift+E adds 20, the most the log takes. A second one reports the
        // log is full, and 10 Resin stay with the player.
        Content.Give(Player, "Resin", 30);
        log.Interact(Player, false, true);
        Assert.Equal("Added 20 Resin", Player.m_lastMessage);
        log.Interact(Player, false, true);
        Assert.Equal("It's full", Player.m_lastMessage);
        Assert.Equal(10, Player.GetInventory().CountItems("Resin"));

        // Fuel is set to 3.7 and one Resin is used on the log, giving 4.7. R then returns only
        // whole items: 4 Resin out, 0.7 left inside.
        ZdoOf(log).Set("CyreRa_fuel".GetStableHashCode(), 3.7f);
        Assert.True(log.UseItem(Player, Item("Resin")));
        Assert.Equal(4.7f, Fuel(log), 3);
        Player.GetInventory().RemoveAll();
        LookAt(log.transform.position);
        Input.keysDown.Add(KeyCode.R);
        Frame.Step();
        Assert.Equal("Took out 4 Resin", Player.m_lastMessage);
        Assert.Equal(4, Player.GetInventory().CountItems("Resin"));
        Assert.Equal(0.7f, Fuel(log), 3);

        Player.GetInventory().RemoveAll();
        log.Interact(Player, false, true);
        Assert.Equal("You have no Resin", Player.m_lastMessage);
    }

    [Fact]
    public void FuelTakenOutIntoAFullInventoryIsDropped()
    {
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        Content.Give(Player, "Resin", 3);
        log.Interact(Player, false, true);
        // Thirty-two saddles fill the inventory, so the 3 Resin taken out are dropped as one stack
        // near the player. The stack is destroyed so later tests don't find it.
        for (int i = 0; i < 32; i++)
        {
            Content.Give(Player, "SaddleLox", 1);
        }
        LookAt(log.transform.position);
        Input.keysDown.Add(KeyCode.R);
        Frame.Step();
        ItemDrop drop = DroppedNear(Player.transform.position, "Resin").Single();
        Assert.Equal(3, drop.m_itemData.m_stack);
        Object.DestroyImmediate(drop.gameObject);
    }

    [Fact]
    public void ACoreFuelsTheLogForGoodAndBothDropWhenItIsTakenDown()
    {
        // 5 Resin go in first, then the core is fitted. The log is driven forward between two
        // plain interactions and the fuel is still 5 afterwards.
        HoverLog log = PlaceLog("RoundLog", new Vector3(0f, 0.4f, 2.5f));
        Content.Give(Player, "Resin", 5);
        log.Interact(Player, false, true);
        Assert.Equal("Added 5 Resin", Player.m_lastMessage);
        Content.Give(Player, "SurtlingCore", 1);
        log.Interact(Player, false, true);
        Assert.Equal("Fitted a SurtlingCore: it never needs fuel again", Player.m_lastMessage);
        Assert.Contains("Fuelled for good (SurtlingCore)", log.GetHoverText());
        log.Interact(Player, false, false);
        Drive(Vector3.forward, 1f);
        Assert.Equal(5f, Fuel(log));

        log.Interact(Player, false, false);
        Vector3 at = log.transform.position;
        // Taking the log down drops both the stored 5 Resin and the core at its position.
        log.OnRemoved();
        ItemDrop fuel = DroppedNear(at, "Resin").Single(), core = DroppedNear(at, "SurtlingCore").Single();
        Assert.Equal((5, 1), (fuel.m_itemData.m_stack, core.m_itemData.m_stack));
        Object.DestroyImmediate(fuel.gameObject);
        Object.DestroyImmediate(core.gameObject);
    }

    // Shift+E repairs before it fits a core, and fits a core before it adds fuel.
    [Fact]
    public void ShiftUseRepairsFirstThenFitsACore()
    {
        HoverLog log = PlaceLog("RoundLog", new Vector3(0f, 0.4f, 2.5f));
        Content.Give(Player, "Resin", 5);
        Content.Give(Player, "SurtlingCore", 1);
        Content.Give(Player, "RoundLog", 1);
        // A boar's hit of 5 damages the log. The first Shift+E repairs it with one RoundLog and
        // the second fits the core. The 5 Resin stay in the inventory, so no fuel was added.
        log.Damage(Hit(Boar(new Vector3(3f, 0f, 3f)), 5f));
        log.Interact(Player, false, true);
        Assert.Equal("Repaired with 1 RoundLog", Player.m_lastMessage);
        log.Interact(Player, false, true);
        Assert.StartsWith("Fitted a SurtlingCore", Player.m_lastMessage);
        Assert.Equal(5, Player.GetInventory().CountItems("Resin"));
    }
}
