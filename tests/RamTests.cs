/*
 * Checks ramming with a ridden log: damage scaled by speed with a cooldown, sparing tames and
 * buildings unless allowed, a poison trail's damage once a second, and noise by speed. Ram hands
 * the log's object a built Collision with the target's collider at a point 2 m ahead of the log.
 */
using UnityEngine;
using Xunit;

namespace CyreRa.Tests;

[Collection("Game")]
public class RamTests : GameTest
{
    // The Core Wood Battering Log ridden forward at its top speed, 5.5 m/s.
    private HoverLog RamAtSpeed()
    {
        HoverLog log = PlaceLog("RoundLog", new Vector3(0f, 0.4f, 2.5f));
        Mount(log);
        Drive(Vector3.forward, 3f);
        return log;
    }

    private static void Ram(HoverLog log, Component target) =>
        Frame.Collide(log.gameObject, new Collision(target.GetComponentInChildren<Collider>(), Vector3.zero, log.transform.position + Vector3.forward * 2f));

    private Character CreatureAhead(HoverLog log, string prefab = "Lox") => Spawn(prefab, log.transform.position + Vector3.forward * 2f).GetComponent<Character>();

    [Fact]
    public void ARamHitsByTheVariantsStatsScaledBySpeedOncePerCooldown()
    {
        HoverLog log = RamAtSpeed();
        Character lox = CreatureAhead(log);
        float before = lox.GetHealth();
        Ram(log, lox);
        // Speed 5.5 on the range 3 to 5.5 × 1.3 = 7.15 gives 2.5 / 4.15 ≈ 0.60, so the scale is
        // 0.3 + 0.7 × 0.60 ≈ 0.72 and the blunt damage about 65.
        float scale = Mathf.Lerp(0.3f, 1f, Mathf.InverseLerp(3f, 5.5f * 1.3f, 5.5f));
        float blunt = 90f * scale;
        // The expected health loss is blunt × 2.55, about 166.
        Assert.Equal(blunt * (1f + 1f + 0.55f), before - lox.GetHealth(), 1);
        // The ram leaves 85% of the speed: 5.5 × 0.85 ≈ 4.7 m/s.
        Assert.Equal(5.5f * 0.85f, Flat(log.GetComponent<Rigidbody>().linearVelocity).magnitude, 1);
        // Wear is 2% of the blunt damage on 300 durability, about 0.43 points, so the condition
        // still rounds to 100%.
        Assert.Contains($"Condition: {100f - blunt * 0.02f * 100f / 300f:0}%", log.GetHoverText());

        before = lox.GetHealth();
        Frame.Run(0.3f);
        Ram(log, lox);
        // 0.3 s after a hit the cooldown still blocks damage; by 0.7 s it has passed.
        Assert.Equal(before, lox.GetHealth());
        Frame.Run(0.4f);
        Ram(log, lox);
        Assert.True(lox.GetHealth() < before);
    }

    [Fact]
    public void ARamSparesPlayersTamesAndBuildingsUnlessAllowed()
    {
        HoverLog log = RamAtSpeed();
        Character wolf = CreatureAhead(log, "Wolf");
        wolf.SetTamed(true);
        WearNTear pole = Spawn("wood_pole2", log.transform.position + Vector3.forward * 2f + Vector3.right).GetComponent<WearNTear>();
        float health = wolf.GetHealth();
        Ram(log, wolf);
        Ram(log, pole);
        // The tamed wolf keeps its health and the pole stays at 100 while the settings are off.
        Assert.Equal(health, wolf.GetHealth());
        Assert.Equal(100f, pole.m_health);

        Set(CyreRaPlugin.RamFriendlies, true);
        Set(CyreRaPlugin.RamBuildings, true);
        Ram(log, wolf);
        Ram(log, pole);
        Assert.True(wolf.GetHealth() < health);
        Assert.True(pole.m_health < 100f);
    }

    [Fact]
    public void APoisonLogsTrailPoisonsCreaturesInItOnceASecond()
    {
        HoverLog log = PlaceLog("ElderBark", new Vector3(0f, 0.4f, 2.5f));
        Character lox = Spawn("Lox", log.transform.position + Vector3.right * 1.5f).GetComponent<Character>();
        float health = lox.GetHealth();
        Mount(log);
        Drive(Vector3.zero, 0.6f);
        // The creature 1.5 m to the side is in the cloud: 0.6 s gives one 8-point tick, 1.6 s
        // gives two.
        Assert.Equal(health - 8f, lox.GetHealth());
        Drive(Vector3.zero, 1f);
        Assert.Equal(health - 2f * 8f, lox.GetHealth());
    }

    [Fact]
    public void RidingMakesNoiseByItsSpeed()
    {
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        Mount(log);
        Drive(Vector3.zero, 0.5f);
        // Noise range is 8 m at rest and about 35 m at top speed.
        Assert.Equal(8f, Player.m_noiseRange);
        Drive(Vector3.forward, 3f);
        Assert.Equal(35f, Player.m_noiseRange, 1);
    }
}
