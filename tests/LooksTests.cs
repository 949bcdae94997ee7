/*
 * Checks how a placed log looks: its glow light, its particle trail, the spark effect and frame
 * shake on a hit, a fish log's wiggle, and the sync debug line written every two seconds. Each
 * test places logs through the shared GameTest helpers, changes settings with Set and advances
 * play with Frame before reading the components under the log's frame.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CyreRa.Tests;

[Collection("Game")]
public class LooksTests : GameTest
{
    /// <summary>
    /// Returns null when the frame has no child named cyrera_trail, which is how the tests see that
    /// trails are off.
    /// </summary>
    private static ParticleSystem Trail(HoverLog log) => log.m_frame.Find("cyrera_trail")?.GetComponent<ParticleSystem>();

    [Fact]
    public void ALogGlowsInItsColourAndLeavesItsTrail()
    {
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        HoverLogVariant wood = HoverLogVariant.Get("Wood");
        Light light = log.m_frame.Find("cyrera_glow").GetComponent<Light>();
        // Compared as one tuple, so a failure shows colour, range and intensity together.
        Assert.Equal((wood.Glow, 3.5f, 1.6f), (light.color, light.range, light.intensity));

        ParticleSystem trail = Trail(log);
        ParticleSystem.MainModule main = trail.main;
        Color start = wood.Glow;
        // For the plain log the trail starts in the variant's glow colour at 0.8 alpha.
        start.a = 0.8f;
        Assert.Equal(start, main.startColor.colorMax);
        Assert.Equal((0.7f, 1f), (main.startLifetime.constantMin, main.startLifetime.constantMax));
        Assert.Equal((0.05f, 0.12f), (main.startSize.constantMin, main.startSize.constantMax));
        // A slightly negative gravity makes the sparks drift upward.
        Assert.Equal(-0.05f, main.gravityModifier.constantMax);
        Assert.Equal(0.3f, trail.shape.radius);
        // Emission follows distance travelled, so a log at rest emits nothing; the expected 2.5 ×
        // 1.4 = 3.5 is compared to four decimals to absorb float error.
        Assert.Equal(2.5f * 1.4f, trail.emission.rateOverDistance.constantMax, 4);
        // The spark texture is played as a 4 × 4 flipbook.
        Assert.Equal((true, 4, 4), (trail.textureSheetAnimation.enabled, trail.textureSheetAnimation.numTilesX, trail.textureSheetAnimation.numTilesY));
        Assert.Equal("cyrera_spark", trail.GetComponent<ParticleSystemRenderer>().sharedMaterial.name);
        Assert.True(trail.isPlaying);
    }

    // Each effect has its own colour, life, size and spread; opacity and density scale them all.
    [Fact]
    public void TrailsFollowTheirEffectAndTheTrailSettings()
    {
        Set(CyreRaPlugin.TrailOpacity, 0.5f);
        Set(CyreRaPlugin.TrailDensity, 2f);
        ParticleSystem poison = Trail(PlaceLog("ElderBark", new Vector3(0f, 0.4f, 3f)));
        // With opacity 0.5 the poison cloud's start alpha is 0.1, and with density 2 its rate is
        // 0.9 × 2 = 1.8.
        Assert.Equal(new Color(0.35f, 0.75f, 0.2f, 0.1f), poison.main.startColor.colorMax);
        Assert.Equal((2.8f, 4f), (poison.main.startLifetime.constantMin, poison.main.startLifetime.constantMax));
        Assert.Equal(0.8f, poison.shape.radius);
        Assert.Equal(0.9f * 2f, poison.emission.rateOverDistance.constantMax, 4);
        Material cloud = poison.GetComponent<ParticleSystemRenderer>().sharedMaterial;
        // The cloud uses a 64 × 64 texture with no flipbook, unlike the spark sheet.
        Assert.Equal((64, 64), (cloud.mainTexture.width, cloud.mainTexture.height));
        Assert.False(poison.textureSheetAnimation.enabled);

        ParticleSystem sparkles = Trail(PlaceLog("YggdrasilWood", new Vector3(0f, 0.4f, 7f)));
        // The Yggdrasil log starts its particles anywhere between a blue and a gold, both at alpha
        // 0.5 under the halved opacity.
        Assert.Equal(new Color(0.55f, 0.85f, 1f, 0.5f), sparkles.main.startColor.colorMin);
        Assert.Equal(new Color(1f, 0.85f, 0.4f, 0.5f), sparkles.main.startColor.colorMax);

        Set(CyreRaPlugin.Trails, false);
        Set(CyreRaPlugin.Glow, false);
        // Placed after both settings are off, so the log is built with neither; the Light search
        // includes inactive children, so even a hidden light would fail.
        HoverLog plain = PlaceLog("Wood", new Vector3(0f, 0.4f, 11f));
        Assert.Null(Trail(plain));
        Assert.Empty(plain.GetComponentsInChildren<Light>(true));
    }

    [Fact]
    public void AHitShowsTheCartsEffectAndShakesTheFrame()
    {
        // Leftover sparks from earlier tests are removed first so that Find returns the one this
        // hit spawns.
        while (GameObject.Find("vfx_HitSparks(Clone)") is GameObject earlier)
        {
            Object.DestroyImmediate(earlier);
        }
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        HitData hit = Hit(Boar(new Vector3(0f, 0f, 4f)), 5f);
        log.Damage(hit);
        GameObject sparks = Spawned(GameObject.Find("vfx_HitSparks(Clone)"));
        Assert.Equal(hit.m_point, sparks.transform.position);
        // One step after the hit the frame is pushed off centre by the shake; half a second later
        // it is back at rest.
        Frame.Step();
        Assert.NotEqual(Vector3.zero, log.m_frame.localPosition);
        Frame.Run(0.5f);
        Assert.Equal(Vector3.zero, log.m_frame.localPosition);
    }

    [Fact]
    public void AFishLogWigglesBySwimWiggle()
    {
        HoverLog fish = PlaceLog("Fish1", new Vector3(0f, 0.4f, 2f));
        Transform model = fish.m_frame.Find("visual");
        // The rest rotation is read after one step, so the pose set at spawn isn't counted as
        // wiggle.
        Frame.Step();
        Quaternion rest = model.localRotation;
        Frame.Run(0.5f);
        Assert.True(Quaternion.Angle(rest, model.localRotation) > 0.5f);

        Set(CyreRaPlugin.FishWiggle, 0f);
        Frame.Step();
        rest = model.localRotation;
        Frame.Run(0.5f);
        Assert.Equal(rest, model.localRotation);
    }

    [Fact]
    public void SyncDebugLogsTheUpdateRateEveryTwoSeconds()
    {
        Set(CyreRaPlugin.SyncDebug, true);
        HoverLog log = PlaceLog("Wood", new Vector3(0f, 0.4f, 2f));
        Frame.Run(1.9f);
        // Nothing at 1.9 s; Single then demands exactly one report by 2.1 s, so no line or a
        // second line both fail.
        Assert.DoesNotContain("Sync Hover Log", GameFixture.Log);
        Frame.Run(0.2f);
        string line = GameFixture.Log.Split('\n').Single(l => l.Contains("Sync Hover Log"));
        // The line names the log by its ZDO id and reports that this client owns it.
        Assert.Contains($"Sync Hover Log {ZdoOf(log).m_uid.ID}: owner, ", line);
        Assert.Contains(" updates/s, longest gap ", line);
    }
}
