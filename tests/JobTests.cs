/*
 * One test a job: each drives the game's own methods with the plug-in loaded as the host loads it,
 * so the real patches intercept them.
 */
using System.IO;
using UnityEngine;
using Valheim.ItemInfiniteStack.Configuration;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Valheim.ItemInfiniteStack.Tests
{
    /// <summary>
    /// Each test builds its own Host, so every case starts from a fresh folder, a fresh config and
    /// an empty item database, and tests never run in parallel.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void LoadingWritesAndReadsTheConfigAndUnloadingRestoresTheGame()
        {
            using Host host = new("[2 - Stack Settings]\nInfiniteStackLimit = 500\n");
            // The config file is read after loading. The default entries must have been written
            // around the value already present, and the preset 500 must have been kept.
            string cfg = File.ReadAllText(Host.ConfigPath);
            Assert.Contains("## Master switch to enable or disable the ItemInfiniteStack mod.", cfg);
            Assert.Contains("Enabled = true", cfg);
            Assert.Contains("InfiniteStackLimit = 500", cfg);
            Assert.Contains("loaded successfully! InfiniteStackLimit: 500", host.Output);
            host.Define("Wood", ItemType.Material, 50);
            // With the game's limit of 50, 60 wood would need two cells. A single stack shows the
            // raised limit is in force.
            Assert.True(host.Inv.AddItem(host.Spawn("Wood", 60)));
            Assert.Single(host.Inv.m_inventory);

            host.Unload();
            // After unloading, a new inventory splits 60 into 50 and 10 again. This shows the
            // game's own limit of 50 is back.
            Inventory chest = new("Chest", 6, 4);
            Assert.True(chest.AddItem(host.Spawn("Wood", 60)));
            Assert.Equal(new[] { 50, 10 }, chest.m_inventory.ConvertAll(i => i.m_stack));
        }

        [Fact]
        public void ItemDatabaseRaisesMaterialsAndKeepsDurableWeapons()
        {
            using Host host = new();
            // Items are defined while the world object is inactive, so the database only processes
            // them when Start activates it.
            ItemDrop.ItemData.SharedData wood = host.Define("Wood", ItemType.Material, 50);
            ItemDrop.ItemData.SharedData sword = host.Define("Sword", ItemType.OneHandedWeapon, 1);
            // A weapon with durability must keep its limit of 1, while the material gets the
            // default cap of 999999999.
            sword.m_useDurability = true;
            host.Start();
            Assert.Equal(999999999, wood.m_maxStackSize);
            Assert.Equal(1, sword.m_maxStackSize);
        }

        [Fact]
        public void SpawnedItemGetsTheRaisedLimit()
        {
            using Host host = new();
            ItemDrop.ItemData.SharedData prefab = host.Define("Resin", ItemType.Material, 20);
            // This runs without Start, so only the spawn path can raise the limit. The item ends
            // up with 999999999 while the prefab's shared data stays at 20.
            ItemDrop.ItemData item = host.Spawn("Resin", 5);
            Assert.Equal(999999999, item.m_shared.m_maxStackSize);
            Assert.Equal(20, prefab.m_maxStackSize);
        }

        [Fact]
        public void PickUpFillsPartialStacksThenACellAndKeepsTheLeftoverOnAFullGrid()
        {
            using Host host = new("[2 - Stack Settings]\nInfiniteStackLimit = 100\n");
            host.Define("Wood", ItemType.Material, 50);
            host.Start();
            host.Put("Wood", 90, 0, 0);
            // With the limit at 100, the first 10 of the 30 top up the stack at (0,0). The other
            // 20 open the next free cell, (1,0).
            Assert.True(host.Inv.AddItem(host.Spawn("Wood", 30)));
            Assert.Equal(100, host.Inv.GetItemAt(0, 0).m_stack);
            Assert.Equal(20, host.Inv.GetItemAt(1, 0).m_stack);

            // Cells 2 to 31 map to x = cell % 8 and y = cell / 8, which fills the rest of the 8 by
            // 4 grid.
            for (int cell = 2; cell < 32; cell++) host.Put("Wood", 100, cell % 8, cell / 8);
            ItemDrop.ItemData item = host.Spawn("Wood", 130);
            // Only (1,0) has room, for 80 more. So 130 leaves 50 on the drop, and AddItem reports
            // false.
            Assert.False(host.Inv.AddItem(item));
            Assert.Equal(100, host.Inv.GetItemAt(1, 0).m_stack);
            Assert.Equal(50, item.m_stack);
        }

        [Fact]
        public void HotkeyConsolidatesTheOpenInventoryUnlessChatHasFocus()
        {
            using Host host = new();
            host.Define("Wood", ItemType.Material, 50);
            host.Start();
            host.Gui.Show(null);
            host.Put("Wood", 10, 0, 0);
            host.Put("Wood", 15, 1, 0);

            // While chat has the focus, the Delete key press in this frame must leave both stacks
            // apart.
            Chat.instance.m_hasFocus = true;
            MonoBehaviour.RunFrame(0f, KeyCode.Delete);
            Assert.Equal(2, host.Inv.m_inventory.Count);

            Chat.instance.m_hasFocus = false;
            MonoBehaviour.RunFrame(0f, KeyCode.Delete);
            // Stacks of 10 and 15 merge into one of 25, and the message counts the one stack that
            // was removed.
            Assert.Equal(25, Assert.Single(host.Inv.m_inventory).m_stack);
            Assert.Contains("Consolidated 1 duplicate item stack(s).", host.Output);
        }

        [Fact]
        public void OpeningTheInventoryConsolidatesSilently()
        {
            using Host host = new();
            host.Define("Wood", ItemType.Material, 50);
            host.Start();
            host.Put("Wood", 10, 0, 0);
            host.Put("Wood", 15, 3, 2);
            // Opening the screen merges the stacks even though they sit in different cells, and it
            // prints no message.
            host.Gui.Show(null);
            Assert.Equal(25, Assert.Single(host.Inv.m_inventory).m_stack);
            Assert.DoesNotContain("Consolidated", host.Output);
        }

        [Fact]
        public void GridShowsRatioInTheFirstRowAndTheDisplayFormatLater()
        {
            using Host host = new("[2 - Stack Settings]\nInfiniteStackLimit = 5000\n[5 - UI & Display]\nDisplayFormat = Compact\n");
            host.Define("Wood", ItemType.Material, 50);
            host.Start();
            host.Put("Wood", 1500, 2, 0);
            host.Put("Wood", 1500, 0, 1);
            host.Gui.m_playerGrid.UpdateInventory(host.Inv);
            // Both stacks hold 1500. The first row shows count over limit, while the later row
            // uses the Compact format.
            Assert.Equal("1500/5k", host.Gui.m_playerGrid.GetElement(2, 0, 8).m_amount.text);
            Assert.Equal("1.5k", host.Gui.m_playerGrid.GetElement(0, 1, 8).m_amount.text);
        }

        [Fact]
        public void SplitDialogMovesWithTheWheelAndJumpsToTheEnd()
        {
            using Host host = new("[6 - Quality of Life]\nSplitWheelStep = 2\n");
            host.Define("Wood", ItemType.Material, 50);
            host.Start();
            // The dialog opens at half of 500, that is 250.
            host.Gui.ShowSplitDialog(host.Put("Wood", 500, 0, 0));
            Assert.Equal(250, host.Gui.m_splitDialog.SliderValue);
            // With SplitWheelStep 2 and shift held, the test expects one wheel notch to move 250
            // to 270. End then jumps to the stack's full 500.
            MonoBehaviour.RunFrame(0.1f, KeyCode.LeftShift);
            Assert.Equal(270, host.Gui.m_splitDialog.SliderValue);
            MonoBehaviour.RunFrame(0f, KeyCode.End);
            Assert.Equal(500, host.Gui.m_splitDialog.SliderValue);
        }

        [Fact]
        public void SplitLabelIsCompactForLargeStacks()
        {
            using Host host = new();
            host.Gui.m_splitDialog.Show(25000);
            host.Gui.m_splitDialog.SliderValue = 12500;
            // The expected label "12.5k / 25k" has spaces and compact numbers, unlike the plain
            // "value/max" the dialog writes itself.
            Assert.Equal("12.5k / 25k", host.Gui.m_splitDialog.m_splitAmount.text);
        }

        [Fact]
        public void ChangingTheLimitWhilePlayingRefreshesDatabaseAndPlayerItems()
        {
            using Host host = new();
            ItemDrop.ItemData.SharedData prefab = host.Define("Wood", ItemType.Material, 50);
            host.Start();
            ItemDrop.ItemData item = host.Put("Wood", 10, 0, 0);
            // Changing the limit while playing must reach both the prefab's shared data and the
            // item already in the inventory.
            PluginConfig.InfiniteStackLimit.Value = 500;
            Assert.Equal(500, prefab.m_maxStackSize);
            Assert.Equal(500, item.m_shared.m_maxStackSize);
        }
    }
}
