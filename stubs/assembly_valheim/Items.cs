// Plain stand-in for the host game's items, which cannot be had here: item drops, item data and
// inventories, the item members of humanoids and players, and the crafting screen.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps items, inventories, crafting and equipment slots as plain in-memory state: inventories
/// merge and place stacks on a grid, crafting writes its result straight into the player's bag, and
/// equipping only sets slot fields on the character.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public static List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public bool m_piece;

    private void Awake()
    {
        m_nview ??= GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = gameObject;
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    public bool IsPiece() => m_piece;

    /// <summary>
    /// Merges other drops of the same item into this one while the whole source stack fits. The
    /// capacity test is a conditional expression so the comparison is a single bgt in any build.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoStackItems()
    {
        if (m_itemData.m_shared.m_maxStackSize <= 1 || m_itemData.m_stack >= m_itemData.m_shared.m_maxStackSize) return;
        foreach (ItemDrop other in s_instances.ToArray())
        {
            if (other == this || !other || other.m_itemData.m_shared.m_name != m_itemData.m_shared.m_name ||
                other.m_itemData.m_quality != m_itemData.m_quality) continue;
            int space = m_itemData.m_shared.m_maxStackSize - m_itemData.m_stack;
            if (other.m_itemData.m_stack > space) continue;
            m_itemData.m_stack += other.m_itemData.m_stack;
            other.m_itemData.m_stack = 0;
            s_instances.Remove(other);
            Destroy(other.gameObject);
        }
    }

    /// <summary>Reads an item from object data; the keys carry the given prefix (a stand slot).</summary>
    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index)
    {
        string p = index < 0 ? "" : index + "_";
        itemData.m_durability = zdo.GetFloat(p + "durability", itemData.m_durability);
        itemData.m_stack = zdo.GetInt(p + "stack", itemData.m_stack);
        itemData.m_quality = zdo.GetInt(p + "quality", itemData.m_quality);
        itemData.m_variant = zdo.GetInt(p + "variant", itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong(p + "crafterID", itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString(p + "crafterName", itemData.m_crafterName);
        itemData.m_worldLevel = zdo.GetInt(p + "worldLevel", itemData.m_worldLevel);
        int count = zdo.GetInt(p + "dataCount", 0);
        itemData.m_customData.Clear();
        for (int i = 0; i < count; i++)
            itemData.m_customData[zdo.GetString(p + "data_" + i)] = zdo.GetString(p + "data__" + i);
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public bool m_pickedUp;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable() => m_shared.m_itemType != SharedData.ItemType.Material &&
            m_shared.m_itemType != SharedData.ItemType.Consumable;

        public bool IsSameType(ItemData other) =>
            other != null && m_shared.m_name == other.m_shared.m_name &&
            m_quality == other.m_quality && m_variant == other.m_variant;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeight(int stackOverride = -1) =>
            m_shared.m_weight * (stackOverride < 0 ? m_stack : stackOverride);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetNonStackedWeight() => m_shared.m_weight;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor(int quality, float worldLevel) =>
            m_shared.m_armor + Math.Max(0, quality - 1) * m_shared.m_armorPerLevel + worldLevel * m_shared.m_armorPerLevel;

        public class SharedData
        {
            public enum ItemType { Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Ammo, TwoHandedWeapon, Torch, Shoulder, Utility, Tool, Trinket }

            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_breakReturnIngreientsAmount;
        }
    }
}

/// <summary>A grid of item stacks; each item keeps its own cell in m_gridPos.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private string m_name;
    private int m_width;
    private int m_height;
    public Action m_onChanged;

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public bool TopFirst(ItemDrop.ItemData item) => item.m_shared.m_itemType != ItemDrop.ItemData.SharedData.ItemType.Material;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int i = 0; i < m_height; i++)
        {
            int y = topFirst ? i : m_height - 1 - i;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == (int)worldLevel &&
                item.m_stack < item.m_shared.m_maxStackSize) return item;
        return null;
    }

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel)
                space += item.m_shared.m_maxStackSize - item.m_stack;
        return space;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int room = FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize;
        return room >= stack;
    }

    /// <summary>Automatic add: fills free stacks of the same item first, then empty cells.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        while (item.m_stack > 0)
        {
            ItemDrop.ItemData target = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
            if (target != null && target != item)
            {
                int moved = Math.Min(item.m_stack, target.m_shared.m_maxStackSize - target.m_stack);
                target.m_stack += moved;
                item.m_stack -= moved;
                continue;
            }
            Vector2i cell = FindEmptySlot(TopFirst(item));
            if (cell.x < 0) break;
            ItemDrop.ItemData placed = item;
            if (item.m_stack > item.m_shared.m_maxStackSize)
            {
                placed = item.Clone();
                placed.m_stack = item.m_shared.m_maxStackSize;
                item.m_stack -= placed.m_stack;
            }
            else
            {
                if (m_inventory.Contains(item)) break;
            }
            placed.m_gridPos = cell;
            m_inventory.Add(placed);
            if (placed == item) break;
        }
        Changed();
        return true;
    }

    /// <summary>Add at a given cell, merging into a matching stack there or falling back to an automatic add.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there == null && pos.x >= 0 && pos.y >= 0 && pos.x < m_width && pos.y < m_height)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
            Changed();
            return true;
        }
        if (there != null && there.IsSameType(item) && there.m_stack < there.m_shared.m_maxStackSize)
        {
            ItemDrop.ItemData target = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
            if (target != there) target = there;
            int moved = Math.Min(item.m_stack, target.m_shared.m_maxStackSize - target.m_stack);
            target.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack == 0) { Changed(); return true; }
        }
        Vector2i cell = FindEmptySlot(TopFirst(item));
        if (cell.x < 0) return false;
        item.m_gridPos = cell;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    /// <summary>Places amount of item at x,y: an empty cell gets a split-off copy, a same-type stack takes what fits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool pickedUp = false)
    {
        amount = Math.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            copy.m_equipped = false;
            m_inventory.Add(copy);
            item.m_stack -= amount;
            Changed();
            return true;
        }
        if (there == item || !there.IsSameType(item)) return false;
        int moved = Math.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
        if (moved <= 0) return false;
        there.m_stack += moved;
        item.m_stack -= moved;
        Changed();
        return true;
    }

    /// <summary>
    /// Creates an item from its prefab name (a bare item when the scene knows no such prefab) and adds
    /// it at pos (falling back to any free cell), or anywhere without one.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool worldLevelBased = false, bool pickedUp = false, bool dropIfFull = false)
    {
        GameObject prefab = ZNetScene.instance?.GetPrefab(name);
        ItemDrop known = prefab ? prefab.GetComponent<ItemDrop>() : null;
        var item = known ? known.m_itemData.Clone() : new ItemDrop.ItemData { m_shared = { m_name = name, m_maxStackSize = Math.Max(1, stack) } };
        item.m_dropPrefab = known ? prefab : null;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        if (position.x < 0 || position.y < 0)
            return AddItem(item) ? item : null;
        return AddItem(item, position) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack == 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>Moves amount of item from fromInventory to x,y here; a whole stack onto an empty cell moves the object itself.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        if (fromInventory == this && GetItemAt(x, y) == null && amount == item.m_stack)
        {
            item.m_gridPos = new Vector2i(x, y);
            Changed();
            return true;
        }
        int before = item.m_stack;
        if (!AddItem(item, amount, x, y)) return false;
        if (item.m_stack == 0) fromInventory.RemoveItem(item);
        else fromInventory.Changed();
        return item.m_stack != before;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool isUpdate = false, bool dataChanged = true) => m_onChanged?.Invoke();

    private void Changed() => Changed(false, true);
}

