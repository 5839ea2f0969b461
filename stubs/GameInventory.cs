/*
 * Plain stand-in for the game's inventory, which is not on these machines: a grid of cells, each
 * holding at most one stack. Its own stacking fills partial stacks up to their m_maxStackSize and
 * then takes an empty cell, so a disabled plug-in leaves this behaviour. Patched methods are not
 * inlined, so that every call reaches the patch.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A grid of m_width by m_height cells holding item stacks.
/// </summary>
public class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new();
    public Action m_onChanged;

    public Inventory(string name, int width, int height)
    {
        m_name = name;
        m_width = width;
        m_height = height;
    }

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>
    /// Whether stack items (all of the item when stack is 0 or less) fit into the partial stacks
    /// and the empty cells.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        long emptyCells = m_width * m_height - m_inventory.Count;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + emptyCells * item.m_shared.m_maxStackSize >= stack;
    }

    /// <summary>
    /// The room left in the partial stacks of an item.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && Mathf.Approximately(item.m_worldLevel, worldLevel))
                space += Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        }
        return space;
    }

    /// <summary>
    /// The first stack of an item with that quality that still has room, or null.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        return m_inventory.Find(i => i.m_shared.m_name == name && i.m_quality == quality
            && Mathf.Approximately(i.m_worldLevel, worldLevel) && i.m_stack < i.m_shared.m_maxStackSize);
    }

    /// <summary>
    /// Picks an item up: fills partial stacks, then empty cells, a full stack each. On a full grid
    /// it returns false and the item keeps what did not fit.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize;
        while (item.m_stack > 0)
        {
            ItemDrop.ItemData free = max > 1 ? FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel) : null;
            if (free != null)
            {
                item.m_stack -= MoveInto(free, item.m_stack);
                continue;
            }
            Vector2i cell = FindEmptySlot(TopFirst(item));
            if (cell.x < 0)
            {
                break;
            }
            if (item.m_stack <= max)
            {
                item.m_gridPos = cell;
                m_inventory.Add(item);
                break;
            }
            else
            {
                ItemDrop.ItemData stack = item.Clone();
                stack.m_stack = max;
                stack.m_gridPos = cell;
                m_inventory.Add(stack);
                item.m_stack -= max;
            }
        }
        Changed();
        return item.m_stack == 0 || m_inventory.Contains(item);
    }

    /// <summary>
    /// Puts an item into a cell: an empty cell takes it, a stack of the same item takes what fits.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        else if (SameItem(there, item))
        {
            item.m_stack -= MoveInto(there, item.m_stack);
        }
        Changed();
        return there == null || item.m_stack == 0;
    }

    /// <summary>
    /// Drag and drop: places amount of the item at (x, y) as a new stack in an empty cell, or, when
    /// merging is allowed, into a stack of the same item there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowMerge)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;

        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = amount;
            stack.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(stack);
        }
        else if (!allowMerge || !SameItem(there, item) || MoveInto(there, amount) == 0)
        {
            return false;
        }
        Changed();
        return true;
    }

    /// <summary>
    /// The first empty cell, row by row from the top (or from the bottom), or (-1, -1) when the
    /// grid is full.
    /// </summary>
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>
    /// Whether an item fills the grid from the top row; every item does here.
    /// </summary>
    public bool TopFirst(ItemDrop.ItemData item) => true;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    }

    /// <summary>
    /// Tells the m_onChanged listener that the contents changed.
    /// </summary>
    public void Changed()
    {
        m_onChanged?.Invoke();
    }

    public void Changed(bool success, bool cheated) => Changed();

    /// <summary>
    /// Writes each stack: prefab name, count, quality, variant, crafter, world level and cell.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg) => Load(pkg, false);

    /// <summary>
    /// Reads what Save wrote, each stack made from its prefab in ObjectDB; stacks of unknown items
    /// are dropped. Unless appending, the old contents go first.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg, bool append)
    {
        if (!append) m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(pkg.ReadString());
            ItemDrop.ItemData item = prefab?.GetComponent<ItemDrop>().m_itemData.Clone() ?? new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_worldLevel = pkg.ReadInt();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            if (prefab != null) m_inventory.Add(item);
        }
        Changed();
    }

    private static bool SameItem(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;
    }

    /// <summary>
    /// Moves up to amount into a stack, as far as its room goes; returns how many moved.
    /// </summary>
    private static int MoveInto(ItemDrop.ItemData stack, int amount)
    {
        int moved = Math.Max(0, Math.Min(amount, stack.m_shared.m_maxStackSize - stack.m_stack));
        stack.m_stack += moved;
        return moved;
    }
}
