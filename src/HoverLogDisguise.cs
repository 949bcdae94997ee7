using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CyreRa;

// Players without the mod see a hover log as a vanilla tree log. The log keeps its variant in its ZDO,
// together with the turn the vanilla log needs, so a client with the mod can rebuild the real hover log.
internal static class HoverLogDisguise
{
    public const string VariantKey = "CyreRa_variant";
    public static readonly int VariantHash = VariantKey.GetStableHashCode();
    private static readonly int OffsetHash = "CyreRa_offset".GetStableHashCode();
    private static readonly Vector3 LegacyOffset = new Vector3(90f, 0f, 0f); // for logs saved without a stored offset

    public static Quaternion StoredOffset(ZDO zdo)
    {
        // Only a ZDO that already names a variant has an offset applied; one without a variant
        // string counts as unturned, so the first Apply turns it by the full intended offset.
        return zdo.GetString(VariantHash) != "" ? Quaternion.Euler(zdo.GetVec3(OffsetHash, LegacyOffset)) : Quaternion.identity;
    }

    public static void Apply(HoverLog log, ZDO zdo)
    {
        int prefab;
        Vector3 euler;
        if (!CyreRaPlugin.Disguise.Value)
        {
            (prefab, euler) = (0, Vector3.zero);
        }
        else
        {
            (prefab, euler) = DisguiseFor(log.m_variant);
        }
        // Without a disguise prefab the log keeps its own orientation, so any offset stored
        // earlier is undone below.
        if (prefab == 0) euler = Vector3.zero;

        // Turn the log by the difference between the offset stored so far and the one it should have now.
        Quaternion current = StoredOffset(zdo), intended = Quaternion.Euler(euler);
        // Rotating by inverse(current) then intended keeps repeated Apply calls from stacking
        // turns; the half-degree threshold avoids rewriting the rotation for float noise.
        if (Quaternion.Angle(current, intended) > 0.5f)
            log.transform.rotation = log.transform.rotation * Quaternion.Inverse(current) * intended;
        zdo.Set(VariantKey, log.m_variant);
        zdo.Set(OffsetHash, euler);
        // Zero scale is written when there is no disguise or no stored scale for the variant.
        zdo.Set(ZDOVars.s_scaleHash,
            prefab != 0 && s_scales.TryGetValue(log.m_variant, out var scale) ? scale : Vector3.zero);

        var own = HoverLogPrefabs.PrefabFor(log.m_variant);
        // Falls back to the hover log's own prefab, and only keeps the ZDO's current prefab when
        // neither a disguise nor an own prefab exists.
        zdo.SetPrefab(prefab != 0 ? prefab
            : own ? own.name.GetStableHashCode()
            : zdo.GetPrefab());
        // The hover log is told the same offset that was just stored, so its model and the ZDO
        // rotation agree.
        log.SetDisguiseOffset(intended);

        // A disguised log gets health so a vanilla client doesn't treat it as destroyed.
        if (prefab != 0) zdo.Set(ZDOVars.s_health, 1e9f);
    }

    private static float LongSide(Vector3 size) => Mathf.Max(size.x, Mathf.Max(size.y, size.z));

