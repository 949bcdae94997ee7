/*
 * Parses sled animal stats from a comma-separated config string of
 * "prefab:speed:strength[:land[:water]]" entries, reparsing only when the string changes, and
 * finds each species' feed. A hitbox component passes damage it receives to a linked hover log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CyreRa
{
/// <summary>Which animals count as sled animals, with their pull speed and strength.</summary>
public class SledSpecies
{
    public string Prefab = "";
    public float Speed;
    public float Strength;
    public float Land = 1f;
    public float Water = 1f;

    /// <summary>
    /// This holds the last parsed config text, so Get rebuilds the shared cache only when the
    /// setting differs.
    /// </summary>
    private static string s_parsed = "";
    private static readonly Dictionary<string, SledSpecies> s_species = new Dictionary<string, SledSpecies>();

    public static SledSpecies Get(string prefab)
    {
        string raw = CyreRaPlugin.SledAnimals.Value;
        if (raw != s_parsed)
        {
            s_parsed = raw;
            s_species.Clear();
            foreach (string token in raw.Split(','))
            {
                string[] parts = token.Split(':');
                // Missing or unparsable fields take defaults, and invariant culture keeps "8.5"
                // readable in any locale; for example, "Wolf:8:x" gives Speed 8, Strength 50, Land
                // 1 and Water 1.
                float Num(int i, float fallback) { float n; return parts.Length > i && float.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n) ? n : fallback; }
                // Entries need three fields and a nonblank name; a repeated name overwrites the
                // earlier entry.
                if (parts.Length < 3 || parts[0].Trim().Length == 0) continue;
                s_species[parts[0].Trim()] = new SledSpecies { Prefab = parts[0].Trim(), Speed = Num(1, 6f), Strength = Num(2, 50f), Land = Num(3, 1f), Water = Num(4, 1f) };
            }
        }
        // Unlisted prefabs give null.
        return s_species.TryGetValue(prefab, out SledSpecies s) ? s : null;
    }

    /// <summary>A species' feed: its own consume items, else the configured fallback food.</summary>
    public IEnumerable<ItemDrop> Food()
    {
        MonsterAI mon = ZNetScene.instance?.GetPrefab(Prefab)?.GetComponent<MonsterAI>();
        if (mon != null && mon.m_consumeItems != null && mon.m_consumeItems.Count > 0)
            return mon.m_consumeItems.Where(i => i != null);
        // Fallback names are trimmed, and names with no item prefab are dropped.
        return CyreRaPlugin.HareFood.Value.Split(',')
            .Select(n => ObjectDB.instance?.GetItemPrefab(n.Trim())?.GetComponent<ItemDrop>())
            .Where(i => i != null);
    }
}

/// <summary>Hover log flagged into a sled team: hits pass to the log, so the sledge stays choppable.</summary>
public class SledTeamHitbox : MonoBehaviour, IDestructible
{
    public HoverLog m_log;
    public DestructibleType GetDestructibleType() { return DestructibleType.Default; }
    /// <summary>
    /// Hits are ignored while no log is linked.
    /// </summary>
    public void Damage(HitData hit) { if (m_log != null) m_log.Damage(hit); }
}
}
