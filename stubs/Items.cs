// Stand-in for the host game's items: ObjectDB, ItemDrop with its ItemData, the 8×4 Inventory and
// the Hammer's PieceTable.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public sealed class ItemData
    {
        public sealed class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public PieceTable m_buildPieces;
            public Sprite[] m_icons = new Sprite[0];
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_pickedUp;
        public bool m_cheated;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>A copy that shares the item's shared data and has its own custom data.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }

    public ItemData m_itemData = new ItemData();

    public string GetHoverName() { return m_itemData.m_shared.m_name; }
    public string GetHoverText() { return Localization.instance.Localize(m_itemData.m_shared.m_name + " ×" + m_itemData.m_stack + "\n[<color=yellow><b>$KEY_Use</b></color>] Pick up"); }

    /// <summary>Picking up moves the stack into the player's inventory and removes it from the ground.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var item = m_itemData.Clone();
        if (item.m_dropPrefab == null) item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (!user.GetInventory().AddItem(item)) { user.Message(MessageHud.MessageType.Center, "Inventory is full"); return true; }
        user.Message(MessageHud.MessageType.TopLeft, "Picked up " + item.m_shared.m_name + " ×" + item.m_stack);
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }
    public bool UseItem(Humanoid user, ItemData item) { return false; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    /// <summary>Takes the item list of another database, as the game does when a world is joined.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) { m_items = other.m_items.ToList(); }

    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(x => x != null && x.name == name); }
}

/// <summary>Slots that hold stacks up to the item's stack size.</summary>
public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    private readonly int slots;
    public Inventory(int width, int height) { slots = width * height; }

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) { return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_customData.Count == 0 && b.m_customData.Count == 0; }

    public List<ItemDrop.ItemData> GetAllItems() { return items; }
    /// <summary>
    /// matchWorldLevel is ignored in this stub, as is worldLevelBased in the RemoveItem below, so
    /// world level never narrows a match; the game's Inventory uses these flags to compare an
    /// item's world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) { return items.Where(x => x.m_shared.m_name == name && (quality < 0 || x.m_quality == quality)).Sum(x => x.m_stack); }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int room = items.Where(x => SameKind(x, item)).Sum(x => Math.Max(0, x.m_shared.m_maxStackSize - x.m_stack)) + (slots - items.Count) * item.m_shared.m_maxStackSize;
        return room >= stack;
    }

    /// <summary>Tops up stacks of the same kind, then fills free slots; refuses the whole item when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var stack in items.Where(x => SameKind(x, item)))
        {
            int moved = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            if (moved > 0) { stack.m_stack += moved; left -= moved; }
        }
        while (left > 0)
        {
            var part = item.Clone(); part.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            items.Add(part); left -= part.m_stack;
        }
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in items.Where(x => x.m_shared.m_name == name && (itemQuality < 0 || x.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken; amount -= taken;
            if (item.m_stack == 0) items.Remove(item);
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!items.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) items.Remove(item);
        return true;
    }
}
