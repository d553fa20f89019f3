// Stand-in for the game's items: ItemDrop and its item data, the Inventory grid (stacking, free slots,
// change callback, saving), the inventory UI grid, and ObjectDB, the item registry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public enum ItemType { None, Material, OneHandedWeapon, Bow, Shield, Helmet, Trophy, TwoHandedWeapon, TwoHandedWeaponLeft, Tool }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public ItemType m_itemType = ItemType.Material;
        public float m_scaleByQuality;
        public List<ItemStand.OrientationSettings> m_itemStandOffsets = new();
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;

        // The shared data stays shared, as in the game.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Vector3 GetScale(float quality) => Vector3.one * (1f + (quality - 1f) * m_shared.m_scaleByQuality);
    }

    public ItemData m_itemData = new();

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        transform.localScale = m_itemData.GetScale(quality);
    }

    private static int Key(string field, int index) => ((index < 0 ? "" : index + "_") + field).GetStableHashCode();

    /// <summary>
    /// Only stack, quality and variant are written in this stub and loaded back; the game's method
    /// also stores durability and the crafter.
    /// </summary>
    public static void SaveToZDO(ItemData item, ZDO zdo, int index = -1)
    {
        zdo.Set(Key("stack", index), item.m_stack);
        zdo.Set(Key("quality", index), item.m_quality);
        zdo.Set(Key("variant", index), item.m_variant);
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo, int index = -1)
    {
        item.m_stack = zdo.GetInt(Key("stack", index), item.m_stack);
        item.m_quality = zdo.GetInt(Key("quality", index), item.m_quality);
        item.m_variant = zdo.GetInt(Key("variant", index), item.m_variant);
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width;
    private readonly int m_height;

    public Action m_onChanged;

    /// <summary>
    /// Name and background are dropped here, unlike the game's inventory, which keeps them.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab.name : i.m_shared.m_name) == name && (quality < 0 || i.m_quality == quality));

    private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    private List<Vector2i> FreeSlots()
    {
        var free = new List<Vector2i>();
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) free.Add(new Vector2i(x, y));
        return free;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = item.m_shared.m_maxStackSize;
        int room = FreeSlots().Count * max + m_inventory.Where(i => Same(i, item)).Sum(i => Math.Max(0, max - i.m_stack));
        return room >= stack;
    }

    /// <summary>Tops up stacks of the same item first, then fills free slots; all of it or nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack, max = item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData have in m_inventory.Where(i => Same(i, item)))
        {
            int put = Math.Min(left, max - have.m_stack);
            if (put <= 0) continue;
            have.m_stack += put;
            left -= put;
        }
        foreach (Vector2i slot in FreeSlots())
        {
            if (left <= 0) break;
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Math.Min(left, max);
            part.m_gridPos = slot;
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    /// <summary>Puts an amount of the item in one slot, onto the same item there when merge is set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool merge)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            part.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(part);
        }
        else if (merge && Same(there, item) && there.m_stack + amount <= item.m_shared.m_maxStackSize)
            there.m_stack += amount;
        else
            return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // One line per item: prefab, stack, quality, variant, column, row.
    internal string Save() => string.Join("\n", m_inventory.Select(i =>
        string.Join(",", i.m_dropPrefab.name, i.m_stack, i.m_quality, i.m_variant, i.m_gridPos.x, i.m_gridPos.y)));

    /// <summary>
    /// A comma-separated text form is read here; the game loads an inventory from a ZPackage
    /// instead.
    /// </summary>
    internal void Load(string saved)
    {
        m_inventory.Clear();
        foreach (string line in saved.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = line.Split(',');
            // An unknown prefab name makes this stub throw, where the game logs it and skips that
            // item.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(f[0]);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = int.Parse(f[1]);
            item.m_quality = int.Parse(f[2]);
            item.m_variant = int.Parse(f[3]);
            item.m_gridPos = new Vector2i(int.Parse(f[4]), int.Parse(f[5]));
            m_inventory.Add(item);
        }
        Changed();
    }

    private void Changed() => m_onChanged?.Invoke();
}

public class InventoryElement
{
    public Vector2i m_pos;
    public ItemDrop.ItemData m_item;
}

/// <summary>The inventory panel's grid of slot elements; rebuilt when the inventory's size differs.</summary>
public class InventoryGrid : MonoBehaviour
{
    private int m_width;
    private int m_height;
    private List<InventoryElement> m_elements = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        int w = inventory.GetWidth(), h = inventory.GetHeight();
        if (m_width != w || m_height != h)
        {
            m_elements.Clear();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    m_elements.Add(new InventoryElement { m_pos = new Vector2i(x, y) });
            m_width = w;
            m_height = h;
        }
        foreach (InventoryElement e in m_elements) e.m_item = inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new();

    private void Awake()
    {
        instance = this;
        foreach (GameObject item in m_items) item.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = item;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i.name.GetStableHashCode() == hash);
}
