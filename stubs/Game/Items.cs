// Stand-in for the game's items (not the real game): item data, dropped items, inventories and the
// item database.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    // The items lying in the world.
    public static readonly List<ItemDrop> s_instances = new();
    public ItemData m_itemData = new();

    private void Awake() => s_instances.Add(this);

    private void OnDestroy() => s_instances.Remove(this);

    // Puts a stack of the item in the world.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public int m_quality = 1;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public class SharedData
    {
        public string m_name = "";
        public float m_weight = 1f;
        public int m_maxStackSize = 1;
        public bool m_teleportable = true;
        public PieceTable m_buildPieces;
    }
}

// Slots of width by height; each holds a stack of one item at one quality.
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    // The whole stack goes in, onto stacks of the same item first, or nothing does.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize;
        List<ItemDrop.ItemData> stacks = m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality).ToList();
        int room = stacks.Sum(i => max - i.m_stack) + (m_width * m_height - m_inventory.Count) * max;
        if (item.m_stack > room)
        {
            return false;
        }
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in stacks)
        {
            int moved = Mathf.Min(left, max - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = Mathf.Min(left, max);
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        return true;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => Matching(name, quality).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in Matching(name, itemQuality).ToList())
        {
            int taken = Mathf.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0)
            {
                m_inventory.Remove(item);
            }
        }
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public float GetTotalWeight() => m_inventory.Sum(i => i.m_shared.m_weight * i.m_stack);

    public bool IsTeleportable() => m_inventory.All(i => i.m_shared.m_teleportable);

    public void RemoveAll() => m_inventory.Clear();

    private IEnumerable<ItemDrop.ItemData> Matching(string name, int quality) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality));
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    private void Awake()
    {
        instance = this;
        foreach (GameObject item in m_items)
        {
            item.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = item;
        }
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}
