/*
 * Drives the loot plugin end to end by sending text commands to the example host, such as key
 * presses, runs, chests, shops, clicks and frames. It then reads back the spawned pickups, the
 * shop terminal offers, the captured console text, the drawn GUI and the saved config file. Tests
 * share the current directory, the console and the static scene, so each one starts in a fresh
 * temporary folder and Dispose resets the scene. Parallel test runs are disabled at assembly level
 * for the same reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using LegendaryLoot.Example;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LegendaryLoot.Tests
{
    /// <summary>
    /// Each test loads the plugin through the example host, in a new world and working directory,
    /// and ends by destroying it with the rest of the scene.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Relative, so it resolves inside the per-test temporary folder that the constructor makes
        /// current.
        /// </summary>
        private const string ConfigPath = "BepInEx/config/nordetro.legendaryloot.cfg";
        /// <summary>
        /// Kept so Dispose can restore the real console after the redirect.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        /// <summary>
        /// Receives all console output; Execute clears it first, so each return value holds only
        /// that batch's text.
        /// </summary>
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// Not readonly because SaveRarity builds a fresh host that reads the newly written config.
        /// </summary>
        private Host host;

        public PluginTests()
        {
            // A GUID-named folder keeps one test's config file away from the next test.
            string folder = Path.Combine(Path.GetTempPath(), "legendaryloot-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            // Redirected before the host is built, so output written while loading is captured
            // too.
            Console.SetOut(output);
            host = new Host();
        }

        public void Dispose()
        {
            // Destroys the plugin and every object the test created, so the next test sees an
            // empty scene.
            EngineHost.Reset();
            Console.SetOut(console);
        }

        [Fact]
        public void LoadPatchesTheGameAndReadsTheSavedRarityClamped()
        {
            SaveRarity(1);
            // Exactly eight patched methods are expected once the plugin has loaded.
            Assert.Equal(8, Harmony.GetAllPatchedMethods().Count());
            // The saved rarity 1 applies after the restart, so with the override on, a chest's
            // Pebble comes out as Tier2.
            Assert.Equal(new string[] { "Tier2" }, Tiers(Drops("run", "key F1", "chest Pebble")));

            SaveRarity(42);
            // The out-of-range value 42 is clamped to the highest rarity, which the status key
            // reports as Void Boss.
            Assert.Contains("Rarity: Void Boss", Execute("key F3"));
        }

        [Fact]
        public void ToggleConvertsShopsInTheSceneAndPutsThemBack()
        {
            // Toggling is refused before any run exists, and again while the host is not
            // authoritative.
            Assert.Contains("Only the active host can modify loot.", Execute("key F1"));
            Execute("run", "host off", "shop");
            Assert.Contains("Only the active host can modify loot.", Execute("key F1"));

            // Vanilla offers are snapshotted so the second toggle can be checked to restore
            // exactly these.
            string[] originals = Offers();
            Execute("host on", "key F1");
            Assert.Equal(new string[] { "Tier3", "Tier3", "Tier3" }, Tiers(Offers()));
            Execute("key F1");
            Assert.Equal(originals, Offers());
        }

        [Fact]
        public void ChestDropsTheSelectedTierCountedOnce()
        {
            Execute("run", "key F1");
            Assert.Equal(new string[] { "Tier3" }, Tiers(Drops("chest Pebble")));
            // A single chest open must raise the drop counter by exactly one.
            Assert.Contains("Drops: 1 |", Execute("key F3"));
        }

        [Fact]
        public void DropletIsConvertedOnlyWhileTheOverrideIsOn()
        {
            Execute("run", "key F1");
            Assert.Equal(new string[] { "Tier3" }, Tiers(Drops("drop Twig")));
            // Once the override is off, the same droplet passes through unchanged.
            Assert.Equal(new string[] { "Twig" }, Drops("key F1", "drop Twig"));
        }

        [Fact]
        public void NewMultishopIsConvertedAndABoughtTerminalDropsItsOffer()
        {
            Execute("run", "key F1", "shop");
            string[] offers = Offers();
            Assert.Equal(new string[] { "Tier3", "Tier3", "Tier3" }, Tiers(offers));
            // Buying each terminal must drop exactly its offer, in the order FindObjectsOfType
            // lists them.
            Assert.Equal(offers, Drops("buy 1", "buy 2", "buy 3"));
        }

        [Fact]
        public void SelectedRarityIsSavedAndRerollsTheShops()
        {
            // Picking Uncommon rerolls the already converted shop and persists index 1 to the
            // config.
            Execute("run", "key F1", "shop", "key F2", "click Uncommon");
            Assert.Equal(new string[] { "Tier2", "Tier2", "Tier2" }, Tiers(Offers()));
            Assert.Contains("SelectedRarity = 1", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void MenuOpensWithTheCursorAndClosesPuttingItBack()
        {
            // Starts locked and hidden, as in gameplay, so the test can see the menu release the
            // cursor and then restore it.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            Execute("key F2");
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            foreach (string section in new string[] { "SELECT ITEM RARITY", "SESSION STATISTICS", "SYSTEM STATUS", "SETTINGS" })
                Assert.Contains(section, GUI.drawn);

            Execute("key Escape");
            Assert.Equal("", GUI.drawn);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Cursor.visible);

            // One frame runs before the check that the close button removed the menu.
            Execute("key F2", "click CLOSE MENU", "frame");
            Assert.Equal("", GUI.drawn);
            Execute("key F2", "click Enable debug logging");
            Assert.Contains("DebugLogging = True", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void StatusShowsStateRarityAndCounts()
        {
            Execute("run", "key F1", "shop", "drop Twig");
            // One shop of three terminals plus one droplet gives Drops 1 and Shops 3.
            Assert.Contains("Loot: ON | Rarity: Legendary | Host: True | Drops: 1 | Shops: 3", Execute("key F3"));
        }

        [Fact]
        public void OfferNoLongerAvailableIsRerolled()
        {
            Execute("run", "key F1", "shop");
            string offer = Offers()[0];
            // Makes the first offer unavailable; its terminal must then show a different item.
            Execute("disable " + offer);
            Assert.DoesNotContain(offer, Offers());
        }

        [Fact]
        public void NewRunAndLossOfAuthorityTurnTheOverrideOff()
        {
            // A second run turns the override off and zeroes the drop counter, but keeps the
            // chosen rarity.
            Execute("run", "key F1", "chest Pebble", "run");
            Assert.Contains("Loot: OFF | Rarity: Legendary | Host: True | Drops: 0 |", Execute("key F3"));
            // Losing authority turns the override off, and regaining it does not turn it back on.
            Execute("key F1", "host off", "host on");
            Assert.Contains("Loot: OFF", Execute("key F3"));
        }

        [Fact]
        public void UnloadPutsShopsBackAndLeavesLaterChestsAlone()
        {
            Execute("run", "shop");
            string[] originals = Offers();
            // Unloading restores the vanilla offers, and a chest opened afterwards drops its own
            // item.
            Execute("key F1", "unload");
            Assert.Equal(originals, Offers());
            Assert.Equal(new string[] { "Pebble" }, Drops("chest Pebble"));
        }

        [Fact]
        public void BossLunarAndVoidOriginalsPassThrough()
        {
            Execute("run", "key F1");
            // Boss, lunar and void originals are kept instead of being replaced with the selected
            // tier.
            Assert.Equal(new string[] { "TitanHeart", "MoonGlass", "HollowSeed" },
                Drops("drop TitanHeart", "drop MoonGlass", "drop HollowSeed"));
        }

        [Fact]
        public void IneligibleItemsAreNeverChosen()
        {
            Execute("run", "key F1");
            // With Comet removed from the run, Legendary picks are limited to Crown and StarMap.
            RoR2.Run.instance.availableItems.Remove(ItemCatalog.FindItemIndex("Comet"));
            AssertOnlyDrops(new string[] { "Crown", "StarMap" }, "drop Pebble");
            Execute("key F2", "click Common");
            AssertOnlyDrops(new string[] { "Pebble", "Twig", "Feather" }, "drop Lantern");
            Execute("click Boss");
            // TitanHeart is the only eligible Boss item, so every Pebble drop must become it.
            AssertOnlyDrops(new string[] { "TitanHeart" }, "drop Pebble");
        }

        [Fact]
        public void BannedTagOfATerminalIsHonoured()
        {
            Execute("run", "shop", "shop", "shop");
            foreach (ShopTerminalBehavior terminal in UnityEngine.Object.FindObjectsOfType<ShopTerminalBehavior>())
                terminal.bannedItemTag = ItemTag.Damage;
            Execute("key F1");
            foreach (string offer in Offers())
                Assert.Equal("Comet", offer);
        }

        [Fact]
        public void DroneVendorEquipmentShopAndShopNotForMoneyAreLeftAlone()
        {
            Execute("run", "key F1");
            // A drone vendor, an equipment shop and a shop priced in lunar coins must all be
            // skipped.
            new GameObject().AddComponent<MultiShopController>().isTripleDroneVendor = true;
            new GameObject().AddComponent<MultiShopController>().doEquipmentInstead = true;
            new GameObject().AddComponent<MultiShopController>().costType = CostTypeIndex.LunarCoin;
            // Two frames give the plugin a chance to see the new controllers; every offer must
            // stay Tier1.
            Execute("frame 2");
            foreach (string tier in Tiers(Offers()))
                Assert.Equal("Tier1", tier);
        }

        [Fact]
        public void TierWithNoEligibleItemWarnsAndKeepsVanillaLoot()
        {
            Execute("run", "shop");
            string[] originals = Offers();
            Execute("key F1", "key F2");
            // Void Boss has no eligible items, so selecting it warns and leaves both shops and
            // chests vanilla.
            Assert.Contains("No eligible items in this rarity. Vanilla loot will be preserved.", Execute("click Void Boss"));
            Assert.Equal(originals, Offers());
            Assert.Equal(new string[] { "Pebble" }, Drops("chest Pebble"));
        }

        [Fact]
        public void DestroyedTerminalsLeaveTheCountAtTheCleanup()
        {
            Execute("run", "key F1", "shop", "key F2");
            Assert.Contains("3  Terminals", GUI.drawn);
            foreach (ShopTerminalBehavior terminal in UnityEngine.Object.FindObjectsOfType<ShopTerminalBehavior>())
                UnityEngine.Object.Destroy(terminal.gameObject);
            // The terminal count is checked after five frames, by which time the destroyed
            // terminals must be gone from it.
            Execute("frame 5");
            Assert.Contains("0  Terminals", GUI.drawn);
        }

        [Fact]
        public void NarrowScreenNarrowsTheMenuToTwoColumns()
        {
            // On a 400-pixel-wide screen the menu measures 376 by 750 and places the rarity
            // buttons two to a row.
            Screen.width = 400;
            Execute("key F2");
            Assert.Contains("(376 x 750)", GUI.drawn);
            Assert.Contains("\n[Common]  [Uncommon]\n[> Legendary]  [Boss]\n", GUI.drawn);
        }

        private string Execute(params string[] commands)
        {
            output.GetStringBuilder().Clear();
            foreach (string command in commands)
                host.Execute(command);
            return output.ToString();
        }

        /// <summary>
        /// Names of the pickups that the commands drop.
        /// </summary>
        private string[] Drops(params string[] commands)
        {
            // Assumes FindObjectsOfType lists existing pickups first, so skipping the earlier
            // count leaves only the pickups these commands spawned.
            int before = UnityEngine.Object.FindObjectsOfType<GenericPickupController>().Length;
            Execute(commands);
            List<string> names = new List<string>();
            foreach (GenericPickupController pickup in UnityEngine.Object.FindObjectsOfType<GenericPickupController>().Skip(before))
                names.Add(pickup.pickup.pickupIndex.ToString());
            return names.ToArray();
        }

        private void AssertOnlyDrops(string[] allowed, string command)
        {
            // Runs the command 40 times and requires every produced name to be allowed; not every
            // allowed name has to appear.
            Assert.Subset(new HashSet<string>(allowed), new HashSet<string>(Drops(Enumerable.Repeat(command, 40).ToArray())));
        }

        private static string[] Offers()
        {
            List<string> names = new List<string>();
            foreach (ShopTerminalBehavior terminal in UnityEngine.Object.FindObjectsOfType<ShopTerminalBehavior>())
                names.Add(terminal.CurrentPickup().pickupIndex.ToString());
            return names.ToArray();
        }

        private static string[] Tiers(string[] names)
        {
            List<string> tiers = new List<string>();
            foreach (string name in names)
                tiers.Add(ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(name)).tier.ToString());
            return tiers.ToArray();
        }

        /// <summary>
        /// Saves the rarity as a previous session would have and starts the game again.
        /// </summary>
        private void SaveRarity(int rarity)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // Writes a config holding only the rarity key, then builds a new host that loads it.
            File.WriteAllText(ConfigPath, "[General]\nSelectedRarity = " + rarity + "\n");
            host = new Host();
        }
    }
}
