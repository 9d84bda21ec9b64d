// Stand-in for the game's items, inventories, vendors, recipes and prefab registries.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // A spawned copy gets its own item data, shared data included.
    internal override Component Clone(GameObject owner)
    {
        var copy = (ItemDrop)base.Clone(owner);
        copy.m_itemData = m_itemData.Clone();
        copy.m_itemData.m_shared = m_itemData.m_shared.Clone();
        return copy;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public enum ItemType
        {
            Material,
            Consumable
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public StatusEffect m_consumeStatusEffect;

            internal SharedData Clone()
            {
                return (SharedData)MemberwiseClone();
            }
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    // Fills existing stacks of the item first, then starts new ones.
    public void AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData template = prefab.GetComponent<ItemDrop>().m_itemData;
        // There is no grid or size limit here, so every amount is taken; the game's inventory has
        // a fixed width and height and can run out of room.
        int max = System.Math.Max(1, template.m_shared.m_maxStackSize);
        while (amount > 0)
        {
            ItemDrop.ItemData stack = m_inventory.FirstOrDefault(item =>
                item.m_shared.m_name == template.m_shared.m_name && item.m_stack < max);
            if (stack == null)
            {
                stack = template.Clone();
                stack.m_stack = 0;
                stack.m_dropPrefab = prefab;
                m_inventory.Add(stack);
            }

            int added = System.Math.Min(amount, max - stack.m_stack);
            stack.m_stack += added;
            amount -= added;
        }
    }

    public int CountItems(string name)
    {
        return m_inventory.Where(item => item.m_shared.m_name == name).Sum(item => item.m_stack);
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(item => item.m_shared.m_name == name).ToArray())
        {
            int taken = System.Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0)
            {
                m_inventory.Remove(item);
            }
        }
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
    }
}

public class Trader : MonoBehaviour
{
    public List<TradeItem> m_items = new List<TradeItem>();

    /// <summary>
    /// Returns every item; the game's version leaves out items whose required global key is not
    /// set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems()
    {
        return new List<TradeItem>(m_items);
    }

    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 1;
        public EffectList m_buyPlayerEffects = new EffectList();
        public string m_tooltip = "";
        public string m_name = "";
    }
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(item => item.name == name);
    }
}

public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name)
    {
        return m_prefabs.Find(prefab => prefab.name == name);
    }
}

public class ZNetView : MonoBehaviour
{
}

public class CraftingStation : MonoBehaviour
{
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}
