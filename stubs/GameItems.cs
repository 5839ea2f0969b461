/*
 * Plain stand-in for the game's item classes, which are not on these machines: grid positions, the
 * save package, item drops with their item and shared data, and the item database. Each method
 * does the plain thing its name says, so that the plug-in's patches have real methods and data to
 * work on. Patched methods are not inlined, so that every call reaches the patch.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A cell of an inventory grid.
/// </summary>
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString() => $"({x}, {y})";
}

/// <summary>
/// A buffer that saved data is written to and read back from, in the same order.
/// </summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);

    public void Write(long data) => m_writer.Write(data);

    public void Write(string data) => m_writer.Write(data);

    public int ReadInt() => m_reader.ReadInt32();

    public long ReadLong() => m_reader.ReadInt64();

    public string ReadString() => m_reader.ReadString();

    public void SetPos(int pos) => m_stream.Position = pos;
}

/// <summary>
/// An item lying in the world; its item data is what an inventory holds once it is picked up.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    /// <summary>
    /// Links the drop to its prefab in the item database, found by its name without "(Clone)".
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(gameObject.name.Replace("(Clone)", ""));
    }

    /// <summary>
    /// Called once a drop has been newly created in the world; there is nothing more to set up
    /// for it here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnCreateNew(ItemDrop item)
    {
    }

    /// <summary>
    /// A spawned copy owns its item data and its shared data, as an instantiated object does.
    /// </summary>
    internal override Component Copy()
    {
        ItemDrop copy = (ItemDrop)base.Copy();
        copy.m_itemData = m_itemData.Clone();
        copy.m_itemData.m_shared = m_itemData.m_shared.Copy();
        return copy;
    }

    /// <summary>
    /// One stack of an item: its count, cell and the properties that tell stacks apart.
    /// </summary>
    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();

        /// <summary>
        /// A copy with its own custom data that shares the shared data.
        /// </summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>
        /// The definition that all stacks of an item share.
        /// </summary>
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;

            internal SharedData Copy() => (SharedData)MemberwiseClone();
        }

        /// <summary>
        /// The kinds of item.
        /// </summary>
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            Ammo,
            AmmoNonEquipable,
            Trophy,
            Fish,
            Misc,
            OneHandedWeapon,
            TwoHandedWeapon,
            TwoHandedWeaponLeft,
            Bow,
            Shield,
            Tool,
            Torch,
            Helmet,
            Chest,
            Legs,
            Shoulder,
            Hands,
            Utility,
            Trinket,
            Customization,
            Attach_Atgeir
        }
    }
}

/// <summary>
/// The item database: every item prefab, found by name.
/// </summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new();
    private readonly Dictionary<string, GameObject> m_itemByName = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    /// <summary>
    /// Takes over the items of another database.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        UpdateRegisters();
    }

    /// <summary>
    /// Rebuilds the lookup by name from m_items.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByName.Clear();
        foreach (GameObject item in m_items)
            m_itemByName[item.name] = item;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_itemByName.TryGetValue(name, out GameObject prefab) ? prefab : null;
    }
}
