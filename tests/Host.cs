/*
 * Test host: does for each test what the example host does, so that each test runs the plug-in
 * as the program joins it. It loads the plug-in in a fresh temporary working directory (with an
 * optional .cfg text already there), sets up the world, player, inventory screen, HUD and chat,
 * captures the console, and on Dispose destroys the plug-in and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Valheim.ItemInfiniteStack.Core;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valheim.ItemInfiniteStack.Tests
{
    /// <summary>
    /// One loaded plug-in with the game around it.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public const string ConfigPath = "BepInEx/config/calreto.ItemInfiniteStack.cfg";

        private readonly string _previousDirectory = Directory.GetCurrentDirectory();
        private readonly TextWriter _previousOut = Console.Out;
        private readonly StringWriter _output = new();
        private readonly List<GameObject> _objects = new();

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "iis-" + Guid.NewGuid().ToString("N"));
        public Plugin Plugin { get; private set; }
        public GameObject World { get; }
        public ObjectDB Db { get; }
        public Player Player { get; }
        public InventoryGui Gui { get; }
        public Inventory Inv => Player.GetInventory();
        public string Output => _output.ToString();

        public Host(string configText = null)
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            Directory.SetCurrentDirectory(Folder);
            if (configText != null) File.WriteAllText(ConfigPath, configText);
            Console.SetOut(_output);
            // A new game process starts with none of the last run's state.
            DefaultRegistry.Clear();
            ObjectDB.instance = null;
            TextInput.s_visible = false;

            Plugin = Make("BepInEx_Manager").AddComponent<Plugin>();
            World = Make("_GameMain");
            World.SetActive(false);
            Db = World.AddComponent<ObjectDB>();
            Player = Make("Player").AddComponent<Player>();
            Gui = Make("InventoryGui").AddComponent<InventoryGui>();
            Make("MessageHud").AddComponent<MessageHud>();
            Make("Chat").AddComponent<Chat>();
        }

        /// <summary>
        /// Adds an item prefab to ObjectDB and returns its shared data.
        /// </summary>
        public ItemDrop.ItemData.SharedData Define(string name, ItemDrop.ItemData.ItemType type, int stack, float weight = 1f)
        {
            GameObject prefab = new(name);
            prefab.SetActive(false);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = prefab;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_itemType = type;
            shared.m_maxStackSize = stack;
            shared.m_weight = weight;
            Db.m_items.Add(prefab);
            Db.UpdateRegisters();
            return shared;
        }

        /// <summary>
        /// The world loads and the player spawns.
        /// </summary>
        public void Start()
        {
            World.SetActive(true);
            Player.OnSpawned(false);
        }

        /// <summary>
        /// A drop of count items spawned from its prefab, as the game spawns one.
        /// </summary>
        public ItemDrop.ItemData Spawn(string name, int count)
        {
            GameObject clone = Object.Instantiate(Db.GetItemPrefab(name));
            clone.SetActive(true);
            ItemDrop drop = clone.GetComponent<ItemDrop>();
            drop.m_itemData.m_stack = count;
            ItemDrop.OnCreateNew(drop);
            return drop.m_itemData;
        }

        /// <summary>
        /// Drag and drop of count items into a cell of the player's inventory.
        /// </summary>
        public ItemDrop.ItemData Put(string name, int count, int x, int y)
        {
            Assert.True(Inv.AddItem(Spawn(name, count), count, x, y, true));
            return Inv.GetItemAt(x, y);
        }

        public void Unload()
        {
            Object.Destroy(Plugin);
            Plugin = null;
        }

        public void Dispose()
        {
            if (Plugin != null) Unload();
            foreach (GameObject go in _objects) Object.Destroy(go);
            Console.SetOut(_previousOut);
            Directory.SetCurrentDirectory(_previousDirectory);
            Directory.Delete(Folder, true);
        }

        private GameObject Make(string name)
        {
            GameObject go = new(name);
            _objects.Add(go);
            return go;
        }
    }
}
