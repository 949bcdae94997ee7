/*
 * Checks fighting while riding a hover log: drawing a bow, the spread of shots, moving in the
 * seated stance, melee hits through the rider's own log, and reaching further for doors. Ride
 * places and mounts a Wood log under the player before each check. Harmony patches and player
 * flags that a test changes are undone in finally blocks.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CyreRa.Tests;

[Collection("Game")]
public class FightingTests : GameTest
{
    /// <summary>
    /// The player's feet are put 0.4 below the log height, the log is placed 2 m ahead, and the
    /// player mounts it. Driving it with zero input lets it settle before the test acts.
    /// </summary>
    private HoverLog Ride(float height = 0.4f)
    {
        Player.transform.position = new Vector3(0f, height - 0.4f, 0f);
        HoverLog log = PlaceLog("Wood", new Vector3(0f, height, 2f));
        Mount(log);
        Drive(Vector3.zero, 1f);
        return log;
    }

    /// <summary>
    /// Used as a Harmony prefix on UpdateAttackBowDraw to make the draw throw.
    /// </summary>
    private static void Throw() => throw new System.InvalidOperationException("the draw fails");

    [Fact]
    public void ARiderDrawsABowWhileTheGameStillSeesThemSeated()
    {
        Ride();
        // While drawing, the player still reports as attached to the log.
        Player.UpdateAttackBowDraw(0.1f);
        Assert.True(Player.IsDrawingBow());
        Assert.True(Player.IsAttached());

        var harmony = new Harmony("tests.failing-draw");
        // Even when the draw throws, the rider stays attached afterwards. Unpatching by this
        // Harmony id in finally leaves other patches on the method in place.
        harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.UpdateAttackBowDraw)), new HarmonyMethod(typeof(FightingTests), nameof(Throw)));
        try
        {
            Assert.Throws<System.InvalidOperationException>(() => Player.UpdateAttackBowDraw(0.1f));
        }
        finally
        {
            harmony.UnpatchAll("tests.failing-draw");
        }
        Assert.True(Player.IsAttached());

        // With mounted combat off and the draw time reset to 0, the same call no longer draws the
        // bow.
        Set(CyreRaPlugin.MountedCombat, false);
        Player.m_attackDrawTime = 0f;
        Player.UpdateAttackBowDraw(0.1f);
        Assert.False(Player.IsDrawingBow());
    }

    [Fact]
    public void ShotsFromALogSpreadByItsPenaltyAndSpeed()
    {
        HoverLog log = Ride();
        var attack = new Attack { m_character = Player, m_projectileAccuracy = 2f, m_projectileAccuracyMin = 20f };
        log.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 5f);
        attack.FireProjectileBurst();
        // With the log moving at 5 m/s, the expected spread is the attack's 2, plus 4, plus 0.6
        // for each m/s: 2 + 4 + 3 = 9. The attack's own accuracy fields are checked to be
        // unchanged afterwards.
        Assert.Equal(2f + 4f + 5f * 0.6f, attack.m_lastProjectileAccuracy, 4);
        Assert.Equal((2f, 20f), (attack.m_projectileAccuracy, attack.m_projectileAccuracyMin));
    }

    [Fact]
    public void TheSeatedStanceLetsTheRiderMoveUnlessStaggered()
    {
        // In the default stance a mounted rider can't move. The Seated stance allows it, except
        // while staggering, which is cleared in finally.
        Ride();
        Assert.False(Player.CanMove());
        Set(CyreRaPlugin.Stance, CombatStance.Seated);
        Assert.True(Player.CanMove());
        Player.m_staggering = true;
        try
        {
            Assert.False(Player.CanMove());
        }
        finally
        {
            Player.m_staggering = false;
        }
    }

    [Fact]
    public void AMeleeAttackPassesThroughTheRidersOwnLog()
    {
        // Over deep water, looking down through the log at a creature swimming beyond it.
        ZoneSystem.instance.m_waterLevel = 5f;
        // The rider sits at 5.2, just above the water level of 5.
        HoverLog log = Ride(5.2f);
        Vector3 through = log.m_frame.position - Player.GetCenterPoint();
        // The Lox is placed twice as far along the player-to-log line as the log itself, then 0.5
        // lower, so the log lies between them.
        Character lox = Spawn("Lox", Player.GetCenterPoint() + through * 2f - Vector3.up * 0.5f).GetComponent<Character>();
        float health = lox.GetHealth();
        Player.m_lookDir = through.normalized;
        // The full 10 damage must land, so the log doesn't stop the hit. Every collider of the log
        // is on the "vehicle" layer.
        new Attack { m_character = Player, m_attackRange = 6f, m_damage = 10f }.DoMeleeAttack();
        Assert.Equal(health - 10f, lox.GetHealth());
        Assert.All(log.GetComponentsInChildren<Collider>(), c => Assert.Equal(LayerMask.NameToLayer("vehicle"), c.gameObject.layer));
    }

    [Fact]
    public void ADoorIsReachedFurtherWhileRiding()
    {
        // The door stands 6 m ahead and 1.6 up. On foot it is out of hover reach; after mounting,
        // it is moved to the same offset from the player and becomes the hover object.
        GameObject door = Spawn(new GameObject("door"), new Vector3(0f, 1.6f, 6f));
        door.AddComponent<Door>();
        door.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 0.2f);
        door.layer = LayerMask.NameToLayer("piece");
        Frame.Step();
        Assert.Null(Player.GetHoverObject());

        HoverLog log = Ride();
        door.transform.position = Player.transform.position + new Vector3(0f, 1.6f, 6f);
        Frame.Step();
        Assert.Same(door, Player.GetHoverObject());
    }
}
