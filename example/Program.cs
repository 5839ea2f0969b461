/*
 * Example host: does what BepInEx and the game do for the plug-in, and no more. It creates the
 * plug-in as BepInEx does, sets up a player with an 8x4 inventory, the inventory screen with its
 * grid and split dialog, the message HUD and chat, and then reads one command a line from standard
 * input (see README.md) and prints what happened. At the end of input, or on "quit", it destroys
 * the plug-in, which removes its patches.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Valheim.ItemInfiniteStack.Configuration;
using Object = UnityEngine.Object;

namespace Valheim.ItemInfiniteStack.Example
{
    /// <summary>
    /// Reads commands and runs them against the plug-in and the game stand-ins.
    /// </summary>
    public static class Program
    {
        private static readonly GameObject World = new("_GameMain");
        private static ObjectDB _db;
        private static Player _player;
        private static InventoryGui _gui;
        private static Container _chest;
        /// <summary>
        /// The inventory that add, put, canadd, space, chest, list, grid and split work on; it
        /// starts as the player's and is switched by "chest" and "use".
        /// </summary>
        private static Inventory _selected;

        public static void Main()
        {
            Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // The database waits inactive until "start", so items can be defined first.
            World.SetActive(false);
            _db = World.AddComponent<ObjectDB>();
            _player = new GameObject("Player").AddComponent<Player>();
            _gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            new GameObject("MessageHud").AddComponent<MessageHud>();
            new GameObject("Chat").AddComponent<Chat>();
            _selected = _player.GetInventory();

            string line;
            // The loop ends at end of input or on a line that trims to "quit", and either way the
            // plug-in is then destroyed below.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // RemoveEmptyEntries makes a run of spaces count as one separator, so "add  Wood
                // 5" gives add, Wood and 5; tabs are not separators.
                string[] args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Blank lines and lines starting with "#" are skipped before the echo, so they
                // print nothing.
                if (args.Length == 0 || args[0].StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                try
                {
                    // A missing argument shows up as an IndexOutOfRangeException from a[n]; it and
                    // the parse errors print "error:" and the loop goes on, while any other
                    // exception ends the program.
                    Run(args);
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is OverflowException)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            Object.Destroy(plugin);
            Console.WriteLine("plug-in unloaded");
        }

        private static void Run(string[] a)
        {
            switch (a[0])
            {
                case "item":
                    DefineItem(a);
                    break;
                case "start":
                    // After the world is activated and the player spawns, each prefab's max stack
                    // and weight are printed as they stand then, so any change made to the shared
                    // data on the way shows here.
                    World.SetActive(true);
                    _player.OnSpawned(false);
                    foreach (GameObject prefab in _db.m_items)
                    {
                        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                        Console.WriteLine($"{prefab.name}: max stack {shared.m_maxStackSize}, weight {shared.m_weight}");
                    }
                    break;
                case "add":
                    ItemDrop.ItemData item = Spawn(a[1], int.Parse(a[2]));
                    // CanAddItem is asked first because AddItem lowers item.m_stack as it fills
                    // stacks and cells.
                    bool canAdd = _selected.CanAddItem(item);
                    bool added = a.Length > 3 ? _selected.AddItem(item, new Vector2i(int.Parse(a[3]), int.Parse(a[4]))) : _selected.AddItem(item);
                    // If the spawned item itself went into the grid nothing is left; otherwise its
                    // remaining count is. With the plain inventory, max stack 10, 25 items and two
                    // empty cells: two copies of 10 go in, the item keeps 5 and AddItem returns
                    // false.
                    int leftOver = _selected.m_inventory.Contains(item) ? 0 : item.m_stack;
                    Console.WriteLine($"CanAddItem {canAdd}, AddItem {added}, left over {leftOver}");
                    break;
                case "put":
                    // put NAME COUNT X Y: COUNT is both the spawned stack and the amount, with
                    // merging allowed; this overload places a copy and leaves the spawned item's
                    // count unchanged.
                    Console.WriteLine($"AddItem {_selected.AddItem(Spawn(a[1], int.Parse(a[2])), int.Parse(a[2]), int.Parse(a[3]), int.Parse(a[4]), true)}");
                    break;
                case "canadd":
                    // The count is passed twice, as the spawned stack and as the stack to check.
                    Console.WriteLine($"CanAddItem {_selected.CanAddItem(Spawn(a[1], int.Parse(a[2])), int.Parse(a[2]))}");
                    break;
                case "space":
                    // World level 0 matches the items spawned here, since nothing here sets
                    // another level.
                    Console.WriteLine($"FindFreeStackSpace {_selected.FindFreeStackSpace(Prefab(a[1]).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 0)}");
                    break;
                case "chest":
                    // Each "chest" creates a new container and selects it; the previous chest is
                    // no longer reachable through _chest.
                    _chest = new GameObject("Chest").AddComponent<Container>();
                    _selected = _chest.GetInventory();
                    Console.WriteLine($"chest {_selected.GetWidth()}x{_selected.GetHeight()} selected");
                    break;
                case "use":
                    _selected = a[1] == "player" ? _player.GetInventory()
                        : a[1] == "chest" && _chest != null ? _chest.GetInventory()
                        : throw new ArgumentException("use player, or chest once there is one");
                    Console.WriteLine($"{_selected.m_name} selected");
                    break;
                case "open":
                    // The screen opens with the chest only while the chest's inventory is
                    // selected; otherwise it opens without a container.
                    _gui.Show(_chest != null && _selected == _chest.GetInventory() ? _chest : null);
                    Console.WriteLine(_gui.IsContainerOpen() ? "inventory open with the chest" : "inventory open");
                    break;
                case "close":
                    _gui.Hide();
                    Console.WriteLine("inventory closed");
                    break;
                case "list":
                    foreach (ItemDrop.ItemData i in _selected.GetAllItems())
                        Console.WriteLine($"{i.m_gridPos} {i.m_shared.m_name} {i.m_stack}/{i.m_shared.m_maxStackSize} weight {i.m_shared.m_weight}");
                    break;
                case "grid":
                    // The player grid is refreshed from the selected inventory, even a chest, so
                    // each stack's amount label can be read back at its cell.
                    _gui.m_playerGrid.UpdateInventory(_selected);
                    foreach (ItemDrop.ItemData i in _selected.GetAllItems())
                    {
                        UnityEngine.UI.Text amount = _gui.m_playerGrid.GetElement(i.m_gridPos.x, i.m_gridPos.y, _selected.GetWidth()).m_amount;
                        Console.WriteLine($"{i.m_gridPos} \"{amount.text}\" {(amount.enabled ? "shown" : "hidden")}");
                    }
                    break;
                case "split":
                    // An empty cell raises a caught error instead of passing null to the dialog.
                    _gui.ShowSplitDialog(_selected.GetItemAt(int.Parse(a[1]), int.Parse(a[2])) ?? throw new ArgumentException("that cell is empty"));
                    PrintSplit();
                    break;
                case "slider":
                    // The invariant culture makes "2.5" parse the same on every locale.
                    _gui.m_splitDialog.SliderValue = float.Parse(a[1], CultureInfo.InvariantCulture);
                    PrintSplit();
                    break;
                case "frame":
                    bool wheel = a.Length > 2 && a[1] == "wheel";
                    // frame [wheel DELTA] [KEYS...]: key names are parsed case-insensitively, so
                    // "frame wheel 0.5 leftshift" runs one frame with a wheel delta of 0.5 and
                    // LeftShift.
                    MonoBehaviour.RunFrame(wheel ? float.Parse(a[2], CultureInfo.InvariantCulture) : 0f,
                        a.Skip(wheel ? 3 : 1).Select(k => Enum.Parse<KeyCode>(k, true)).ToArray());
                    PrintSplit();
                    break;
                case "chat":
                    Chat.instance.m_hasFocus = OnOff(a[1]);
                    break;
                case "textinput":
                    TextInput.s_visible = OnOff(a[1]);
                    break;
                case "set":
                    // Each public static property of PluginConfig that holds a config entry is a
                    // candidate; properties holding anything else become null and are skipped
                    // through e?.Key.
                    ConfigEntryBase entry = typeof(PluginConfig).GetProperties(BindingFlags.Public | BindingFlags.Static)
                        .Select(p => p.GetValue(null) as ConfigEntryBase)
                        .FirstOrDefault(e => string.Equals(e?.Key, a[1], StringComparison.OrdinalIgnoreCase))
                        ?? throw new ArgumentException($"no setting '{a[1]}'");
                    // The remaining words are rejoined with single spaces, so "set Shortcut
                    // LeftShift + Mouse0" gives "LeftShift + Mouse0"; text that does not read as
                    // the setting's type keeps the old value.
                    entry.SetSerializedValue(string.Join(" ", a.Skip(2)));
                    // The serialized value is printed after setting it, so a clamped value shows
                    // the number that was kept.
                    Console.WriteLine($"{entry.Key} = {entry.GetSerializedValue()}");
                    break;
                case "relog":
                    ZPackage pkg = new();
                    _player.Save(pkg);
                    // Rewinding to the start is needed because Save leaves the position at the
                    // end, where Load would have nothing to read.
                    pkg.SetPos(0);
                    _player.Load(pkg);
                    Console.WriteLine($"relogged with {_player.GetInventory().m_inventory.Count} stacks");
                    break;
                default:
                    throw new ArgumentException($"unknown command '{a[0]}'");
            }
        }

        /// <summary>
        /// item NAME TYPE STACK [weight W] [quality Q] [durability]: an inactive prefab in ObjectDB.
        /// </summary>
        private static void DefineItem(string[] a)
        {
            GameObject prefab = new(a[1]);
            // The prefab stays inactive and serves only as the template that Spawn copies.
            prefab.SetActive(false);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // For example, "item Wood Material 50" gives the name "$item_wood".
            shared.m_name = "$item_" + a[1].ToLowerInvariant();
            shared.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(a[2], true);
            shared.m_maxStackSize = int.Parse(a[3]);
            for (int i = 4; i < a.Length; i++)
            {
                switch (a[i])
                {
                    // ++i consumes the option's value, so "weight" given last with no value throws
                    // a caught IndexOutOfRangeException.
                    case "weight": shared.m_weight = float.Parse(a[++i], CultureInfo.InvariantCulture); break;
                    case "quality": shared.m_maxQuality = int.Parse(a[++i]); break;
                    case "durability": shared.m_useDurability = true; break;
                    default: throw new ArgumentException($"unknown option '{a[i]}'");
                }
            }
            // With its prefab set, Inventory.Save writes the prefab's name, and Load finds the
            // item again by that name.
            drop.m_itemData.m_dropPrefab = prefab;
            _db.m_items.Add(prefab);
            // The lookup by name is rebuilt so that GetItemPrefab finds the new item at once.
            _db.UpdateRegisters();
            Console.WriteLine($"{a[1]}: {shared.m_name}, {shared.m_itemType}, max stack {shared.m_maxStackSize}");
        }

        private static GameObject Prefab(string name)
        {
            // Items are found by the NAME given to "item", not by their "$item_" shared name.
            return _db.m_items.Find(p => p.name == name) ?? throw new ArgumentException($"no item '{name}'");
        }

        /// <summary>
        /// A drop of count items spawned in the world from its prefab, as the game spawns one.
        /// </summary>
        private static ItemDrop.ItemData Spawn(string name, int count)
        {
            // The copy gets its own item data and shared data from ItemDrop.Copy, so changes to
            // the spawned item leave the prefab alone.
            GameObject clone = Object.Instantiate(Prefab(name));
            clone.SetActive(true);
            ItemDrop drop = clone.GetComponent<ItemDrop>();
            // The count is set before OnCreateNew, so that call sees the requested stack.
            drop.m_itemData.m_stack = count;
            ItemDrop.OnCreateNew(drop);
            return drop.m_itemData;
        }

        private static void PrintSplit()
        {
            // Nothing is printed while the dialog is closed.
            if (_gui.m_splitDialog.IsActive)
                Console.WriteLine($"split dialog: slider {_gui.m_splitDialog.SliderValue}, label \"{_gui.m_splitDialog.m_splitAmount.text}\"");
        }

        private static bool OnOff(string value)
        {
            // Only the exact words "on" and "off" are accepted; "On" throws, like any other word.
            return value == "on" || (value == "off" ? false : throw new ArgumentException("on or off"));
        }
    }
}
