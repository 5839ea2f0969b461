/*
 * Plain stand-in for the rest of the game that the plug-in touches, which is not on these
 * machines: the local player, containers, the inventory screen with its grid and split dialog,
 * chat, text input, the on-screen messages, input and logging helpers and the cheat flags. Each
 * method does the plain thing its name says; nothing is drawn, and messages are printed. Patched
 * methods are not inlined, so that every call reaches the patch.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The player, with an 8 by 4 inventory.
/// </summary>
public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private readonly Inventory m_inventory = new("Inventory", 8, 4);

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// The player has entered the world and is now the local player.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        m_localPlayer = this;
    }

    public void Save(ZPackage pkg) => m_inventory.Save(pkg);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg) => m_inventory.Load(pkg);

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

/// <summary>
/// A chest with its own inventory.
/// </summary>
public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 6;
    public int m_height = 4;
    private Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_inventory = new Inventory(m_name, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Would reload the contents if another player changed them; with nobody else here the
    /// inventory stays as it is.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckForChanges()
    {
    }

    private void Update()
    {
        CheckForChanges();
    }
}

/// <summary>
/// The inventory screen: shown with or without a container, and owner of the split dialog.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public Container m_currentContainer;
    public SplitDialog m_splitDialog = new();
    public InventoryGrid m_playerGrid = new();
    private bool m_visible;
    private ItemDrop.ItemData m_splitItem;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        m_splitDialog.Hide();
    }

    public bool IsContainerOpen() => m_currentContainer != null;

    /// <summary>
    /// Opens the split dialog for a stack, its slider from 1 to the stack's count.
    /// </summary>
    public void ShowSplitDialog(ItemDrop.ItemData item)
    {
        m_splitItem = item;
        m_splitDialog.Show(item.m_stack);
    }

    private void Update()
    {
        UpdateSplitDialog();
    }

    /// <summary>
    /// Runs each frame: the dialog closes once the stack it splits is gone.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSplitDialog()
    {
        if (m_splitDialog.IsActive && (m_splitItem == null || m_splitItem.m_stack <= 0))
            m_splitDialog.Hide();
    }
}

/// <summary>
/// The dialog that asks how many of a stack to split off.
/// </summary>
public class SplitDialog
{
    public Slider m_splitSlider = new();
    public Text m_splitAmount = new();

    public bool IsActive { get; private set; }

    /// <summary>
    /// Moves the slider and updates the label.
    /// </summary>
    public float SliderValue
    {
        get => m_splitSlider.value;
        set
        {
            m_splitSlider.value = value;
            SliderChanged(m_splitSlider.value);
        }
    }

    /// <summary>
    /// Shows the dialog with the slider from 1 to max, starting at half.
    /// </summary>
    public void Show(int max)
    {
        m_splitSlider.minValue = 1;
        m_splitSlider.maxValue = max;
        IsActive = true;
        SliderValue = Mathf.CeilToInt(max / 2f);
    }

    public void Hide() => IsActive = false;

    /// <summary>
    /// Writes the label as "value/max".
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SliderChanged(float value)
    {
        m_splitAmount.text = $"{(int)value}/{(int)m_splitSlider.maxValue}";
    }
}

/// <summary>
/// The grid of slots that shows an inventory.
/// </summary>
public class InventoryGrid
{
    public Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        UpdateGui();
    }

    /// <summary>
    /// One element per cell; an occupied cell shows "count/max", hidden for items that do not
    /// stack, and an empty cell shows nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui()
    {
        int cells = m_inventory.GetWidth() * m_inventory.GetHeight();
        while (m_elements.Count < cells) m_elements.Add(new InventoryElement());
        m_elements.RemoveRange(cells, m_elements.Count - cells);
        foreach (InventoryElement element in m_elements)
        {
            element.m_amount.enabled = false;
            element.m_amount.text = "";
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            InventoryElement element = GetElement(item.m_gridPos.x, item.m_gridPos.y, m_inventory.GetWidth());
            element.m_amount.enabled = item.m_shared.m_maxStackSize > 1;
            element.m_amount.text = $"{item.m_stack}/{item.m_shared.m_maxStackSize}";
        }
    }

    public InventoryElement GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return index >= 0 && index < m_elements.Count ? m_elements[index] : null;
    }
}

/// <summary>
/// One slot of a grid.
/// </summary>
public class InventoryElement
{
    public Text m_amount = new();
}

/// <summary>
/// The chat window, which can hold the keyboard focus.
/// </summary>
public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool m_hasFocus;

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus() => m_hasFocus;
}

/// <summary>
/// A text input box, which takes the keyboard while shown.
/// </summary>
public static class TextInput
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

/// <summary>
/// Messages on the screen; here they are printed.
/// </summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft,
        Center
    }

    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text)
    {
        Console.WriteLine($"[HUD {type}] {text}");
    }
}

/// <summary>
/// The game's input layer over the engine's.
/// </summary>
public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}

/// <summary>
/// The game's log.
/// </summary>
public static class ZLog
{
    public static void LogWarning(object o) => Console.WriteLine($"[Warning] {o}");
}

/// <summary>
/// Whether cheats were used; there is no cheat console here.
/// </summary>
public static class Achievements
{
    public static bool IsCheatedAtAll() => false;
}

/// <summary>
/// Profile flags.
/// </summary>
public static class PlayerProfile
{
    public static bool s_bypassCheatChecks;
}