/// <summary>The crafting screen: upgrades or crafts one item into the player's bag.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public ItemDrop.ItemData m_craftUpgradeItem;
    public string m_craftItemName = "";
    public int m_craftAmount = 1;
    public int m_craftVariant;
    public bool m_breakOnUpgrade;
    public int m_multiCraftAmount = 1;

    private void Awake() => instance = this;

    /// <summary>
    /// Four item-creation paths (upgrade, broken upgrade refund, multi craft, single craft), one
    /// removal of the upgraded item and two reads of the break refund share.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        // Unlike the game, whose crafting checks the recipe and takes the ingredients from the
        // player, this stub consumes nothing and checks no requirement; it only removes the
        // upgraded item and adds the result.
        Inventory bag = player.GetInventory();
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        if (upgrade != null)
        {
            if (!bag.ContainsItem(upgrade)) return;
            Vector2i cell = upgrade.m_gridPos;
            int quality = upgrade.m_quality + 1;
            bag.RemoveItem(upgrade);
            if (m_breakOnUpgrade && upgrade.m_shared.m_breakReturnIngreientsAmount > 0f)
            {
                int refund = Mathf.Max(1, (int)(upgrade.m_stack * upgrade.m_shared.m_breakReturnIngreientsAmount));
                bag.AddItem(upgrade.m_shared.m_name, refund, upgrade.m_quality, upgrade.m_variant, player.GetPlayerID(), "", cell);
            }
            else
            {
                ItemDrop.ItemData made = bag.AddItem(upgrade.m_dropPrefab ? upgrade.m_dropPrefab.name : upgrade.m_shared.m_name, upgrade.m_stack, quality, upgrade.m_variant,
                    player.GetPlayerID(), "", cell);
                if (made != null) made.m_customData = new Dictionary<string, string>(upgrade.m_customData);
            }
            m_craftUpgradeItem = null;
            return;
        }
        if (m_multiCraftAmount > 1)
        {
            for (int i = 0; i < m_multiCraftAmount; i++)
                bag.AddItem(m_craftItemName, m_craftAmount, 1, m_craftVariant, player.GetPlayerID(), "", new Vector2i(-1, -1));
            return;
        }
        bag.AddItem(m_craftItemName, m_craftAmount, 1, m_craftVariant, player.GetPlayerID(), "", new Vector2i(-1, -1));
    }
}

