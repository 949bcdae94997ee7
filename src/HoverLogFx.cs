/*
 * Gives a hover log an optional light and particle trail. Attach builds both as children of the
 * log's frame, tuned by the variant and the plugin settings. The trail's material comes from
 * ParticleMaterial, which scans the game's prefabs once through Find for a cloud and a spark
 * material, then reuses them for every later log. Find records the tile grid of any sprite sheet
 * it keeps, so Attach can pick random frames. SoftDot supplies a round texture wherever a
 * material's own texture is dropped.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyreRa;

public static class HoverLogFx
{
    /// <summary>
    /// Tile grid per copied material. Find fills it only when it keeps a source texture whose
    /// system animates a sheet.
    /// </summary>
    private static readonly Dictionary<Material, Vector2Int> s_sheets = new();

    public static void Attach(HoverLog log, HoverLogVariant variant)
    {
        if (CyreRaPlugin.Glow.Value)
        {
            var glow = new GameObject("cyrera_glow");
            glow.transform.SetParent(log.Frame, false);
            glow.transform.localPosition = new Vector3(0f, -0.6f, 0f);
            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = variant.Glow;
            light.range = variant.GlowRange;
            light.intensity = variant.GlowIntensity;
            light.shadows = LightShadows.None;
        }

        // Poison and Sparkles use the cloud material; every other effect uses the spark one. With
        // trails off or no material found, the log gets only the light.
        bool cloud = variant.Fx is TrailFx.Poison or TrailFx.Sparkles;
        var material = CyreRaPlugin.Trails.Value ? ParticleMaterial(cloud) : null;
        if (!material) return;

        var trail = new GameObject("cyrera_trail");
        trail.transform.SetParent(log.Frame, false);
        // The trail sits behind the log in proportion to its length: a length of 5 puts it 2 back
        // along local Z.
        trail.transform.localPosition = new Vector3(0f, -0.2f, -0.4f * variant.Length);

        var ps = trail.AddComponent<ParticleSystem>();
        // The new system is stopped and cleared before its modules are set, and Play starts it
        // only at the end.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.playOnAwake = true;
        // World space leaves particles where they were emitted, so they form a trail behind a
        // moving log.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 400;
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.6f);
        var emission = ps.emission;
        // Particles come only from travel, through rateOverDistance below, so a log standing still
        // leaves none. The 400 cap limits how many exist at once.
        emission.rateOverTime = 0f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.3f;

        // Each effect gets its own color, size and fall.
        var startColor = variant.Glow;
        float life, size0, size1, perMetre, gravity;
        switch (variant.Fx)
        {
            case TrailFx.Poison:
                startColor = new Color(0.35f, 0.75f, 0.2f, 0.2f);
                life = 4f; size0 = 0.8f; size1 = 1.5f; perMetre = 0.9f; gravity = -0.01f;
                shape.radius = 0.8f;
                break;
            case TrailFx.Sparkles:
                life = 2.5f; size0 = 0.08f; size1 = 0.22f; perMetre = 6f; gravity = -0.15f;
                shape.radius = 0.5f;
                break;
            case TrailFx.Embers:
                startColor = new Color(1f, 0.5f, 0.15f, 1f);
                life = 1.2f; size0 = 0.06f; size1 = 0.16f; perMetre = 5f; gravity = -0.3f;
                break;
            case TrailFx.Dust:
                startColor = new Color(0.6f, 0.52f, 0.42f, 0.12f);
                life = 1.2f; size0 = 0.2f; size1 = 0.45f; perMetre = 0.6f; gravity = 0.02f;
                shape.radius = 0.5f;
                break;
            default:
                startColor.a = 0.8f;
                life = 1f; size0 = 0.05f; size1 = 0.12f; perMetre = 2.5f; gravity = -0.05f;
                break;
        }
        float opacity = CyreRaPlugin.TrailOpacity.Value;
        // Sparkles put the opacity into both gradient ends. Other effects scale their own alpha,
        // so Poison at opacity 0.5 ends at 0.1.
        if (variant.Fx != TrailFx.Sparkles) startColor.a *= opacity;
        if (variant.Fx == TrailFx.Sparkles)
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.55f, 0.85f, 1f, opacity), new Color(1f, 0.85f, 0.4f, opacity)); // cool and sunlit
        else main.startColor = startColor;
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
        main.startSize = new ParticleSystem.MinMaxCurve(size0, size1);
        main.gravityModifier = gravity;
        // Particles per metre of travel, scaled by the density setting.
        emission.rateOverDistance = perMetre * CyreRaPlugin.TrailDensity.Value;
        // White keys keep the start color. Alpha fades in over the first 15% of a particle's life,
        // holds until 60%, then fades out by the end.
        var cot = ps.colorOverLifetime;
        cot.enabled = true;
        var fade = new Gradient();
        fade.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
        cot.color = new ParticleSystem.MinMaxGradient(fade);
        // Only recorded sheets with more than one tile take the random-frame setup.
        if (s_sheets.TryGetValue(material, out var tiles) && tiles.x * tiles.y > 1)
        {
            // Each particle takes a random frame of the sheet.
            var tsa = ps.textureSheetAnimation;
            tsa.enabled = true;
            tsa.numTilesX = tiles.x;
            tsa.numTilesY = tiles.y;
            tsa.animation = ParticleSystemAnimationType.WholeSheet;
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0f, 0.999f);
            tsa.cycleCount = 1;
        }

        var psr = trail.GetComponent<ParticleSystemRenderer>();
        psr.sharedMaterial = material;
        psr.renderMode = ParticleSystemRenderMode.Billboard;
        ps.Play();
    }

    private static Material s_cloudMaterial, s_sparkMaterial;
    private static bool s_searched;

    private static Material ParticleMaterial(bool cloud)
    {
        // Without a ZNetScene nothing is cached and s_searched stays false, so a later call
        // retries. After one search it never repeats, even if it found nothing.
        if (!s_searched)
        {
            if (!ZNetScene.instance) return null;
            s_searched = true;
            // Each kind first wants a keyword match that keeps its own texture. Failing that, it
            // falls back to the first particle material, with its texture swapped for SoftDot.
            s_cloudMaterial = Find(new[] { "smoke" }, true) ?? Find(System.Array.Empty<string>(), false);
            s_sparkMaterial = Find(new[] { "spark", "ember", "fire", "flare" }, true) ?? Find(System.Array.Empty<string>(), false);
            if (s_cloudMaterial == null && s_sparkMaterial == null)
                CyreRaPlugin.Log.LogWarning("No particle material found in the game; logs won't leave trails.");
        }
        return cloud ? s_cloudMaterial : s_sparkMaterial;
    }

    private static Material Find(string[] keywords, bool keepTexture)
    {
        bool Matches(string name) => keywords.Length == 0 ||
            keywords.Any(v => name.IndexOf(v, System.StringComparison.OrdinalIgnoreCase) >= 0);
        // Prefabs are scanned in scene order, inactive children included, and the first renderer
        // passing every test wins.
        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab == null) continue;
            foreach (var psr in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                var source = psr.sharedMaterial;
                if (source == null || source.shader == null || !source.HasProperty("_MainTex") ||
                    source.mainTexture == null) continue;
                // A material qualifies only if it has a main texture and a shader name containing
                // particle. A keyword may match the material or the prefab name, and an empty
                // keyword list matches anything.
                if (source.shader.name.IndexOf("particle", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (!Matches(source.name) && !Matches(prefab.name)) continue;
                // Changes go to a copy, leaving the game's own material untouched.
                var material = new Material(source) { name = "cyrera_" + source.name };
                if (!keepTexture) material.mainTexture = SoftDot();
                else
                {
                    var ps = psr.GetComponent<ParticleSystem>();
                    if (ps is { } animated && animated.textureSheetAnimation.enabled)
                    {
                        var tsa = animated.textureSheetAnimation;
                        s_sheets[material] = new Vector2Int(tsa.numTilesX, tsa.numTilesY);
                    }
                }
                // A white base color lets the particle start color alone set the tint.
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                CyreRaPlugin.Log.LogInfo(
                    $"Trail particles: using material {source.name} ({source.shader.name}) from {prefab.name}.");
                return material;
            }
        }
        return null;
    }

    // A soft round falloff for materials whose own texture isn't kept.
    private static Texture2D SoftDot()
    {
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
        for (int x = 0; x < 64; x++)
        {
            // Pixel centres map to -1..1, and alpha is the squared falloff from the middle. At
            // half radius, 0.5 gives alpha 0.25; past the edge circle, as at the corners, alpha is
            // 0.
            float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
            float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
            pixels[y * 64 + x] = new Color(1f, 1f, 1f, a * a);
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }
}
