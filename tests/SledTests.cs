/*
 * Tests for the sled built on a hover log. They cover hitching and unhitching animals, the speed,
 * strength and acceleration the team gives, refusing to go without a pulling team while still
 * seating a passenger, shared damage with healing by food and rest, and what happens when the sled
 * is taken down. The helpers place the sled at one fixed point and spawn creatures relative to its
 * ground spot. They press keys while looking at the sled and read its team back as plain tuples
 * for comparison.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CyreRa.Tests;

[Collection("Game")]
public class SledTests : GameTest
{
    /// <summary>
    /// The sled floats 0.4 above the ground, while creatures are spawned at ground height beneath
    /// it.
    /// </summary>
    private static readonly Vector3 s_sledAt = new(0f, 0.4f, 3f);

    private HoverLog PlaceSled() => PlaceLog("Sled", s_sledAt);

    private Character Creature(string prefab, Vector3 offset, bool tamed = false)
    {
        // The offset is added to the sled's ground point (y 0), so the sled's own 0.4 height never
        // lifts the creature.
        Character creature = Spawn(prefab, new Vector3(s_sledAt.x, 0f, s_sledAt.z) + offset).GetComponent<Character>();
        creature.SetTamed(tamed);
        return creature;
    }

    // Presses the key while looking at the sled.
    private static void Press(HoverLog sled, KeyCode key)
    {
        LookAt(sled.transform.position);
        Input.keysDown.Add(key);
        Frame.Step();
    }

    // The creatures around, which this test then takes away.
    private Character[] Near(Vector3 point)
    {
        var near = new List<Character>();
        Character.GetCharactersInRange(point, 10f, near);
        // Players are dropped so the test's own Player is never returned or handed to Spawned.
        Character[] creatures = near.Where(c => !c.IsPlayer()).ToArray();
        foreach (Character creature in creatures)
        {
            Spawned(creature.gameObject);
        }
        return creatures;
    }

    /// <summary>
    /// Tuples compare by value, so a whole team can be checked with one Assert.Equal.
    /// </summary>
    private static (string prefab, int level, float health)[] Team(HoverLog sled) =>
        sled.GetComponent<HoverSled>().Team().Select(a => (a.Prefab, a.Level, a.Health)).ToArray();

    [Fact]
    public void AnimalsAreHitchedAndUnhitchedAsTheyWere()
    {
        HoverLog sled = PlaceSled();
        // At 5 units a tamed wolf is close enough to hitch, while the untamed hare 4 units away is
        // not.
        Character wolf = Creature("Wolf", new Vector3(5f, 0f, 0f), true);
        wolf.SetLevel(2);
        wolf.SetHealth(50f);
        wolf.GetComponent<Tameable>().SetText("Fang");
        Character hare = Creature("Hare", new Vector3(-4f, 0f, 0f));

        Press(sled, KeyCode.H);
        Assert.Equal("Fang is hitched to the sled", Player.m_lastMessage);
        // A destroyed Unity object compares false, so hitching takes the wolf out of the world.
        Assert.False(wolf);
        Assert.Equal(new[] { ("Wolf", 2, 50f) }, Team(sled));
        Press(sled, KeyCode.H);
        Assert.Equal("Bring a tamed wolf close, or harpoon a hare and drag it right up to the sled", Player.m_lastMessage);
        // The hare is dragged to 2.5 units from the sled at ground level, and only then can it be
        // hitched.
        hare.transform.position = s_sledAt + new Vector3(-2.5f, -0.4f, 0f);
        Press(sled, KeyCode.H);
        Assert.Equal(2, Team(sled).Length);
        Creature("Hare", new Vector3(0f, 0f, -2f));
        Press(sled, KeyCode.H);
        // Two animals fill the team, so the third hare is refused.
        Assert.Equal("The team is full ([U] to unhitch one)", Player.m_lastMessage);

        Press(sled, KeyCode.U);
        Press(sled, KeyCode.U);
        Assert.Empty(Team(sled));
        // Single proves exactly one creature named Fang comes back, with its level, health and
        // tameness kept.
        Character back = Near(s_sledAt).Single(c => c.GetComponent<Tameable>()?.GetText() == "Fang");
        Assert.Equal((2, 50f, true), (back.GetLevel(), back.GetHealth(), back.IsTamed()));
    }

    // A sled with a tamed wolf hitched (and a hare when asked), ready to ride.
    private HoverSled HitchedSled(bool hare = false)
    {
        HoverSled sled = PlaceSled().GetComponent<HoverSled>();
        Creature("Wolf", new Vector3(4f, 0f, 0f), true);
        sled.Hitch(Player);
        if (hare)
        {
            Creature("Hare", new Vector3(2f, 0f, 0f));
            sled.Hitch(Player);
        }
        Frame.Step();
        return sled;
    }

    // Half of a lone animal's speed is lost to pulling alone; a team runs at its average; water and
    // stars change each animal's share, and strength sets the acceleration.
    [Fact]
    public void TheTeamSetsTheSledsSpeedStrengthAndAcceleration()
    {
        HoverSled sled = HitchedSled();
        // A lone level-1 wolf gives 8.5 * 0.8 = 6.8 on land, and the true argument applies a
        // further 0.6 over water.
        Assert.Equal(8.5f * 0.8f, sled.TopSpeed(), 4);
        Assert.Equal(8.5f * 0.6f * 0.8f, sled.TopSpeed(true), 4);
        // Acceleration here is 3 + 180 / 30 = 9.
        Assert.Equal(3f + 180f / 30f, sled.Acceleration(), 4);
        Creature("Hare", new Vector3(2f, 0f, 0f)).SetLevel(3);
        sled.Hitch(Player);
        // The hare is level 3, which is two stars at 8% each, and the two animals' speeds are
        // averaged.
        Assert.Equal((8.5f + 10.5f * 1.1f * (1f + 2f * 0.08f)) / 2f, sled.TopSpeed(), 4);
        // The stars raise the hare's strength share by 35% each, giving 180 + 60 * 1.7 = 282.
        Assert.Equal(180f + 60f * (1f + 2f * 0.35f), sled.Strength(), 4);

        HoverLog log = sled.GetComponent<HoverLog>();
        Mount(log);
        Drive(Vector3.forward, 4f);
        // After four seconds of driving, both the body's speed and the leading animal's animation
        // match TopSpeed to one decimal place.
        Assert.Equal(sled.TopSpeed(), Flat(log.GetComponent<Rigidbody>().linearVelocity).magnitude, 1);
        Animator animator = sled.m_slots[0].GetComponentInChildren<Animator>();
        Assert.Equal(sled.TopSpeed(), animator.GetFloat("forward_speed"), 1);
        Assert.True(animator.GetBool("onGround"));
    }

    [Fact]
    public void ASledWithoutAPullingTeamWillNotGoButTakesAPassenger()
    {
        HoverLog log = PlaceSled();
        Content.Give(Player, "Resin", 20);
        log.Interact(Player, false, true);
        log.Interact(Player, false, false);
        // Without a hitched team, plain interaction only shows this message and never gives the
        // player control.
        Assert.Equal("The sled needs a team that can pull: hitch animals (or feed exhausted ones)", Player.m_lastMessage);
        Assert.Null(Player.GetDoodadController());

        Creature("Wolf", new Vector3(4f, 0f, 0f), true);
        log.GetComponent<HoverSled>().Hitch(Player);
        log.Interact(Player, false, false);
        Assert.Same(log, Player.GetDoodadController());
        var passenger = new GameObject("Passenger") { layer = LayerMask.NameToLayer("character") };
        Spawned(passenger);
        passenger.transform.position = new Vector3(1f, 0f, 1f);
        passenger.AddComponent<ZNetView>();
        passenger.AddComponent<Rigidbody>().isKinematic = true;
        passenger.AddComponent<ZSyncAnimation>();
        Player other = passenger.AddComponent<Player>();
        // Once the sled already has a driver, a second player who interacts is seated as a
        // passenger with the chair animation instead.
        log.Interact(other, false, false);
        Assert.True(other.IsAttached());
        Assert.Equal("attach_chair", other.m_attachAnimation);
        Assert.Null(other.GetDoodadController());
    }

    [Fact]
    public void KnocksAreSharedByTheTeamAndFoodAndRestHealIt()
    {
        HoverSled sled = HitchedSled(hare: true);
        HoverLog log = sled.GetComponent<HoverLog>();
        Character boar = Creature("Boar", new Vector3(0f, 0f, 6f));
        GameObject.Find("SoldaFen_TeamBody").GetComponent<SledTeamHitbox>().Damage(Hit(boar, 40f));
        // A 40-point hit on the team body takes 10 from each animal: the wolf drops from 80 to 70
        // and the hare from 20 to 10.
        Assert.Equal(new[] { 80f - 10f, 20f - 10f }, sled.Team().Select(a => a.Health));
        log.Damage(Hit(boar, 40f));
        // A hit on the log reaches the team too, and at 0 the hare is exhausted, leaving the wolf
        // to pull alone at lone speed.
        Assert.Equal(new[] { 80f - 10f - 10f, 0f }, sled.Team().Select(a => a.Health));
        Assert.Equal("Hare is exhausted! Feed it to get it pulling again", Player.m_lastMessage);
        Assert.Equal(8.5f * 0.8f, sled.TopSpeed(), 4);

        Content.Give(Player, "RawMeat", 1);
        Content.Give(Player, "Carrot", 1);
        log.Interact(Player, false, true);
        // Feeding uses one RawMeat and one Carrot: the wolf is restored to 80 and the exhausted
        // hare only reaches 35% of its 20.
        Assert.Equal(new[] { 80f, 20f * 0.35f }, sled.Team().Select(a => a.Health));
        Assert.Equal(0, Player.GetInventory().CountItems("RawMeat") + Player.GetInventory().CountItems("Carrot"));

        float before = sled.Team().Last().Health;
        Frame.Run(2.1f);
        // Rest heals 5% of maximum health per minute, and the range allows 1.9 to 2.2 seconds to
        // absorb frame timing.
        Assert.InRange(sled.Team().Last().Health, before + 20f * 0.05f * 1.9f / 60f, before + 20f * 0.05f * 2.2f / 60f);
    }

    [Fact]
    public void TakingASledDownDropsItsCargoAndLetsTheTeamGo()
    {
        HoverSled sled = HitchedSled();
        ItemDrop.ItemData meat = ObjectDB.instance.GetItemPrefab("RawMeat").GetComponent<ItemDrop>().m_itemData.Clone();
        meat.m_stack = 7;
        sled.m_storage.GetInventory().AddItem(meat);
        sled.GetComponent<HoverLog>().OnRemoved();
        ItemDrop drop = ItemDrop.s_instances.Single(d => d.m_itemData.m_shared.m_name == "RawMeat");
        Spawned(drop.gameObject);
        // The 7 RawMeat from storage drop as a single stack.
        Assert.Equal(7, drop.m_itemData.m_stack);
        Assert.Empty(sled.Team());
        // The wolf returns to the world still tamed.
        Assert.Single(Near(s_sledAt), c => c.IsTamed());
    }
}
