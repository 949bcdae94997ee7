// Stand-in for the game's build pieces and world objects (not the real game): pieces and their
// costs, the hammer's piece table, crafting stations, building wear, containers, carts, tree logs,
// portals, doors, signs and effects.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new();
    public Requirement[] m_resources = new Requirement[0];

    public enum PieceCategory
    {
        Misc
    }

    [System.Flags]
    public enum UsageTagFlags
    {
        None = 0,
        NotInTutorial = 1
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class PieceTable
{
    public List<GameObject> m_pieces = new();
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_stations = new();
    public string m_name = "";
    public float m_rangeBuild = 20f;
    public int m_level = 1;

    private void Awake() => s_stations.Add(this);

    private void OnDestroy() => s_stations.Remove(this);

    public int GetLevel() => m_level;

    // A station of that name standing in range of the point.
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        s_stations.FirstOrDefault(s => s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public EffectList m_hitEffect = new();
    public EffectList m_destroyedEffect = new();
    public float m_health = 100f;

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    /// <summary>
    /// In this stub, damage comes straight off m_health, unlike the game, where a hit goes through
    /// the piece's network view and its material's damage modifiers.
    /// </summary>
    public void Damage(HitData hit) => m_health -= hit.GetTotalDamage();
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy;
    public bool m_checkGuardStone = true;
    public bool m_autoDestroyEmpty;
    public Vagon m_wagon;
    public GameObject m_open;
    public GameObject m_closed;
    public ZNetView m_rootObjectOverride;
    public Inventory m_inventory;

    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    /// <summary>
    /// This stub only makes an empty inventory of the set size, while the game's container also
    /// loads its saved contents from its network object.
    /// </summary>
    private void Awake() => m_inventory = new Inventory(m_width, m_height);

    public Inventory GetInventory() => m_inventory;
}

public class Vagon : MonoBehaviour
{
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // Someone is pulling it. A destroyed cart's view has no ZDO left, so this throws on one.
    public bool InUse() => m_nview.GetZDO().GetLong(ZDOVars.s_user) != 0L;
}

public class TreeLog : MonoBehaviour
{
}

public class TeleportWorld : MonoBehaviour
{
    // The portal this one leads to, and how far in front of it travellers come out.
    public TeleportWorld m_target;
    public float m_exitDistance = 2f;

    public void Teleport(Player player)
    {
        if (m_target != null)
        {
            Transform exit = m_target.transform;
            player.TeleportTo(exit.position + exit.forward * m_exitDistance, exit.rotation, true);
        }
    }
}

public class TeleportWorldTrigger : MonoBehaviour
{
    public TeleportWorld m_teleportWorld;
}

public class Door : MonoBehaviour
{
}

public class Sign : MonoBehaviour
{
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects() => m_effectPrefabs.Any(e => e.m_prefab != null);

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null) =>
        m_effectPrefabs.Where(e => e.m_prefab != null).Select(e =>
        {
            GameObject effect = Object.Instantiate(e.m_prefab, basePos, baseRot);
            effect.transform.SetParent(baseParent, true);
            return effect;
        }).ToArray();

    public class EffectData
    {
        public GameObject m_prefab;
    }
}