public partial class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;

    protected Inventory m_inventory;

    public Inventory GetInventory() => m_inventory ??= new Inventory("Inventory", 8, 4);

    /// <summary>Puts the item into the slot its type selects; hand items replace what the hand held.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        if (item.m_equipped) return true;
        // Only the slot fields and m_equipped change here; the game also shows the equipped item
        // on the character, which this stub does not.
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.SharedData.ItemType.Shield:
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.SharedData.ItemType.Bow:
            case ItemDrop.ItemData.SharedData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.SharedData.ItemType.Torch:
            case ItemDrop.ItemData.SharedData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.SharedData.ItemType.Tool:
                UnequipItem(m_rightItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.SharedData.ItemType.Helmet:
                UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.SharedData.ItemType.Chest:
                UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.SharedData.ItemType.Legs:
                UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.SharedData.ItemType.Ammo:
                UnequipItem(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                break;
            case ItemDrop.ItemData.SharedData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.SharedData.ItemType.Utility:
                UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.SharedData.ItemType.Trinket:
                UnequipItem(m_trinketItem, triggerEquipEffects);
                m_trinketItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        item.m_equipped = false;
    }

    /// <summary>Drops amount of item from inventory onto the ground as a new drop.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || !inventory.ContainsItem(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        UnequipItem(item, true);
        ItemDrop.ItemData dropped = item.Clone();
        dropped.m_stack = amount;
        dropped.m_equipped = false;
        inventory.RemoveItem(item, amount);
        // Unlike the game, which spawns the item's drop prefab in the world, the drop here is a
        // new empty GameObject that carries only an ItemDrop.
        var go = new GameObject("drop " + item.m_shared.m_name);
        go.transform.position = transform.position + transform.forward;
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = dropped;
        return true;
    }
}

public partial class Player : Humanoid
{
    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip }

        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_duration;
        public float m_time;
    }

    public List<MinorActionData> m_actionQueue = new List<MinorActionData>();

    /// <summary>Queues a timed equip (or unequip) of item that completes after duration seconds.</summary>
    public void QueueEquipAction(ItemDrop.ItemData item, float duration = 0.5f, bool unequip = false)
    {
        if (item == null) return;
        m_actionQueue.Add(new MinorActionData
        {
            m_type = unequip ? MinorActionData.ActionType.Unequip : MinorActionData.ActionType.Equip,
            m_item = item,
            m_duration = duration
        });
    }

    /// <summary>Advances the first queued action by dt; a finished equip calls EquipItem once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        MinorActionData action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Equip)
            EquipItem(action.m_item, true);
        else if (action.m_type == MinorActionData.ActionType.Unequip)
            UnequipItem(action.m_item, true);
    }
}
