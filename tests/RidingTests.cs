/*
 * Checks riding a hover log end to end: getting on and the refusals, controls while seated, speed,
 * height and turning, load, deep water, fuel, stamina and eitr costs, climbing, a seat request to
 * another owner, and carrying a player who stands on the deck. Each test places a log, seats the
 * player with Mount, drives with Drive and then reads the log's flat speed and the player's state.
 */
using UnityEngine;
using Xunit;

namespace CyreRa.Tests;

[Collection("Game")]
public class RidingTests : GameTest
{
    /// <summary>
    /// Horizontal speed only, so the log rising or settling doesn't count.
    /// </summary>
    private static float Speed(HoverLog log) => Flat(log.GetComponent<Rigidbody>().linearVelocity).magnitude;

    /// <summary>
    /// The seat is the player's doodad controller; comparing it with the log is how the tests tell
    /// mounted from not.
    /// </summary>
    private static bool Riding(HoverLog log) => Player.GetDoodadController() == (IDoodadController)log;

    [Fact]
    public void APlayerGetsOnWithFuelAndOffAgain()
    {
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        Frame.Step();
        string text = log.GetHoverText();
        Assert.Contains("Condition: 100%", text);
        // A fresh log shows full condition and an empty tank of 20.
        Assert.Contains("Resin: 0/20", text);
        Assert.EndsWith("$KEY_Use</b></color>] Ride", text);

        // With no Resin on board, using the log refuses the ride with a hint.
        log.Interact(Player, false, false);
        Assert.Equal("It needs Resin to fly (Shift+E to add)", Player.m_lastMessage);
        Assert.False(Riding(log));

        Mount(log);
        Assert.True(Player.IsAttached());
        // Seated riding sets the attach_lox animator bool.
        Assert.True(Player.m_zanim.m_bools["attach_lox"]);
        Assert.EndsWith("] Get off", log.GetHoverText());

        log.Interact(Player, false, false);
        Assert.False(Riding(log));
        Assert.False(Player.IsAttached());
        // Getting off clears the user stored on the log's ZDO.
        Assert.Equal(0L, log.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_user));

