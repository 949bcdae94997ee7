/*
 * Tests for a hover log's condition. They show that a player's hit leaves it alone, creature hits
 * and crashes wear it, and a hard crash throws the rider. A log at zero condition is wrecked and
 * grounded, and repairs with Wood bring it back. A second test turns wear off and checks that
 * nothing wears or throws the rider.
 */
using UnityEngine;
using Xunit;

namespace CyreRa.Tests;

[Collection("Game")]
public class WearTests : GameTest
{
    private Character Boar() => Boar(new Vector3(3f, 0f, 3f));

    // A rock in the way, hit at that change of speed.
    private Collision Crash(HoverLog log, float speed)
    {
        GameObject rock = Spawn(new GameObject("rock"), log.transform.position + Vector3.forward * 2f);
        rock.layer = LayerMask.NameToLayer("static_solid");
        // The impulse is speed times the body's mass, pointing back, so the collision represents a
        // change in velocity of exactly speed.
        return new Collision(rock.AddComponent<BoxCollider>(), Vector3.back * speed * log.GetComponent<Rigidbody>().mass, rock.transform.position);
    }

    [Fact]
    public void HitsAndCrashesWearTheLogUntilItIsWreckedAndRepairsMendIt()
    {
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        log.Damage(Hit(Player, 50f));
        // A hit from the player takes nothing, while 30 from a boar takes the log to 70%.
        Assert.Contains("Condition: 100%", log.GetHoverText());
        log.Damage(Hit(Boar(), 30f));
        Assert.Contains("Condition: 70%", log.GetHoverText());

        Mount(log);
        Drive(Vector3.forward, 1f);
        Frame.Collide(log.gameObject, Crash(log, 5f));
        // A crash at 5 costs 6 points and a crash at 10 costs 21, which is enough to throw the
        // rider.
        Assert.Contains("Condition: 64%", log.GetHoverText());
        // The velocity is read before the hard crash because the thrown player's velocity is taken
        // from it.
        Vector3 velocity = log.GetComponent<Rigidbody>().linearVelocity;
        Frame.Collide(log.gameObject, Crash(log, 10f));
        Assert.Contains("Condition: 43%", log.GetHoverText());
        Assert.Equal("You crashed!", Player.m_lastMessage);
        Assert.Null(Player.GetDoodadController());
        // The rider leaves with 70% of the log's velocity plus an upward push of 3.
        Assert.Equal(velocity * 0.7f + Vector3.up * 3f, Player.m_body.linearVelocity);

        Mount(log);
        log.Damage(Hit(Boar(), 60f));
        Assert.Null(Player.GetDoodadController());
        // A 60-point hit on a log at 43% wrecks it.
        Assert.Equal("Your log is wrecked! Bring 10 Wood to repair it", Player.m_lastMessage);
        Frame.Run(1f);
        Rigidbody body = log.GetComponent<Rigidbody>();
        Assert.True(body.isKinematic);
        // After a second, the wrecked log rests kinematic at a height of 0.2, with lights and
        // particles off and its model darkened.
        Assert.Equal(0.2f, body.position.y, 2);
        Assert.All(log.GetComponentsInChildren<Light>(true), light => Assert.False(light.enabled));
        Assert.All(log.GetComponentsInChildren<ParticleSystem>(true), ps => Assert.False(ps.isPlaying));
        var block = new MaterialPropertyBlock();
        Renderer model = log.m_frame.Find("visual").GetComponentInChildren<Renderer>();
        model.GetPropertyBlock(block);
        Assert.Equal(model.sharedMaterial.color * new Color(0.35f, 0.32f, 0.3f, 1f), block.GetColor("_Color"));

        Content.Give(Player, "Wood", 4);
        log.Interact(Player, false, true);
        // Repairs add up: 4 Wood leave 6 owed, and from the next 10 only 6 are used.
        Assert.Equal("Repaired with 4 Wood. 6 more to get it flying", Player.m_lastMessage);
        Content.Give(Player, "Wood", 10);
        log.Interact(Player, false, true);
        Assert.Equal("Repaired with 6 Wood", Player.m_lastMessage);
        Frame.Run(1f);
        Assert.False(body.isKinematic);
        Assert.All(log.GetComponentsInChildren<Light>(true), light => Assert.True(light.enabled));
        Assert.Contains("Condition: 100%", log.GetHoverText());
    }

    [Fact]
    public void WithWearOffALogIsNeverWrecked()
    {
        Set(CyreRaPlugin.WearEnabled, false);
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        Mount(log);
        log.Damage(Hit(Boar(), 500f));
        Frame.Collide(log.gameObject, Crash(log, 6f));
        Assert.Same(log, Player.GetDoodadController());
        Assert.DoesNotContain("Condition", log.GetHoverText());
    }
}
