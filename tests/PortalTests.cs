/*
 * Checks that riding a log into a portal's trigger carries rider and log to the target, fires once
 * per entry, and copes with a log that unloads on the way. Portal builds a TeleportWorld with a
 * trigger box, RideIntoPortal seats the player on a log placed inside the near portal's box, and
 * the tests count the trigger lines in the captured log.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace CyreRa.Tests;

[Collection("Game")]
public class PortalTests : GameTest
{
    /// <summary>
    /// The far portal stands at (50, 0, 50) with an exit distance of 4, so arrival is 4 m further
    /// along z.
    /// </summary>
    private static readonly Vector3 s_exit = new(50f, 0f, 54f);

    // A portal with its trigger, leading to the target.
    private TeleportWorld Portal(Vector3 at, TeleportWorld target)
    {
        TeleportWorld portal = Spawn(new GameObject("portal"), at).AddComponent<TeleportWorld>();
        portal.m_target = target;
        portal.m_exitDistance = 4f;
        var trigger = new GameObject("trigger");
        trigger.transform.SetParent(portal.transform, false);
        BoxCollider box = trigger.AddComponent<BoxCollider>();
        box.isTrigger = true;
        // Centred 1.5 m up, the 2 × 3 × 1 box spans the doorway from the ground to 3 m.
        box.center = new Vector3(0f, 1.5f, 0f);
        box.size = new Vector3(2f, 3f, 1f);
        trigger.AddComponent<TeleportWorldTrigger>().m_teleportWorld = portal;
        return portal;
    }

    // Rides a log that sits in the doorway of a portal to the far one.
    private HoverLog RideIntoPortal(TeleportWorld target)
    {
        Portal(new Vector3(0f, 0f, 8f), target);
        // The player stands 1.5 m from the log, within reach for Mount.
        Player.transform.position = new Vector3(0f, 0f, 6.5f);
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 8f));
        Mount(log);
        return log;
    }

    private static int Triggers() => Regex.Matches(GameFixture.Log, "Teleportation TRIGGER \\(hover log\\)").Count;

    [Fact]
    public void ALogIsCarriedThroughAPortalUnderItsRider()
    {
        HoverLog log = RideIntoPortal(Portal(new Vector3(50f, 0f, 50f), null));
        Frame.Step(2);
        // Two steps are enough for one trigger and the arrival.
        Assert.Equal(1, Triggers());
        Assert.Equal(s_exit, Player.transform.position);
        Assert.Same(log, Player.GetDoodadController());
        Assert.True(Player.IsAttached());
        Assert.True(Vector3.Distance(log.transform.position, s_exit) < 2f);
    }

    [Fact]
    public void StayingInAPortalTriggersItOnce()
    {
        // A null target still fires the trigger, which is all this test counts.
        HoverLog log = RideIntoPortal(null);
        Frame.Step(5);
        Assert.Equal(1, Triggers());
        // Moving the log 10 m back takes it out of the box; bringing it back counts as a fresh
        // entry.
        log.transform.position += Vector3.back * 10f;
        Frame.Step(2);
        log.transform.position += Vector3.forward * 10f;
        Frame.Step(2);
        Assert.Equal(2, Triggers());
    }

    [Fact]
    public void AnUnloadedLogTurnsUpUnderTheRiderAfterTheTeleport()
    {
        HoverLog log = RideIntoPortal(Portal(new Vector3(50f, 0f, 50f), null));
        Frame.Step();
        ZDO zdo = ZdoOf(log);
        // The log's object is destroyed while the teleport is under way, leaving only its ZDO.
        Object.DestroyImmediate(log.gameObject);
        Frame.Step(5);
        Assert.Equal(s_exit, Player.transform.position);
        Assert.True(Player.IsAttached());
        // Rider and stored ZDO position both reach the exit even with no object to move.
        Assert.Equal(s_exit, zdo.GetPosition());

        // An object created again from the ZDO must take the rider back.
        HoverLog loaded = Spawned(ZNetScene.instance.CreateObject(zdo)).GetComponent<HoverLog>();
        Frame.Step();
        Assert.Same(loaded, Player.GetDoodadController());
        Assert.True(Vector3.Distance(loaded.transform.position, s_exit) < 2f);
    }

    [Fact]
    public void ALogThatNeverTurnsUpLetsTheRiderGoAfterTenSeconds()
    {
        HoverLog log = RideIntoPortal(Portal(new Vector3(50f, 0f, 50f), null));
        Frame.Step();
        Object.DestroyImmediate(log.gameObject);
        // Still attached at 9.5 s, released by 10.5 s with a warning.
        Frame.Run(9.5f);
        Assert.True(Player.IsAttached());
        Frame.Run(1f);
        Assert.False(Player.IsAttached());
        Assert.Null(Player.GetDoodadController());
        Assert.Contains("[Warning:CyreRa] The hover log didn't make it through the portal; it's where you left it.", GameFixture.Log);
    }
}