        // Getting off soon after getting on stays off: the answered request is not taken again.
        log.Interact(Player, false, false);
        Assert.True(Riding(log));
        Frame.Run(0.5f);
        log.Interact(Player, false, false);
        // Waiting 2 s more shows the earlier seat request isn't answered again after getting off.
        Frame.Run(2f);
        Assert.False(Riding(log));
        Assert.Equal(0L, log.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_user));
    }

    [Fact]
    public void GettingOnIsRefusedForMetalDistanceAndAWreckAndWarnsWhenOverloaded()
    {
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        // The alternate interaction, the Shift+E path named in the hints, loads the Resin, so only
        // the checks below can refuse.
        Content.Give(Player, "Resin", 20);
        log.Interact(Player, false, true);
        Set(CyreRaPlugin.NoMetal, true);
        Content.Give(Player, "CopperOre", 1);
        log.Interact(Player, false, false);
        Assert.Equal("It won't carry ore or metal", Player.m_lastMessage);
        Assert.False(Riding(log));
        CyreRaPlugin.NoMetal.Value = false;

        // At z 7 the player is 5 m from the log, out of reach.
        Player.transform.position = new Vector3(0f, 0f, 7f);
        log.Interact(Player, false, false);
        Assert.False(Riding(log));
        Assert.Equal("<color=#888888>$piece_toofar</color>", log.GetHoverText());
        Player.transform.position = Vector3.zero;

        // With the earlier ore that makes 25 CopperOre; at 10 weight each, as
        // LoadLowersTheTopSpeed's numbers imply, that is 250, past 210, which warns but still
        // seats.
        Content.Give(Player, "CopperOre", 24);
        log.Interact(Player, false, false);
        Assert.Equal("Overloaded: this log struggles past 210 weight", Player.m_lastMessage);
        Assert.True(Riding(log));
        // Gets off before the log is wrecked.
        log.Interact(Player, false, false);

        // A 100-damage hit wrecks the log, after which it refuses riders until repaired.
        log.Damage(Hit(Boar(new Vector3(0f, 0f, 4f)), 100f));
        log.Interact(Player, false, false);
        Assert.Equal("It's wrecked. Repair it with 10 Wood (Shift+E)", Player.m_lastMessage);
        Assert.False(Riding(log));
    }

    [Fact]
    public void RidingControlsHopInsteadOfJumpingAndHoldBackAttacks()
    {
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        Mount(log);
        Drive(Vector3.zero, 1f);
        float y = log.transform.position.y;
        // A jump held for one short drive becomes a hop that lifts the log over 1 m while the
        // rider stays on.
        Drive(Vector3.zero, 0.02f, jump: true);
        Drive(Vector3.zero, 0.3f);
        Assert.True(Riding(log));
        Assert.True(log.transform.position.y > y + 1f);
        // Stamina must sit at or below max minus HopStamina but not under 90: the hop was paid and
        // little else drained.
        Assert.InRange(Player.m_stamina, 90f, Player.m_maxStamina - CyreRaPlugin.HopStamina.Value);

        // Crouch pressed while seated leaves m_crouch false.
        Player.SetControls(Vector3.zero, false, false, false, false, false, false, false, true, false, false);
        Assert.False(Player.m_crouch);
        // Attacks pass through to the player while seated; with MountedCombat off the same press
        // drops the rider.
        Player.SetControls(Vector3.zero, true, true, false, false, false, false, false, false, false, false);
        Assert.True(Riding(log));
        Assert.True(Player.m_attack && Player.m_attackHold);

        Set(CyreRaPlugin.MountedCombat, false);
        Player.SetControls(Vector3.zero, true, true, false, false, false, false, false, false, false, false);
        Assert.False(Riding(log));
    }

    // Hops in the air are counted: none for the plain log, two for the Yggdrasil log.
    [Theory]
    [InlineData("Wood", 0)]
    [InlineData("YggdrasilWood", 2)]
    public void AirHopsAreLimitedByTheVariant(string variant, int airHops)
    {
        HoverLog log = PlaceLog(variant, new Vector3(0f, 0.4f, 2f));
        Mount(log);
        Drive(Vector3.zero, 1f);
        Drive(Vector3.zero, 0.02f, jump: true);
        // The last pass jumps once more than allowed: each allowed air hop costs over 1 stamina,
        // the extra one costs nothing.
        for (int hop = 0; hop <= airHops; hop++)
        {
            Drive(Vector3.zero, 0.3f);
            float stamina = Player.m_stamina;
            Drive(Vector3.zero, 0.02f, jump: true);
            Assert.Equal(hop < airHops, Player.m_stamina < stamina - 1f);
        }
    }

    [Fact]
    public void ALogFliesAtItsSpeedsAndHoversLowerAtRest()
    {
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        Mount(log);
        Drive(Vector3.forward, 3f);
        // On level ground the plain log reaches 7 m/s and hovers at 0.9 m.
        Assert.Equal(7f, Speed(log), 1);
        Assert.Equal(0.9f, log.transform.position.y, 1);
        float stamina = Player.m_stamina;
        Assert.True(stamina < Player.m_maxStamina);

        Drive(Vector3.forward, 2f, run: true);
        // Running raises top speed to 7 × 1.3 = 9.1 m/s and drains more than 2 s × (1.5 + 6) − 0.5
        // = 14.5 stamina.
        Assert.Equal(7f * 1.3f, Speed(log), 1);
        Assert.True(stamina - Player.m_stamina > 2f * (1.5f + 6f) - 0.5f);

        Drive(Vector3.back, 4f);
        // Backing up is capped at 0.4 of top speed, 2.8 m/s.
        Assert.Equal(7f * 0.4f, Speed(log), 1);

        Drive(Vector3.zero, 3f);
        Assert.Equal(0f, Speed(log), 1);
        // At rest the hover height drops to 0.4 × 0.9 = 0.36 m.
        Assert.Equal(0.9f * 0.4f, log.transform.position.y, 1);
    }

    [Fact]
    public void ALogTurnsTowardsTheLookOrWithTheKeys()
    {
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        Mount(log);
        Player.m_lookDir = Vector3.right;
        Drive(Vector3.forward, 2f);
        // In camera steering the log turns to the look direction, world right, a yaw of 90°.
        Assert.Equal(90f, log.FrameYaw(), 0);

        Set(CyreRaPlugin.Steering, SteeringMode.Keys);
        Drive(new Vector3(-1f, 0f, 0f), 0.5f);
        Drive(Vector3.zero, 1f);
        // In key steering, 0.5 s of left at 120° a second turns 60° left of 90°, so a yaw of 30°
        // within 3°.
        Assert.InRange(log.FrameYaw(), 90f - 0.5f * 120f - 3f, 90f - 0.5f * 120f + 3f);
    }

    // Load slows the log along the performance curve: 0.7 at capacity, and 1.2 less per 100% over it.
    [Theory]
    [InlineData(10, 7f * (1f - 0.3f * 100f / 210f))]
    [InlineData(21, 7f * 0.7f)]
    [InlineData(30, 7f * (0.7f - 1.2f * (300f / 210f - 1f)))]
    public void LoadLowersTheTopSpeed(int ore, float speed)
    {
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        Content.Give(Player, "CopperOre", ore);
        Mount(log);
        Drive(Vector3.forward, 5f);
        // Ten ore is 100 of 210: 7 × (1 − 0.3 × 0.476) ≈ 6.0 m/s; 30 ore is 300: 7 × (0.7 − 1.2 ×
        // 0.43) ≈ 1.3 m/s.
        Assert.Equal(speed, Speed(log), 1);
    }

    [Fact]
    public void DeepWaterSlowsTheLogAndARiderUnderWaterIsThrown()
    {
        // Water at 5 m puts the whole ride over deep water.
        ZoneSystem.instance.m_waterLevel = 5f;
        Player.transform.position = new Vector3(0f, 5f, 0f);
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 5.2f, 2f));
        Mount(log);
        Drive(Vector3.forward, 4f);
        // Deep water cuts top speed to 7 × 0.35 ≈ 2.5 m/s and holds the log at 5.15 m, just above
        // the surface.
        Assert.Equal(7f * 0.35f, Speed(log), 1);
        Assert.Equal(5.15f, log.transform.position.y, 1);

        // Raising the water to 8 m puts the rider under, which throws them off.
        ZoneSystem.instance.m_waterLevel = 8f;
        Drive(Vector3.forward, 0.1f);
        Assert.False(Riding(log));
        Assert.Equal("You went under and lost your grip", Player.m_lastMessage);
    }

    [Fact]
    public void FuelBurnsAndAnEmptyTankSputters()
    {
        // At 20 Resin a minute one unit lasts 3 s: the gauge still reads 1 at 1.5 s and is empty
        // by 4.5 s.
        Set(CyreRaPlugin.FuelPerMinute, 20f);
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        Mount(log, 1);
        Drive(Vector3.forward, 1.5f);
        Assert.Contains("Resin: 1/20", log.GetHoverText());
        Drive(Vector3.forward, 3f);
        Assert.Equal("Out of Resin! The log sputters", Player.m_lastMessage);
        Assert.Contains("Resin: 0/20", log.GetHoverText());
        // An empty tank keeps the rider on at 0.3 of top speed, 2.1 m/s.
        Assert.Equal(7f * 0.3f, Speed(log), 1);
        Assert.True(Riding(log));
    }

    [Fact]
    public void EitrTakesPartOfTheStaminaDrain()
    {
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        Player.m_eitr = Player.m_maxEitr = 10f;
        Mount(log);
        Drive(Vector3.forward, 4f);
        // Stamina lost divided by 0.375 gives the seconds of moving the drain accounts for,
        // expected between 3 and 4 of the 4 driven; eitr must drop 0.5 for each of them.
        float moving = (100f - Player.m_stamina) / (1.5f * 0.25f);
        Assert.InRange(moving, 3f, 4f);
        Assert.Equal(10f - moving * 0.5f, Player.m_eitr, 1);
    }

    [Fact]
    public void RunningOutOfStaminaThrowsTheRiderButAFishCrawlsOn()
    {
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        Mount(log);
        Drive(Vector3.forward, 1f);
        Player.m_stamina = 0f;
        Drive(Vector3.forward, 0.1f);
        // Zero stamina throws the plain log's rider.
        Assert.False(Riding(log));
        Assert.Equal("You're too tired to hold on", Player.m_lastMessage);

        Player.m_stamina = 100f;
        HoverLog fish = PlaceLog("Fish1", new Vector3(0f, 0.4f, 6f));
        Player.transform.position = new Vector3(0f, 0f, 5f);
        Mount(fish);
        Drive(Vector3.forward, 1f);
        Player.m_stamina = 0f;
        Drive(Vector3.forward, 3f);
        Assert.True(Riding(fish));
        Assert.Equal("Too tired: crawling along until you catch your breath", Player.m_lastMessage);
        // A fish log keeps the rider at 0.3 of its 7.5 m/s top speed, 2.25 m/s, and returns to
        // full speed at 30 stamina.
        Assert.Equal(7.5f * 0.3f, Speed(fish), 1);
        Player.m_stamina = 30f;
        Drive(Vector3.forward, 3f);
        Assert.Equal(7.5f, Speed(fish), 1);
    }

    [Fact]
    public void GroundSteeperThanTheClimbStopsTheLog()
    {
        GameObject wall = Spawn(new GameObject("cliff"), Vector3.zero);
        // On the terrain layer the box counts as ground rising 3 m from z 8 to z 22, too steep to
        // climb, so the log stays between z 2 and 8 and nearly stops.
        wall.layer = LayerMask.NameToLayer("terrain");
        BoxCollider box = wall.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1.5f, 15f);
        box.size = new Vector3(20f, 3f, 14f);
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        Mount(log);
        Drive(Vector3.forward, 4f);
        Assert.InRange(log.transform.position.z, 2f, 8f);
        Assert.True(Speed(log) < 1f);
    }

    [Fact]
    public void AnUnansweredRequestForTheSeatIsTakenAfterAMoment()
    {
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        Content.Give(Player, "Resin", 20);
        log.Interact(Player, false, true);
        ZDO zdo = log.GetComponent<ZNetView>().GetZDO();
        // Handing the ZDO to another uid leaves the seat request waiting for an answer that never
        // comes.
        zdo.SetOwner(ZNet.GetUID() + 1);
        log.Interact(Player, false, false);
        // After 1 s the request still waits; by 2 s the player takes both the seat and the ZDO.
        Frame.Run(1f);
        Assert.False(Riding(log));
        Frame.Run(1f);
        Assert.True(Riding(log));
        Assert.True(zdo.IsOwner());
    }

    [Fact]
    public void APlayerStandingOnTheDeckIsCarried()
    {
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.1f, 2f));
        // The player stands 0.38 m above the log with the log's body as ground.
        Player.transform.position = log.transform.position + new Vector3(0f, 0.38f, 0f);
        Player.m_lastGroundBody = log.GetComponent<Rigidbody>();
        Player.m_groundContact = true;
        try
        {
            Frame.Run(2f);
            // The log settles to its 0.36 m rest height and the player stays 0.38 m above it.
            Assert.Equal(0.36f, log.transform.position.y, 1);
            Assert.Equal(log.transform.position.y + 0.38f, Player.transform.position.y, 2);
        }
        finally
        {
            // Reset in finally so a failed check doesn't leave the shared player grounded on a log
            // body for later tests.
            Player.m_lastGroundBody = null;
            Player.m_groundContact = false;
        }
    }
}