    // Long side and middle side of a vanilla tree log, or null for anything else.
    public static (float length, float width)? SizeOf(int prefabHash)
    {
        // Only logs that qualify are cached; a null result is looked up again on the next call.
        if (s_sizes.TryGetValue(prefabHash, out var cached)) return cached;
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabHash) : null;
        // Logs that sync their scale are left out, since their size differs from the prefab
        // bounds.
        if (!prefab || prefab.GetComponent<TreeLog>() == null || SyncsScale(prefab)) return null;
        var b = HoverLogPrefabs.Bounds(prefab.transform).size;
        // The middle side is the sum of all three minus the longest and shortest; for a size of 1,
        // 4, 2 that gives length 4 and width 2.
        return s_sizes[prefabHash] = (LongSide(b), b.x + b.y + b.z - LongSide(b) - Mathf.Min(b.x, Mathf.Min(b.y, b.z)));
    }

    // Fish variants show as their own vanilla item, if it can follow a moving log.
    private static (int prefab, Vector3 euler)? FishDisguise(string variant)
    {
        if (!CyreRaPlugin.FishDisguise.Value || !ZNetScene.instance) return null;
        var hoverVariant = HoverLogVariant.Get(variant);
        if (hoverVariant == null || !hoverVariant.IsFish) return null;
        var fish = ZNetScene.instance.GetPrefab(hoverVariant.WoodItem);
        // Without ZSyncTransform the vanilla item would not follow the moving log on a vanilla
        // client.
        if (!fish || fish.GetComponent<ZSyncTransform>() == null)
        {
            CyreRaPlugin.Log.LogWarning(variant + ": the vanilla " + hoverVariant.WoodItem +
                " can't follow a moving log, so it shows as a tree log to players without the mod.");
            return null;
        }
        var size = HoverLogPrefabs.Bounds(fish.transform).size;
        // Same axis rule as tree logs, but X is yawed by +90 here and by -90 for tree logs.
        var euler = size.y >= size.x && size.y >= size.z ? new Vector3(90f, 0, 0)
            : size.x >= size.z ? new Vector3(0f, 90f, 0) : Vector3.zero;
        CyreRaPlugin.Log.LogInfo($"{variant} logs show as the vanilla {fish.name} to players without the mod (size {size}, turn {euler}).");
        return (fish.name.GetStableHashCode(), euler);
    }

    private static bool SyncsScale(GameObject prefab)
    {
        var znv = prefab.GetComponent<ZNetView>();
        return znv != null && znv.m_syncInitialScale;
    }

    // Name hints that pick the vanilla tree log matching each variant.
    private static readonly Dictionary<string, string[]> s_hints = new Dictionary<string, string[]>
    {
        ["Wood"] = new[] { "beech", "fir" },
        ["FineWood"] = new[] { "birch", "oak" },
        ["RoundLog"] = new[] { "pine" },
        ["ElderBark"] = new[] { "swamp" },
        ["YggdrasilWood"] = new[] { "ygga", "yggdrasil" },
        ["Blackwood"] = new[] { "ash" },
        ["Frostwood"] = new[] { "snow" },
        ["Sled"] = new[] { "beech", "birch" },
        ["Fish2"] = new[] { "beech" },
    };

    // Each variant's disguise is computed once.
    private static readonly Dictionary<string, (int prefab, Vector3 euler)> s_disguises = new();
    // The scale a disguise syncs to its clients, per variant.
    private static readonly Dictionary<string, Vector3> s_scales = new();
    private static readonly Dictionary<int, (float length, float width)> s_sizes = new();
    private static bool s_listed;

    private static (int prefab, Vector3 euler) DisguiseFor(string variant)
    {
        // A failed lookup is cached too, as prefab 0, unless no scene existed yet; then nothing is
        // looked up again for that variant.
        if (s_disguises.TryGetValue(variant, out var cached)) return cached;
        int prefab = 0;
        Vector3 euler = Vector3.zero;
        if (FishDisguise(variant) is { } fish)
        {
            // A fish disguise stores no scale, so the ZDO scale for it stays zero.
            s_disguises[variant] = fish;
            return fish;
        }
        if (ZNetScene.instance)
        {
            var hints = s_hints.TryGetValue(variant, out var named) ? named
                : variant.StartsWith("Fish") ? s_hints["Fish2"] : System.Array.Empty<string>();
            var candidates = ZNetScene.instance.m_prefabs
                .Where(p => p != null && p.GetComponent<TreeLog>() != null && p.GetComponent<ZSyncTransform>() != null
                    && p.name.ToLowerInvariant().Contains("log")
                    && !p.name.ToLowerInvariant().Contains("old") && !p.name.ToLowerInvariant().Contains("troll"))
                .Select(p =>
                {
                    var s = HoverLogPrefabs.Bounds(p.transform).size;
                    var name = p.name.ToLowerInvariant();
                    return (prefab: p, size: s, half: name.Contains("half"),
                        named: hints.Any(name.Contains), scalable: SyncsScale(p));
                })
                .OrderBy(c => c.named && (c.scalable || LongSide(c.size) <= 5f) ? 0 : 1) // a hinted log that fits
                .ThenBy(c => c.half ? 0 : 1)                                               // half logs first
                .ThenBy(c => c.size.x * c.size.y * c.size.z)
                .ToList();
            // The candidate list is logged once per session, not once per variant.
            if (!s_listed)
            {
                s_listed = true;
                CyreRaPlugin.Log.LogInfo("Vanilla tree logs available as disguises: " +
                    string.Join(", ", candidates.Select(c => $"{c.prefab.name} {c.size}{(c.scalable ? " scalable" : "")}")));
            }
            var pick = candidates.Count > 0 ? candidates[0].prefab : null;
            if (pick)
            {
                prefab = pick.name.GetStableHashCode();
                var size = HoverLogPrefabs.Bounds(pick.transform).size;
                // Lay the vanilla log along its long side: pitch it if that's Y, yaw it if that's X.
                string axis;
                if (size.y >= size.x && size.y >= size.z) { euler = new Vector3(90f, 0f, 0f); axis = "Y"; }
                else if (size.x >= size.z) { euler = new Vector3(0f, -90f, 0f); axis = "X"; }
                else axis = "Z";
                // A log that syncs its scale is stretched to the variant's length and thickness.
                var scale = Vector3.zero;
                if (SyncsScale(pick) && HoverLogVariant.Get(variant) is { } hoverVariant)
                {
                    var along = axis == "Y" ? Vector3.up : axis == "X" ? Vector3.right : Vector3.forward;
                    var cross = Vector3.Scale(size, Vector3.one - along);
                    float thickness = Mathf.Max(cross.x, Mathf.Max(cross.y, cross.z));
                    float lengthScale = hoverVariant.Length / Mathf.Max(0.01f, LongSide(size));
                    // The 0.45 factor sets the disguise thickness to 45% of the variant's
                    // thickness; the 0.01 floor avoids a divide by zero on a flat bound.
                    float thicknessScale = 0.45f * hoverVariant.Thickness / Mathf.Max(0.01f, thickness);
                    // Multiplies the prefab's own local scale, so one along the long axis and the
                    // other two by the thickness factor.
                    scale = Vector3.Scale(pick.transform.localScale, along * lengthScale + (Vector3.one - along) * thicknessScale);
                }
                s_scales[variant] = scale;
                CyreRaPlugin.Log.LogInfo($"{variant} logs show as {pick.name} to players without the mod (long side {axis}, size {size}" +
                    (scale != Vector3.zero ? $", scaled {scale} to match)." : ", not scalable: the hover log grows to match)."));
            }
            else CyreRaPlugin.Log.LogWarning("No vanilla tree log found to disguise hover logs as; players without the mod won't see them.");
        }
        s_disguises[variant] = (prefab, euler);
        return (prefab, euler);
    }
}
