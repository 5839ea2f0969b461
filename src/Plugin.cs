/*
 * Entry point that wires the add-on into the game. On Awake it publishes the static Instance and
 * Log, binds the configuration, subscribes to config changes and applies every Harmony patch in
 * the assembly. Each frame, while the inventory screen is open and neither a text input nor chat
 * has focus, the consolidate hotkey makes InventoryConsolidator merge stacks in the open
 * inventories. A config change re-runs StackManager over ObjectDB and the local player's inventory
 * so the new limits reach items that already exist. OnDestroy drops the subscription and removes
 * the patches.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Valheim.ItemInfiniteStack.Configuration;
using Valheim.ItemInfiniteStack.Core;

namespace Valheim.ItemInfiniteStack
{
    /// <summary>
    /// BepInEx plugin entry point. Registers the configuration, attaches Harmony patches,
    /// and manages plugin lifecycle.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "calreto.ItemInfiniteStack";
        public const string ModName = "Valheim.ItemInfiniteStack";
        public const string ModVersion = "1.0.2";

        /// <summary>
        /// Kept so OnDestroy can remove exactly the patches registered under ModGuid.
        /// </summary>
        private Harmony _harmony;

        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        /// <summary>
        /// Invoked when the plugin initializes.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            // Log is assigned before the config handler is subscribed, because HandleConfigChanged
            // writes through it.
            Log = Logger;

            // Initialize and bind config
            PluginConfig.Initialize(Config);
            PluginConfig.OnConfigChanged += HandleConfigChanged;

            // Apply all Harmony patches
            _harmony = new Harmony(ModGuid);
            // With no argument PatchAll scans this assembly, so every [HarmonyPatch] class in it
            // is attached here.
            _harmony.PatchAll();

            Log.LogInfo($"{ModName} v{ModVersion} loaded successfully! InfiniteStackLimit: {PluginConfig.InfiniteStackLimit.Value}");
        }

        /// <summary>
        /// Invoked when the plugin is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            PluginConfig.OnConfigChanged -= HandleConfigChanged;
            // The null check covers a _harmony that was never created; UnpatchSelf removes only
            // the patches owned by this Harmony id.
            _harmony?.UnpatchSelf();
            Instance = null;
        }

        /// <summary>
        /// Global keyboard polling to listen for the consolidate hotkey while inventory/containers are open.
        /// </summary>
        private void Update()
        {
            if (!PluginConfig.ModEnabled.Value) return;

            // Only trigger when inventory is open
            if (InventoryGui.IsVisible())
            {
                // Block hotkeys if chat or console input is focused
                if (TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()))
                {
                    return;
                }

                // Consolidate Hotkey
                if (PluginConfig.ConsolidateHotkey.Value.IsDown())
                {
                    // logResults is true here, unlike the silent auto-consolidation that runs when
                    // the inventory opens.
                    InventoryConsolidator.ConsolidateActiveInventories(logResults: true);
                }
            }
        }

        private static void HandleConfigChanged()
        {
            if (PluginConfig.LoggingEnabled.Value)
            {
                Log.LogInfo("Configuration changed, refreshing ObjectDB and inventories...");
            }

            // ObjectDB is refreshed before the player inventory, and the inventory step is skipped
            // when there is no local player.
            StackManager.PatchObjectDB();
            if (Player.m_localPlayer != null)
            {
                StackManager.PatchPlayerInventory(Player.m_localPlayer);
            }
        }
    }
}
