/*
 * The rules, branches and error paths that the jobs rest on, related cases grouped, each run with
 * the plug-in loaded as the host loads it.
 */
using System.Linq;
using UnityEngine;
using Valheim.ItemInfiniteStack.Configuration;
using Valheim.ItemInfiniteStack.Core;
using Valheim.ItemInfiniteStack.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Valheim.ItemInfiniteStack.Tests
{
    /// <summary>
    /// Every test builds its own Host in a using declaration, so it is disposed when the test ends.
    /// Config text passed to the constructor and items defined with Define must be in place before
    /// Start. Put places a stack at a grid cell and returns it, so a test can adjust that stack.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// The rows show the order of the checks. A name in both lists is Blacklisted, so the
        /// blacklist wins. A whitelist match ignores case and overrides durability and weapon type.
        /// Quality above 1 excludes a Material but not a Fish. A stack size of 1 excludes Misc but
        /// not Trophy.
        /// </summary>
        [Theory]
        [InlineData(ItemType.Material, 50, false, 1, "Wood", "Wood", ExclusionReason.Blacklisted)]
        [InlineData(ItemType.OneHandedWeapon, 1, true, 4, "", "wood", ExclusionReason.Whitelisted)]
        [InlineData(ItemType.Material, 50, true, 1, "", "", ExclusionReason.DurabilityItem)]
        [InlineData(ItemType.Material, 50, false, 3, "", "", ExclusionReason.QualityUpgradable)]
        [InlineData(ItemType.Fish, 50, false, 3, "", "", ExclusionReason.None)]
        [InlineData(ItemType.Helmet, 50, false, 1, "", "", ExclusionReason.EquipmentType)]
        [InlineData(ItemType.Misc, 1, false, 1, "", "", ExclusionReason.VanillaOneStack)]
        [InlineData(ItemType.Trophy, 1, false, 1, "", "", ExclusionReason.None)]
        [InlineData(ItemType.Misc, 5, false, 1, "", "", ExclusionReason.None)]
        public void ClassifierAppliesItsChecksInOrder(ItemType type, int stack, bool durability, int maxQuality, string blacklist, string whitelist, ExclusionReason expected)
        {
            using Host host = new();
            // Both lists are set after the Host is built and before Start, so the classification
            // done at Start reads these values.
            PluginConfig.CustomBlacklist.Value = blacklist;
            PluginConfig.CustomWhitelist.Value = whitelist;
            ItemDrop.ItemData.SharedData shared = host.Define("Wood", type, stack);
            shared.m_useDurability = durability;
            shared.m_maxQuality = maxQuality;
            // Durability and quality are set on the shared data before Start, because Start
            // applies the limits to items already defined.
            host.Start();
            // Calling Classify again after Start must give the same decision that Start applied to
            // m_maxStackSize, which the last assertion checks.
            ClassificationDecision decision = ItemClassifier.Classify(shared, "Wood");
            Assert.Equal(expected, decision.Reason);
            Assert.Equal(expected == ExclusionReason.None || expected == ExclusionReason.Whitelisted, decision.IsStackable);
            // A stackable item takes the default limit of 999999999. An excluded item keeps its
            // original stack size.
            Assert.Equal(decision.IsStackable ? 999999999 : stack, shared.m_maxStackSize);
        }

        /// <summary>
        /// A multiplier of 0 falls back to the fixed InfiniteStackLimit of 500. Otherwise the
        /// original is scaled: 2.5 × 50 = 125. The result is clamped so it never drops below 1:
        /// 0.01 × 20 = 0.2 becomes 1.
        /// </summary>
        [Theory]
        [InlineData(0f, 50, 500)]
        [InlineData(2.5f, 50, 125)]
        [InlineData(0.01f, 20, 1)]
        public void MultiplierReplacesTheFixedLimitAndIsClamped(float multiplier, int original, int expected)
        {
            using Host host = new($"[2 - Stack Settings]\nInfiniteStackLimit = 500\nGlobalStackMultiplier = {multiplier}\n");
            ItemDrop.ItemData.SharedData shared = host.Define("Wood", ItemType.Material, original);
            host.Start();
            Assert.Equal(expected, shared.m_maxStackSize);
        }

        [Fact]
        public void WeightScalingAndDisablingRestoreTheOriginals()
        {
            using Host host = new("[4 - Weight Settings]\nEnableWeightScaling = true\nStackableWeightMultiplier = 0.5\n");
            // The original weight is 2, and the 0.5 multiplier should halve it to 1 once Start
            // runs.
            ItemDrop.ItemData.SharedData shared = host.Define("Wood", ItemType.Material, 50, 2f);
            host.Start();
            Assert.Equal(1f, shared.m_weight);
            // Changing a config value takes effect at once, with no new Start call, and turning
            // weight scaling off restores the original 2.
            PluginConfig.EnableWeightScaling.Value = false;
            Assert.Equal(2f, shared.m_weight);
            PluginConfig.EnableWeightScaling.Value = true;
            // Turning the whole plug-in off restores both the stack size of 50 and the weight of
            // 2, even though weight scaling was switched back on just before.
            PluginConfig.ModEnabled.Value = false;
            Assert.Equal(50, shared.m_maxStackSize);
            Assert.Equal(2f, shared.m_weight);
        }

        /// <summary>
        /// With a limit of 100, the stacks of 50 and 60 have 50 + 40 = 90 units of room. The count
        /// 3090 is that 90 plus 3000, the capacity of the empty cells at 100 each. One unit more,
        /// 3091, must fail.
        /// </summary>
        [Theory]
        [InlineData(90, true)]
        [InlineData(3090, true)]
        [InlineData(3091, false)]
        public void CanAddItemSumsPartialStacksAndEmptyCells(int count, bool expected)
        {
            using Host host = new("[2 - Stack Settings]\nInfiniteStackLimit = 100\n");
            host.Define("Wood", ItemType.Material, 50);
            host.Start();
            host.Put("Wood", 50, 0, 0);
            host.Put("Wood", 60, 1, 0);
            Assert.Equal(expected, host.Inv.CanAddItem(host.Spawn("Wood", count), count));
        }

        /// <summary>
        /// Two stacks of 1 each leave almost the full limit free, yet the reported space is clamped
        /// at 999999999 instead of their sum. Only a stack whose quality matches the requested one
        /// is returned, so asking for quality 3 gives null.
        /// </summary>
        [Fact]
        public void FreeStackSpaceIsClampedAndFreeStackItemMatchesQuality()
        {
            using Host host = new();
            host.Define("Wood", ItemType.Material, 50);
            host.Start();
            host.Put("Wood", 1, 0, 0);
            host.Put("Wood", 1, 1, 0).m_quality = 2;
            Assert.Equal(999999999, host.Inv.FindFreeStackSpace("$item_wood", 0));
            Assert.Equal(host.Inv.GetItemAt(1, 0), host.Inv.FindFreeStackItem("$item_wood", 2, 0));
            Assert.Null(host.Inv.FindFreeStackItem("$item_wood", 3, 0));
        }

        /// <summary>
        /// Cell (0,0) already holds Stone, so AddItem still succeeds but places the Wood in the
        /// next free cell, (1,0).
        /// </summary>
        [Fact]
        public void AddItemAtAnOccupiedCellGoesToTheFirstFreeCell()
        {
            using Host host = new();
            host.Define("Wood", ItemType.Material, 50);
            host.Define("Stone", ItemType.Material, 50);
            host.Start();
            host.Put("Stone", 5, 0, 0);
            ItemDrop.ItemData wood = host.Spawn("Wood", 5);
            Assert.True(host.Inv.AddItem(wood, new Vector2i(0, 0)));
            Assert.Equal(wood, host.Inv.GetItemAt(1, 0));
        }

        /// <summary>
        /// Wood is whitelisted, so it stays stackable even with durability on. Consolidate must
        /// still leave both stacks apart and report 0 when one stack is equipped, when the item
        /// uses durability, or when a stack has custom data.
        /// </summary>
        [Theory]
        [InlineData("equipped")]
        [InlineData("durability")]
        [InlineData("customData")]
        public void ConsolidationSkipsProtectedStacks(string kind)
        {
            using Host host = new("[3 - Exceptions (1-Per-Slot)]\nCustomWhitelist = Wood\n");
            host.Define("Wood", ItemType.Material, 50).m_useDurability = kind == "durability";
            host.Start();
            host.Put("Wood", 10, 0, 0);
            ItemDrop.ItemData second = host.Put("Wood", 10, 1, 0);
            second.m_equipped = kind == "equipped";
            if (kind == "customData") second.m_customData["rune"] = "1";
            Assert.Equal(0, InventoryConsolidator.Consolidate(host.Inv));
            Assert.Equal(2, host.Inv.m_inventory.Count);
        }

        /// <summary>
        /// The first stack is already at the limit of 100, so the 30 and 50 merge into a new stack
        /// of 80. The three stacks become two and Consolidate returns 1.
        /// </summary>
        [Fact]
        public void ConsolidationRotatesToAFreshStackWhenTheFirstIsFull()
        {
            using Host host = new("[2 - Stack Settings]\nInfiniteStackLimit = 100\n");
            host.Define("Wood", ItemType.Material, 50);
            host.Start();
            host.Put("Wood", 100, 0, 0);
            host.Put("Wood", 30, 1, 0);
            host.Put("Wood", 50, 2, 0);
            Assert.Equal(1, InventoryConsolidator.Consolidate(host.Inv));
            Assert.Equal(new[] { 100, 80 }, host.Inv.m_inventory.Select(i => i.m_stack));
        }

        /// <summary>
        /// Only 5 of the 10 fit on the 45-stack before it reaches the limit of 50. This partial
        /// move still counts as one change and fires m_onChanged.
        /// </summary>
        [Fact]
        public void ConsolidationThatOnlyMovesPartOfAStackReportsTheChange()
        {
            using Host host = new("[2 - Stack Settings]\nInfiniteStackLimit = 50\n");
            host.Define("Wood", ItemType.Material, 50);
            host.Start();
            host.Put("Wood", 45, 0, 0);
            host.Put("Wood", 10, 1, 0);
            int changes = 0;
            host.Inv.m_onChanged = () => changes++;
            Assert.Equal(1, InventoryConsolidator.Consolidate(host.Inv));
            Assert.Equal(new[] { 50, 5 }, host.Inv.m_inventory.Select(i => i.m_stack));
            Assert.True(changes > 0);
        }

        /// <summary>
        /// A count of 1 is hidden only when HideSingleItemCount is on. A non-stackable sword's
        /// count stays hidden even with the setting off.
        /// </summary>
        [Theory]
        [InlineData(true, "Wood", 1, false)]
        [InlineData(false, "Wood", 1, true)]
        [InlineData(false, "Sword", 1, false)]
        public void SingleAndNonStackableSlotsAreHidden(bool hideSingle, string name, int count, bool shown)
        {
            using Host host = new($"[5 - UI & Display]\nHideSingleItemCount = {hideSingle}\n");
            host.Define("Wood", ItemType.Material, 50);
            host.Define("Sword", ItemType.OneHandedWeapon, 1);
            host.Start();
            host.Put(name, count, 0, 1);
            host.Gui.m_playerGrid.UpdateInventory(host.Inv);
            Assert.Equal(shown, host.Gui.m_playerGrid.GetElement(0, 1, 8).m_amount.enabled);
        }

        /// <summary>
        /// Negative input shows "0", and values below 1000 are shown unchanged. One decimal appears
        /// only when it is not zero, as in 1.5k, and a three-digit leading part such as 123456
        /// drops the decimal and shows "123k".
        /// </summary>
        [Theory]
        [InlineData(-5, "0")]
        [InlineData(999, "999")]
        [InlineData(1000, "1k")]
        [InlineData(1500, "1.5k")]
        [InlineData(123456, "123k")]
        [InlineData(1000000, "1M")]
        [InlineData(1500000, "1.5M")]
        [InlineData(1000000000, "1B")]
        public void CompactFormatSwitchesUnitsAtTheirBoundaries(int value, string expected)
        {
            using Host host = new();
            Assert.Equal(expected, ItemStackFormatter.FormatCompact(value));
        }

        /// <summary>
        /// Starting from 1, an arrow key alone changes nothing. Shift steps by 10, Control by 100,
        /// and both together by 1000, on either side of the keyboard. Left from 1 stays at 1. H
        /// sets half of 7, rounded up to 4.
        /// </summary>
        [Theory]
        [InlineData(5000, "RightArrow", 1)]
        [InlineData(5000, "LeftShift RightArrow", 11)]
        [InlineData(5000, "RightControl RightArrow", 101)]
        [InlineData(5000, "RightShift LeftControl RightArrow", 1001)]
        [InlineData(5000, "LeftShift LeftArrow", 1)]
        [InlineData(7, "H", 4)]
        public void SplitKeysNeedAModifierAndHalfRoundsUp(int max, string keys, float expected)
        {
            using Host host = new();
            host.Define("Wood", ItemType.Material, 50);
            host.Start();
            host.Gui.ShowSplitDialog(host.Put("Wood", max, 0, 0));
            // The slider starts at a known value of 1, so each key step can be read off directly.
            host.Gui.m_splitDialog.SliderValue = 1;
            // The key names are parsed into KeyCode values and all held during a single frame.
            MonoBehaviour.RunFrame(0f, keys.Split(' ').Select(System.Enum.Parse<KeyCode>).ToArray());
            Assert.Equal(expected, host.Gui.m_splitDialog.SliderValue);
        }

        /// <summary>
        /// Entries may be separated by ';', '|' or ',', are trimmed, and match without regard to
        /// case. An entry can match either argument, as "Cart" matches the second one.
        /// </summary>
        [Fact]
        public void BlacklistSplitsOnCommaSemicolonAndPipeInAnyCase()
        {
            using Host host = new("[3 - Exceptions (1-Per-Slot)]\nCustomBlacklist = wishbone; TANKARD|Cart,\n");
            Assert.True(PluginConfig.IsBlacklisted("Wishbone", ""));
            Assert.True(PluginConfig.IsBlacklisted("tankard", ""));
            Assert.True(PluginConfig.IsBlacklisted("", "CART"));
            Assert.False(PluginConfig.IsBlacklisted("Wood", "$item_wood"));
        }
    }
}
