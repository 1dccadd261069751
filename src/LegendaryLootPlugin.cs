/*
 * Lets the host of a run swap the white, green and red items handed out by chests, loose droplets
 * and multishop terminals for items from one chosen tier, controlled by hotkeys and an in-game
 * menu. Harmony patches on the game's drop and shop methods call TryReplace, which draws from a
 * filtered, cached copy of the run's drop list for the selected tier and rechecks availability,
 * expansion locks, tags and unlock state for each candidate. Shop terminals are collected in
 * registeredShops, queued in pendingShops and rewritten by ApplyShop, which keeps a ShopRecord per
 * terminal so the vanilla item can be put back. Update drives the per-frame work: a reset when the
 * run changes, hotkeys, queued shop rewrites and a cleanup every five seconds. Replacement happens
 * only while the patches are loaded, the override is on, this process is the network server and a
 * run exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LegendaryLoot
{
    [BepInPlugin("nordetro.legendaryloot", "Loot Rarity Controller", "2.3.1")]
    public class LegendaryLootPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the static patch classes reach the plugin through
        /// it and do nothing while it is null.
        /// </summary>
        private static LegendaryLootPlugin instance;
        /// <summary>
        /// UnpatchSelf on this instance removes only the patches applied under this plugin's
        /// Harmony id.
        /// </summary>
        private Harmony harmony;

        /// <summary>
        /// Index into tierNames and the other tier-parallel arrays; Awake loads it from config and
        /// clamps it.
        /// </summary>
        private static int selectedTier = 2; // Legendary
        private static readonly System.Random random = new System.Random();

        /// <summary>
        /// Master switch flipped by ToggleLoot; it goes back to false on every run change, on
        /// losing server status and on destroy, so each run starts with vanilla loot.
        /// </summary>
        private static bool lootEnabled;
        /// <summary>
        /// True only after every patch in Awake has been applied; CanModify and ToggleLoot refuse
        /// to act while it is false.
        /// </summary>
        private static bool patchReady;

        /// <summary>
        /// convertedCount counts chest and droplet replacements, shopConvertedCount counts
        /// SetPickup calls made by ApplyShop; both are zeroed when the tracked run changes.
        /// </summary>
        private static int convertedCount;
        private static int shopConvertedCount;

        /// <summary>
        /// Nesting counters, raised while a chest drop whose item was already replaced or a
        /// server-side shop drop is in progress; DropletPatch does nothing while either is above
        /// zero, so that item is not rolled a second time.
        /// </summary>
        private static int chestDepth;
        private static int shopDepth;

        /// <summary>
        /// Display names for the nine selectable tiers. tierColors, menuColors and poolFields
        /// follow the same index order, and this array's Length sizes the cache arrays, so a tier
        /// added here must be added to all of them in the same position.
        /// </summary>
        private static readonly string[] tierNames = new string[]
        {
            "Common", "Uncommon", "Legendary", "Boss", "Lunar",
            "Void Common", "Void Uncommon", "Void Legendary", "Void Boss"
        };

        /// <summary>
        /// Hex colours used in chat rich-text tags by Notify, one per tier index.
        /// </summary>
        private static readonly string[] tierColors = new string[]
        {
            "#FFFFFF", "#65DD55", "#FF4444", "#FFD700", "#6699FF",
            "#CC66FF", "#CC66FF", "#CC66FF", "#CC66FF"
        };

        /// <summary>
        /// IMGUI colours for tier buttons and labels, one per tier index.
        /// </summary>
        private static readonly Color[] menuColors = new Color[]
        {
            new Color(0.9f, 0.9f, 0.9f),
            new Color(0.35f, 1.0f, 0.35f),
            new Color(1.0f, 0.3f, 0.3f),
            new Color(1.0f, 0.85f, 0.2f),
            new Color(0.35f, 0.65f, 1.0f),
            new Color(0.8f, 0.4f, 1f),
            new Color(0.8f, 0.4f, 1f),
            new Color(0.8f, 0.4f, 1f),
            new Color(0.8f, 0.4f, 1f)
        };

        /// <summary>
        /// The Run that all per-run fields belong to; EnsureRun compares it with Run.instance and
        /// wipes per-run state when they differ, including when the run ends and Run.instance
        /// becomes null.
        /// </summary>
        private RoR2.Run trackedRun;
        /// <summary>
        /// Unscaled time at which Update next runs CleanupShops; zero forces a pass on the first
        /// frame of a run.
        /// </summary>
        private float nextCleanup;
        /// <summary>
        /// Re-entrancy guard held while ApplyShop or RestoreShops call SetPickup. The SetPickup
        /// postfix leads to RegisterShop, which returns early while this is set, so a terminal
        /// rewritten by this code is not queued again.
        /// </summary>
        private bool updatingShops;
        /// <summary>
        /// Set by AvailabilityChanged when the run's drop lists may have changed; Update consumes
        /// it and re-checks every shop record.
        /// </summary>
        private bool refreshRequired;
        /// <summary>
        /// Makes the missing-metadata warning in IsUnlockAvailable appear at most once per run.
        /// </summary>
        private bool unlockWarningShown;

        /// <summary>
        /// Names of the Run fields that hold each tier's drop list, in tierNames order; Awake
        /// resolves them by reflection into cachedFields.
        /// </summary>
        private static readonly string[] poolFields = new string[]
        {
            "availableTier1DropList",
            "availableTier2DropList",
            "availableTier3DropList",
            "availableBossDropList",
            "availableLunarItemDropList",
            "availableVoidTier1DropList",
            "availableVoidTier2DropList",
            "availableVoidTier3DropList",
            "availableVoidBossDropList"
        };

        /// <summary>
        /// Per tier: the reflection handle, the filtered pool, the list object the pool was built
        /// from and that list's Count at build time. GetCachedPool rebuilds a tier when the source
        /// object or its Count no longer match, and InvalidatePools resets the last three.
        /// </summary>
        private static readonly FieldInfo[] cachedFields = new FieldInfo[tierNames.Length];
        private static readonly List<PickupIndex>[] cachedPools = new List<PickupIndex>[tierNames.Length];
        private static readonly object[] poolSources = new object[tierNames.Length];
        private static readonly int[] poolSizes = new int[tierNames.Length];

        /// <summary>
        /// Menu state: open flag, the window rectangle moved by dragging and clamped in OnGUI, and
        /// the cursor state saved by SetMenu for restoring on close.
        /// </summary>
        private bool menuOpen;
        private Rect windowRect = new Rect(40f, 100f, 490f, 535f);
        private bool previousCursorVisible;
        private CursorLockMode previousCursorLock;
        /// <summary>
        /// Styles for the older window layout, built once by InitializeGUIStyles.
        /// </summary>
        private GUIStyle heading;
        private GUIStyle centered;
        private GUIStyle rarityButton;

        /// <summary>
        /// Config entries bound in Awake; savedRarity and debugLogging are written back and saved
        /// as soon as they change from the menu.
        /// </summary>
        private ConfigEntry<int> savedRarity;
        private ConfigEntry<KeyCode> toggleKey;
        private ConfigEntry<KeyCode> menuKey;
        private ConfigEntry<KeyCode> statusKey;
        private ConfigEntry<bool> debugLogging;
        /// <summary>
        /// registeredShops holds every supported terminal seen this run, pendingShops holds
        /// terminals waiting for ApplyShop, and workingShops is a scratch list reused by
        /// ProcessPendingShops and CleanupShops so neither changes a collection it is enumerating.
        /// </summary>
        private readonly HashSet<ShopTerminalBehavior> registeredShops = new HashSet<ShopTerminalBehavior>();
        private readonly HashSet<ShopTerminalBehavior> pendingShops = new HashSet<ShopTerminalBehavior>();
        private readonly List<ShopTerminalBehavior> workingShops = new List<ShopTerminalBehavior>();

        /// <summary>
        /// Per-terminal memory: Original is the item before the override, Applied is the item last
        /// set or accepted by ApplyShop, and AppliedTier is the tier Applied was rolled for, with
        /// -1 meaning a new roll is needed.
        /// </summary>
        private class ShopRecord
        {
            public UniquePickup Original;
            public UniquePickup Applied;
            public int AppliedTier = -1;
        }

        /// <summary>
        /// Entries are added by ApplyShop, dropped by CleanupShops when the terminal is destroyed,
        /// bought or empty, and all cleared by RestoreShops.
        /// </summary>
        private readonly Dictionary<ShopTerminalBehavior, ShopRecord> shopRecords =
            new Dictionary<ShopTerminalBehavior, ShopRecord>();

        /// <summary>
        /// chestSetter must be found or initialization fails. Each unlock member is looked up both
        /// as a field and as a property, and the getters below prefer the field when both exist.
        /// </summary>
        private static MethodInfo chestSetter;
        private static FieldInfo itemUnlockField;
        private static PropertyInfo itemUnlockProperty;
        private static FieldInfo userUnlockField;
        private static PropertyInfo userUnlockProperty;
        /// <summary>
        /// Guards the one-time creation of the modern styles in InitializeModernUI.
        /// </summary>
        private bool modernUIInitialized;

        /// <summary>
        /// Scroll position of the menu content, kept across frames.
        /// </summary>
        private Vector2 modernScroll = Vector2.zero;

        /// <summary>
        /// Palette of the modern window: window background, panel and button base, status green and
        /// the close button red.
        /// </summary>
        private readonly Color modernBackground =
            new Color(0.055f, 0.065f, 0.090f, 1f);

        private readonly Color modernPanel =
            new Color(0.100f, 0.120f, 0.160f, 1f);

        private readonly Color modernGreen =
            new Color(0.300f, 0.900f, 0.520f);

        private readonly Color modernRed =
            new Color(1.000f, 0.300f, 0.350f);

        /// <summary>
        /// Built once by InitializeModernUI; modernCounter and modernStatus have their text colour
        /// changed each time they are used.
        /// </summary>
        private GUIStyle modernHeading;
        private GUIStyle modernSubtitle;
        private GUIStyle modernSection;
        private GUIStyle modernButton;
        private GUIStyle modernStatus;
        private GUIStyle modernCounter;

        /// <summary>
        /// The BuildDropTable and OnRuleBookUpdated postfixes both report that the run's drop lists
        /// may have changed, so cached pools are dropped and shops get re-checked.
        /// </summary>
        [HarmonyPatch(typeof(RoR2.Run), "BuildDropTable")]
        private static class DropTablePatch
        {
            private static void Postfix(RoR2.Run __instance)
            {
                if (instance != null)
                    instance.AvailabilityChanged(__instance);
            }
        }

        [HarmonyPatch(typeof(RoR2.Run), "OnRuleBookUpdated")]
        private static class RuleBookPatch
        {
            private static void Postfix(RoR2.Run __instance)
            {
                if (instance != null)
                    instance.AvailabilityChanged(__instance);
            }
        }

        /// <summary>
        /// The Start and SetPickup postfixes both hand the terminal to RegisterShop, so a terminal
        /// is tracked when it appears and again whenever its item is set by the game.
        /// </summary>
        [HarmonyPatch(typeof(RoR2.ShopTerminalBehavior), "Start")]
        private static class ShopStartPatch
        {
            private static void Postfix(RoR2.ShopTerminalBehavior __instance)
            {
                if (instance != null)
                    instance.RegisterShop(__instance);
            }
        }

        /// <summary>
        /// The Type array selects the SetPickup overload that takes a UniquePickup and a bool.
        /// </summary>
        [HarmonyPatch(typeof(RoR2.ShopTerminalBehavior), "SetPickup",
            new Type[] { typeof(UniquePickup), typeof(bool) })]
        private static class ShopPickupPatch
        {
            private static void Postfix(RoR2.ShopTerminalBehavior __instance)
            {
                if (instance != null)
                    instance.RegisterShop(__instance);
            }
        }

        /// <summary>
        /// When a multishop controller starts on the server with replacement active, every
        /// registered terminal that points to it is queued, so terminals registered before this
        /// controller's Start are looked at again after it.
        /// </summary>
        [HarmonyPatch(typeof(RoR2.MultiShopController), "Start")]
        private static class ShopCreatedPatch
        {
            private static void Postfix(RoR2.MultiShopController __instance)
            {
                if (instance == null || !NetworkServer.active)
                    return;

                if (CanModify())
                {
                    foreach (RoR2.ShopTerminalBehavior terminal in instance.registeredShops)
                    {
                        if (terminal != null &&
                            terminal.serverMultiShopController == __instance)
                                instance.pendingShops.Add(terminal);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the chest's item in place before BaseItemDrop spawns it. __state records
        /// whether a replacement happened and only then is chestDepth raised, so the droplet
        /// created inside BaseItemDrop keeps the item chosen here.
        /// </summary>
        [HarmonyPatch(typeof(RoR2.ChestBehavior), "BaseItemDrop")]
        private static class ChestPatch
        {
            private static void Prefix(RoR2.ChestBehavior __instance, out bool __state)
            {
                __state = false;
                if (!CanModify())
                    return;

                try
                {
                    UniquePickup pickup = __instance.currentPickup;
                    PickupIndex oldIndex = pickup.pickupIndex;

                    if (TryReplace(ref pickup))
                    {
                        chestSetter.Invoke(__instance, new object[] { pickup });
                        chestDepth++;
                        __state = true;
                        convertedCount++;
                        instance.DebugLog("[CHEST] " + oldIndex + " -> " + pickup.pickupIndex);
                    }
                }
                catch (Exception ex)
                {
                    instance.Logger.LogError("[CHEST ERROR] " + ex);
                }
            }

            /// <summary>
            /// Harmony runs the finalizer whether or not BaseItemDrop threw, so chestDepth always
            /// falls back to its earlier level; returning __exception unchanged lets any exception
            /// propagate as before, and Math.Max keeps the counter at zero or above.
            /// </summary>
            private static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state)
                    chestDepth = Math.Max(0, chestDepth - 1);

                return __exception;
            }
        }

        /// <summary>
        /// Counts server-side DropPickup calls so the droplet a terminal spawns keeps the item
        /// ApplyShop already decided on; the counter is raised whether or not the override is on.
        /// </summary>
        [HarmonyPatch(typeof(RoR2.ShopTerminalBehavior), "DropPickup", new Type[] { typeof(bool) })]
        private static class ShopDropPatch
        {
            private static void Prefix(out bool __state)
            {
                __state = NetworkServer.active;
                if (__state)
                    shopDepth++;
            }

            private static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state)
                    shopDepth = Math.Max(0, shopDepth - 1);

                return __exception;
            }
        }

        /// <summary>
        /// Catches droplets spawned outside chest and shop drops and edits the CreatePickupInfo
        /// argument through ref before the droplet is made; __0 binds the first parameter by
        /// position.
        /// </summary>
        [HarmonyPatch(typeof(PickupDropletController), "CreatePickupDroplet",
            new Type[]
            {
                typeof(GenericPickupController.CreatePickupInfo),
                typeof(Vector3),
                typeof(Vector3)
            })]
        private static class DropletPatch
        {
            private static void Prefix(ref GenericPickupController.CreatePickupInfo __0)
            {
                // A depth counter above zero means this droplet belongs to a chest or shop drop
                // that is already handled.
                if (!CanModify() || chestDepth > 0 || shopDepth > 0)
                    return;

                try
                {
                    UniquePickup pickup = __0.pickup;
                    PickupIndex oldIndex = pickup.pickupIndex;

                    if (TryReplace(ref pickup))
                    {
                        __0.pickup = pickup;
                        convertedCount++;
                        instance.DebugLog("[DROPLET] " + oldIndex + " -> " + pickup.pickupIndex);
                    }
                }
                catch (Exception ex)
                {
                    instance.Logger.LogError("[DROPLET ERROR] " + ex);
                }
            }
        }

        /// <summary>
        /// Binds config, resolves reflection targets and applies the patches. Any exception,
        /// including a missing chest setter, removes the patches applied so far and leaves
        /// patchReady false, which disables toggling and all replacement; a missing pool field only
        /// logs a warning and leaves that tier without a pool.
        /// </summary>
        private void Awake()
        {
            instance = this;

            savedRarity = Config.Bind("General", "SelectedRarity", 2, "Previously selected loot rarity.");
            toggleKey = Config.Bind("Controls", "ToggleKey", KeyCode.F1, "Enable or disable loot override.");
            menuKey = Config.Bind("Controls", "MenuKey", KeyCode.F2, "Open or close the loot menu.");
            statusKey = Config.Bind("Controls", "StatusKey", KeyCode.F3, "Display current status.");
            debugLogging = Config.Bind("Performance", "DebugLogging", false, "Log individual loot conversions.");

            // A hand-edited value outside 0 to 8 is pulled into range, so 12 becomes 8 and -3
            // becomes 0, and later indexing of the tier arrays cannot fail.
            selectedTier = Mathf.Clamp(savedRarity.Value, 0, tierNames.Length - 1);
            lootEnabled = false;
            patchReady = false;

            harmony = new Harmony("nordetro.legendaryloot");

            try
            {
                chestSetter = AccessTools.Method(typeof(ChestBehavior), "set_currentPickup",
                    new Type[] { typeof(UniquePickup) });
                if (chestSetter == null)
                    throw new Exception("Chest setter not found.");

                itemUnlockField = AccessTools.Field(typeof(ItemDef), "unlockableDef");
                itemUnlockProperty = AccessTools.Property(typeof(ItemDef), "unlockableDef");
                userUnlockField = AccessTools.Field(typeof(NetworkUser), "unlockables");
                userUnlockProperty = AccessTools.Property(typeof(NetworkUser), "unlockables");

                for (int i = 0; i < tierNames.Length; i++)
                {
                    cachedFields[i] = AccessTools.Field(typeof(RoR2.Run), poolFields[i]);
                    if (cachedFields[i] == null)
                        Logger.LogWarning("Unavailable pool: " + poolFields[i]);
                }

                // Patch classes are applied one at a time; patchReady is set only after all eight
                // succeed.
                harmony.PatchAll(typeof(ChestPatch));
                harmony.PatchAll(typeof(DropletPatch));
                harmony.PatchAll(typeof(ShopDropPatch));
                harmony.PatchAll(typeof(ShopStartPatch));
                harmony.PatchAll(typeof(ShopPickupPatch));
                harmony.PatchAll(typeof(ShopCreatedPatch));
                harmony.PatchAll(typeof(DropTablePatch));
                harmony.PatchAll(typeof(RuleBookPatch));

                patchReady = true;

                Logger.LogInfo("Loot Rarity Controller V2.3 loaded.");
                Logger.LogInfo("[SUCCESS] Optimized loot engine.");
                Logger.LogInfo("[SUCCESS] Event-based shop engine.");
                Logger.LogInfo("[SUCCESS] DLC availability filtering.");
                Logger.LogInfo("[SUCCESS] Server authority protection.");

                // Without the ItemDef unlock member, IsUnlockAvailable rejects every candidate, so
                // enabling the override changes nothing.
                if (HasUnlockMetadata())
                    Logger.LogInfo("[SUCCESS] Unlock metadata found.");
                else
                    Logger.LogWarning("Unlock metadata unavailable. Unsafe replacements will be skipped.");

                Logger.LogInfo("F1 Toggle | F2 Menu | F3 Status");
            }
            catch (Exception ex)
            {
                harmony.UnpatchSelf();
                Logger.LogError("[INITIALIZATION ERROR] " + ex);
            }
        }

        /// <summary>
        /// Checks only the item-side member; the user-side member is checked separately where
        /// progression status is shown.
        /// </summary>
        private static bool HasUnlockMetadata()
        {
            return itemUnlockField != null || itemUnlockProperty != null;
        }

        /// <summary>
        /// Gate for every replacement: patches loaded, override on, this process is the server and
        /// a run exists.
        /// </summary>
        private static bool CanModify()
        {
            return patchReady && lootEnabled && NetworkServer.active && Run.instance != null;
        }

        private void DebugLog(string message)
        {
            if (debugLogging.Value)
                Logger.LogInfo(message);
        }

        /// <summary>
        /// Detects a new or ended run by reference comparison and resets every per-run field,
        /// including turning the override off, so shop records and pools from one run are never
        /// applied to the next.
        /// </summary>
        private void EnsureRun()
        {
            if (trackedRun == Run.instance)
                return;

            trackedRun = Run.instance;
            lootEnabled = false;
            convertedCount = 0;
            shopConvertedCount = 0;
            chestDepth = 0;
            shopDepth = 0;
            registeredShops.Clear();
            pendingShops.Clear();
            shopRecords.Clear();
            refreshRequired = false;
            unlockWarningShown = false;
            InvalidatePools();
            nextCleanup = 0f;
        }

        /// <summary>
        /// Marks every tier's cached pool stale; a poolSizes value of -1 can never equal a list
        /// Count, so the next GetCachedPool call rebuilds.
        /// </summary>
        private static void InvalidatePools()
        {
            for (int i = 0; i < tierNames.Length; i++)
            {
                cachedPools[i] = null;
                poolSources[i] = null;
                poolSizes[i] = -1;
            }
        }

        /// <summary>
        /// Calls for any Run other than the current one are ignored. Pools are dropped even when
        /// the override is off so the next enable starts from fresh lists, while shops are flagged
        /// for re-checking only when replacement is active.
        /// </summary>
        private void AvailabilityChanged(Run run)
        {
            if (run != Run.instance)
                return;

            InvalidatePools();
            if (!CanModify())
                return;

            refreshRequired = true;
            DebugLog("[CONTENT] Item availability changed.");
        }

        /// <summary>
        /// The order matters: EnsureRun first so all state belongs to the current run, then the
        /// server check, hotkeys, the availability refresh, queued shop rewrites and finally the
        /// periodic cleanup.
        /// </summary>
        private void Update()
        {
            EnsureRun();

            // Losing server status turns the override off and drops all shop state without
            // restoring, as RestoreShops would return early without server status anyway.
            if (!NetworkServer.active && lootEnabled)
            {
                lootEnabled = false;
                shopRecords.Clear();
                registeredShops.Clear();
                pendingShops.Clear();
                InvalidatePools();
            }
            if (Input.GetKeyDown(toggleKey.Value)) ToggleLoot();
            if (Input.GetKeyDown(menuKey.Value)) SetMenu(!menuOpen);
            if (Input.GetKeyDown(statusKey.Value)) ShowStatus();
            if (menuOpen && Input.GetKeyDown(KeyCode.Escape)) SetMenu(false);

            // Records whose applied item is no longer eligible get AppliedTier -1, so ApplyShop
            // rolls them again from their Original; records still eligible keep their tier and are
            // skipped, so only affected shops change.
            if (CanModify() && refreshRequired)
            {
                refreshRequired = false;
                foreach (ShopRecord record in shopRecords.Values)
                {
                    if (!IsEligibleReplacement(record.Applied.pickupIndex))
                        record.AppliedTier = -1;
                }
                RefreshAllShops();
            }

            if (CanModify() && pendingShops.Count > 0)
                ProcessPendingShops();

            // Every five seconds of unscaled time, stale terminals and records are dropped and
            // pools are forced to rebuild, which also catches list edits that keep the same object
            // and Count.
            if (Time.unscaledTime >= nextCleanup)
            {
                nextCleanup = Time.unscaledTime + 5f;
                CleanupShops();
                InvalidatePools();
            }
        }

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so while the menu is open this
        /// overrides any cursor lock set earlier in that frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!menuOpen)
                return;

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Turning on rebuilds pools, registers terminals already in the scene and rewrites them,
        /// then warns if the tier has nothing usable. Turning off puts shop items back through
        /// RestoreShops; items already dropped stay as they are.
        /// </summary>
        private void ToggleLoot()
        {
            if (!patchReady)
            {
                Notify("Loot engine unavailable.", "#FF4444");
                return;
            }

            if (!NetworkServer.active || Run.instance == null)
            {
                Notify("Only the active host can modify loot.", "#FF4444");
                return;
            }

            lootEnabled = !lootEnabled;

            if (lootEnabled)
            {
                InvalidatePools();
                DiscoverExistingShops();
                RefreshAllShops();
                Notify("Loot Override: ON - " + tierNames[selectedTier], tierColors[selectedTier]);
                CheckSelectedPool();
            }
            else
            {
                RestoreShops();
                Notify("Loot Override: OFF", "#FFFFFF");
            }
        }

        /// <summary>
        /// Saves the choice at once. While replacement is active, pools are rebuilt and every
        /// registered shop is re-rolled: records still hold the previous tier in AppliedTier, so
        /// ApplyShop sees the mismatch and draws a new item starting from each shop's Original.
        /// </summary>
        private void SelectRarity(int index)
        {
            if (selectedTier == index) return;

            selectedTier = index;
            savedRarity.Value = index;
            Config.Save();

            if (CanModify())
            {
                InvalidatePools();
                RefreshAllShops();
                CheckSelectedPool();
            }
            Notify("Selected rarity: " + tierNames[index], tierColors[index]);
        }

        /// <summary>
        /// Reports in chat when no entry of the selected tier passes IsEligibleReplacement, in
        /// which case every replacement fails and vanilla items stay; an unreadable pool gives the
        /// same message.
        /// </summary>
        private void CheckSelectedPool()
        {
            List<PickupIndex> pool = GetCachedPool(selectedTier);

            if (pool != null)
            {
                foreach (PickupIndex index in pool)
                {
                    if (IsEligibleReplacement(index))
                        return;
                }
            }

            Notify("No eligible items in this rarity. Vanilla loot will be preserved.", "#FFAA44");
        }

        private void ShowStatus()
        {
            Notify(
                "Loot: " + (lootEnabled ? "ON" : "OFF") +
                " | Rarity: " + tierNames[selectedTier] +
                " | Host: " + NetworkServer.active +
                " | Drops: " + convertedCount +
                " | Shops: " + shopConvertedCount,
                tierColors[selectedTier]
            );
        }

        /// <summary>
        /// Reads the item's unlock requirement through whichever member Awake found, field first;
        /// null means no requirement or no member.
        /// </summary>
        private static UnlockableDef GetItemUnlock(ItemDef item)
        {
            if (itemUnlockField != null)
            {
                return itemUnlockField.GetValue(item) as UnlockableDef;
            }

            if (itemUnlockProperty != null)
            {
                return itemUnlockProperty.GetValue(item, null) as UnlockableDef;
            }

            return null;
        }

        /// <summary>
        /// Returns the user's unlock collection as an untyped sequence, so its entries can be
        /// compared with object.Equals whatever their element type.
        /// </summary>
        private static IEnumerable GetUserUnlocks(NetworkUser user)
        {
            if (userUnlockField != null)
            {
                return userUnlockField.GetValue(user) as IEnumerable;
            }

            if (userUnlockProperty != null)
            {
                return userUnlockProperty.GetValue(user, null) as IEnumerable;
            }

            return null;
        }

        /// <summary>
        /// Returns false when the item unlock member is missing, so every candidate is rejected;
        /// true for items without a requirement; otherwise true only if some participating user's
        /// unlock collection holds the requirement. If the user-side member is missing, every user
        /// is skipped and only requirement-free items pass.
        /// </summary>
        private static bool IsUnlockAvailable(ItemDef item)
        {
            if (!HasUnlockMetadata())
            {
                if (!instance.unlockWarningShown)
                {
                    instance.unlockWarningShown = true;
                    instance.Logger.LogWarning("[PROGRESSION] Cannot verify item unlock metadata. Preserving vanilla loot.");
                }
                return false;
            }

            UnlockableDef unlock = GetItemUnlock(item);
            if (unlock == null) return true;

            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (user == null || !user.isParticipating)
                    continue;

                IEnumerable unlocks = GetUserUnlocks(user);
                if (unlocks == null) continue;

                foreach (object current in unlocks)
                {
                    if (object.Equals(current, unlock))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A candidate passes only if, in this order, its index is valid, it is a real non-hidden
        /// item, the run lists it as available, no expansion locks it, it lacks the PriorityScrap
        /// and WorldUnique tags and some player has unlocked it. Any exception counts as
        /// ineligible.
        /// </summary>
        private static bool IsEligibleReplacement(PickupIndex index)
        {
            if (Run.instance == null || !index.isValid) return false;

            try
            {
                PickupDef def = PickupCatalog.GetPickupDef(index);
                if (def == null || def.itemIndex == ItemIndex.None) return false;

                ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
                if (item == null || item.hidden) return false;

                if (!Run.instance.availableItems.Contains(def.itemIndex))
                    return false;

                if (Run.instance.expansionLockedItems.Contains(def.itemIndex))
                    return false;

                if (item.ContainsTag(ItemTag.PriorityScrap) || item.ContainsTag(ItemTag.WorldUnique))
                    return false;

                if (!IsUnlockAvailable(item)) return false;

                return true;
            }
            catch (Exception ex)
            {
                instance.DebugLog("[CONTENT VALIDATION ERROR] " + ex);
                return false;
            }
        }

        /// <summary>
        /// Decides what may be replaced: only visible items of tier 1, 2 or 3, so equipment, lunar,
        /// boss and void pickups pass through untouched.
        /// </summary>
        private static bool IsNormalItem(UniquePickup pickup)
        {
            if (!pickup.pickupIndex.isValid) return false;

            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (def == null || def.itemIndex == ItemIndex.None) return false;

            ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
            if (item == null || item.hidden) return false;

            return item.tier == ItemTier.Tier1 || item.tier == ItemTier.Tier2 || item.tier == ItemTier.Tier3;
        }

        /// <summary>
        /// Builds the tier's pool from the Run field, dropping invalid, non-item and hidden
        /// entries, and reuses it while the same list object still has the same Count; a pool built
        /// from a 40-entry list is reused until that list holds a different number or is replaced.
        /// The remaining checks happen per candidate at draw time.
        /// </summary>
        private static List<PickupIndex> GetCachedPool(int tier)
        {
            if (Run.instance == null || tier < 0 || tier >= tierNames.Length)
                return null;

            FieldInfo field = cachedFields[tier];
            if (field == null) return null;

            List<PickupIndex> source = field.GetValue(Run.instance) as List<PickupIndex>;
            if (source == null) return null;

            if (cachedPools[tier] != null && poolSources[tier] == source && poolSizes[tier] == source.Count)
                return cachedPools[tier];

            List<PickupIndex> eligible = new List<PickupIndex>(source.Count);
            foreach (PickupIndex index in source)
            {
                if (!index.isValid) continue;
                PickupDef def = PickupCatalog.GetPickupDef(index);
                if (def == null || def.itemIndex == ItemIndex.None) continue;
                ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
                if (item == null || item.hidden) continue;
                eligible.Add(index);
            }

            cachedPools[tier] = eligible;
            poolSources[tier] = source;
            poolSizes[tier] = source.Count;
            return eligible;
        }

        /// <summary>
        /// Final check for one candidate: it must still be in the run's live list, since the cached
        /// pool can lag behind, it must be eligible and it must not carry the terminal's banned
        /// tag. The tag check is skipped for chests and droplets, which pass no terminal.
        /// </summary>
        private static bool IsValidCandidate(
            PickupIndex candidate,
            List<PickupIndex> livePool,
            ShopTerminalBehavior terminal)
        {
            if (livePool == null || !livePool.Contains(candidate))
                return false;

            if (!IsEligibleReplacement(candidate))
                return false;

            if (terminal != null && terminal.bannedItemTag != ItemTag.Any)
            {
                // GetPickupDef cannot return null here because IsEligibleReplacement already
                // accepted this candidate.
                ItemDef item = ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(candidate).itemIndex);
                if (item == null || item.ContainsTag(terminal.bannedItemTag))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Changes only pickupIndex of the passed pickup and only on success; when it returns false
        /// the pickup is untouched.
        /// </summary>
        private static bool TryReplace(ref UniquePickup pickup, ShopTerminalBehavior terminal = null)
        {
            if (!CanModify()) return false;

            try
            {
                if (!IsNormalItem(pickup)) return false;

                List<PickupIndex> pool = GetCachedPool(selectedTier);
                if (pool == null || pool.Count == 0) return false;

                // The live list is read again so candidates can be confirmed as still present;
                // cachedFields for this tier is non-null because GetCachedPool returned a list.
                List<PickupIndex> source = cachedFields[selectedTier].GetValue(Run.instance) as List<PickupIndex>;

                // Cheap path first: up to 12 random draws, fewer for small pools, so a 5-entry
                // pool gets 5 draws.
                int attempts = Math.Min(12, pool.Count);

                for (int i = 0; i < attempts; i++)
                {
                    PickupIndex candidate = pool[random.Next(pool.Count)];

                    if (IsValidCandidate(candidate, source, terminal))
                    {
                        pickup.pickupIndex = candidate;
                        return true;
                    }
                }

                // Fallback scan using reservoir sampling: the k-th valid candidate replaces the
                // choice with chance 1/k, giving every valid candidate the same chance. With three
                // valid entries the first is taken, the second replaces it with chance 1/2 and the
                // third with 1/3, leaving each at 1/3.
                int found = 0;
                PickupIndex selected = pickup.pickupIndex;

                foreach (PickupIndex candidate in pool)
                {
                    if (IsValidCandidate(candidate, source, terminal))
                    {
                        found++;
                        if (random.Next(found) == 0)
                            selected = candidate;
                    }
                }

                // If no candidate is valid, the pickup keeps its item.
                if (found == 0) return false;

                pickup.pickupIndex = selected;
                return true;
            }
            catch (Exception ex)
            {
                instance.Logger.LogError("[LOOT ERROR] " + ex);
                return false;
            }
        }

        /// <summary>
        /// Accepts only multishop terminals that sell items for money: triple drone vendors,
        /// equipment shops, other cost types and non-item storage are all rejected, as are
        /// terminals without a server controller.
        /// </summary>
        private static bool IsSupportedShop(ShopTerminalBehavior terminal)
        {
            if (terminal == null) return false;

            MultiShopController controller = terminal.serverMultiShopController;
            if (controller == null) return false;

            if (controller.isTripleDroneVendor || controller.doEquipmentInstead)
                return false;

            if (controller.costType != CostTypeIndex.Money)
                return false;

            return terminal.storageType == ItemStorageType.Item;
        }

        /// <summary>
        /// Adds the conditions that change from moment to moment: not bought, purchasable now and
        /// holding a valid item; checked before every rewrite and restore.
        /// </summary>
        private static bool IsEligibleShop(ShopTerminalBehavior terminal)
        {
            if (!IsSupportedShop(terminal)) return false;
            if (terminal.NetworkhasBeenPurchased) return false;

            PurchaseInteraction interaction = terminal.GetComponent<PurchaseInteraction>();
            if (interaction == null || !interaction.available) return false;

            UniquePickup current = terminal.CurrentPickup();
            return current.pickupIndex.isValid;
        }

        /// <summary>
        /// Entry point for all terminal tracking. EnsureRun runs first so a terminal seen in a new
        /// run before that frame's Update is not wiped by the later reset, and calls made while
        /// updatingShops is set come from this code's own SetPickup and are ignored.
        /// </summary>
        private void RegisterShop(ShopTerminalBehavior terminal)
        {
            if (!patchReady || !NetworkServer.active || Run.instance == null || updatingShops)
                return;

            EnsureRun();
            if (!IsSupportedShop(terminal)) return;

            registeredShops.Add(terminal);
            if (CanModify()) pendingShops.Add(terminal);
        }

        /// <summary>
        /// Registers every terminal already in the scene, covering those whose postfixes did not
        /// register them; the HashSet makes repeats harmless.
        /// </summary>
        private void DiscoverExistingShops()
        {
            if (!NetworkServer.active)
                return;

            foreach (ShopTerminalBehavior terminal in UnityEngine.Object.FindObjectsOfType<ShopTerminalBehavior>())
            {
                RegisterShop(terminal);
            }
        }

        /// <summary>
        /// The queue is copied and cleared before applying, so entries added during the loop stay
        /// in pendingShops for a later frame instead of altering the set being walked;
        /// updatingShops is reset in finally even if a check throws.
        /// </summary>
        private void ProcessPendingShops()
        {
            if (!CanModify()) return;

            workingShops.Clear();
            foreach (ShopTerminalBehavior terminal in pendingShops)
                workingShops.Add(terminal);
            pendingShops.Clear();

            updatingShops = true;
            try
            {
                foreach (ShopTerminalBehavior terminal in workingShops)
                {
                    if (IsEligibleShop(terminal))
                        ApplyShop(terminal);
                }
            }
            finally
            {
                updatingShops = false;
                workingShops.Clear();
            }
        }

        /// <summary>
        /// Queues every registered terminal; ApplyShop then skips those whose record already
        /// matches the selected tier.
        /// </summary>
        private void RefreshAllShops()
        {
            if (!CanModify()) return;

            foreach (ShopTerminalBehavior terminal in registeredShops)
                pendingShops.Add(terminal);

            ProcessPendingShops();
        }

        /// <summary>
        /// Keeps the record in step with the terminal: a first sighting stores the current item as
        /// Original, and an item that differs from Applied means the game changed it, so it becomes
        /// the new Original. Rolls always start from Original, so switching tiers goes from the
        /// vanilla item to the new tier instead of stacking replacements; a failed roll puts
        /// Original back, and SetPickup is called only when the item actually changes.
        /// </summary>
        private void ApplyShop(ShopTerminalBehavior terminal)
        {
            try
            {
                UniquePickup current = terminal.CurrentPickup();

                ShopRecord record;
                if (!shopRecords.TryGetValue(terminal, out record))
                {
                    // Terminals not holding a tier 1 to 3 item get no record and are left alone.
                    if (!IsNormalItem(current)) return;
                    record = new ShopRecord { Original = current, Applied = current, AppliedTier = -1 };
                    shopRecords.Add(terminal, record);
                }
                else if (!current.Equals(record.Applied))
                {
                    // The new item cannot be replaced, so the record is dropped and the terminal
                    // keeps that item.
                    if (!IsNormalItem(current))
                    {
                        shopRecords.Remove(terminal);
                        return;
                    }

                    record.Original = current;
                    record.Applied = current;
                    record.AppliedTier = -1;
                }

                // Already rolled for this tier, so queueing the terminal again does not re-roll
                // it.
                if (record.AppliedTier == selectedTier) return;

                UniquePickup original = record.Original;
                UniquePickup replacement = original;
                if (!TryReplace(ref replacement, terminal))
                    replacement = original;

                if (!current.Equals(replacement))
                {
                    terminal.SetPickup(replacement, terminal.pickupIndexIsHidden);
                    shopConvertedCount++;
                    DebugLog("[SHOP] " + current.pickupIndex + " -> " + replacement.pickupIndex);
                }

                // Stored even when the item stayed original, so the terminal counts as handled for
                // this tier until a refresh resets AppliedTier.
                record.Applied = replacement;
                record.AppliedTier = selectedTier;
            }
            catch (Exception ex)
            {
                Logger.LogError("[SHOP ERROR] " + ex);
            }
        }

        /// <summary>
        /// Puts Original back only where the terminal still shows exactly the item this code set
        /// and that item differs from Original; terminals changed since, bought or no longer
        /// purchasable are left alone. Records and the queue are cleared in finally, even on a
        /// client, so the next enable starts with fresh records.
        /// </summary>
        private void RestoreShops()
        {
            updatingShops = true;
            try
            {
                if (!NetworkServer.active) return;

                foreach (KeyValuePair<ShopTerminalBehavior, ShopRecord> entry in shopRecords)
                {
                    ShopTerminalBehavior terminal = entry.Key;
                    ShopRecord record = entry.Value;

                    try
                    {
                        if (!IsEligibleShop(terminal)) continue;

                        UniquePickup current = terminal.CurrentPickup();
                        if (!current.Equals(record.Applied)) continue;
                        if (current.Equals(record.Original)) continue;

                        terminal.SetPickup(record.Original, terminal.pickupIndexIsHidden);
                        DebugLog("[SHOP RESTORED] " + record.Original.pickupIndex);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("[RESTORE ERROR] " + ex);
                    }
                }
            }
            finally
            {
                shopRecords.Clear();
                pendingShops.Clear();
                updatingShops = false;
            }
        }

        /// <summary>
        /// Unity's overloaded equality makes destroyed terminals compare equal to null, which the
        /// RemoveWhere predicates rely on. Records are dropped for destroyed, bought or emptied
        /// terminals, with the keys collected first because a Dictionary cannot be changed while it
        /// is enumerated.
        /// </summary>
        private void CleanupShops()
        {
            registeredShops.RemoveWhere(delegate (RoR2.ShopTerminalBehavior terminal)
            {
                return terminal == null;
            });

            pendingShops.RemoveWhere(delegate (RoR2.ShopTerminalBehavior terminal)
            {
                return terminal == null;
            });

            workingShops.Clear();

            foreach (KeyValuePair<ShopTerminalBehavior, ShopRecord> entry in shopRecords)
            {
                if (entry.Key != null && !entry.Key.NetworkhasBeenPurchased)
                {
                    UniquePickup current = entry.Key.CurrentPickup();
                    if (current.pickupIndex.isValid)
                        continue;
                }

                workingShops.Add(entry.Key);
            }

            foreach (ShopTerminalBehavior terminal in workingShops)
                shopRecords.Remove(terminal);

            workingShops.Clear();
        }

        /// <summary>
        /// GUI.skin can only be used inside OnGUI, so the styles are created lazily on the first
        /// draw and the heading null check stops them being rebuilt.
        /// </summary>
        private void InitializeGUIStyles()
        {
            if (heading != null) return;

            heading = new GUIStyle(GUI.skin.label)
            {
                fontSize = 19,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };

            centered = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter
            };

            rarityButton = new GUIStyle(GUI.skin.button)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold
            };
        }

        /// <summary>
        /// Saves the cursor state when opening and restores it on close; a call with the current
        /// value does nothing, so the saved state is never overwritten by the menu's own unlocked
        /// cursor.
        /// </summary>
        private void SetMenu(bool open)
        {
            if (menuOpen == open) return;
            menuOpen = open;

            if (open)
            {
                previousCursorVisible = Cursor.visible;
                previousCursorLock = Cursor.lockState;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                Cursor.lockState = previousCursorLock;
                Cursor.visible = previousCursorVisible;
            }
        }

        /// <summary>
        /// Draws the older layout through DrawWindow in a fixed-size window, above other IMGUI
        /// windows.
        /// </summary>
        private void LegacyOnGUI()
        {
            if (!menuOpen) return;
            InitializeGUIStyles();
            GUI.depth = -1000;
            windowRect = GUI.Window(872410, windowRect, DrawWindow, "LOOT RARITY CONTROLLER");
        }

        /// <summary>
        /// Draws the older layout: the toggle, a fixed three-by-three tier grid, counters, status
        /// and the debug toggle. GUI colours are saved on entry and restored before returning, so
        /// later IMGUI drawing is not tinted.
        /// </summary>
        private void DrawWindow(int windowId)
        {
            Color prevColor = GUI.color;
            Color prevBg = GUI.backgroundColor;
            Color prevContent = GUI.contentColor;

            GUILayout.BeginVertical();
            GUILayout.Space(8);

            GUILayout.Label("LOOT RARITY CONTROLLER", heading);
            GUILayout.Label("Version 2.3 | CONTENT COMPATIBILITY", centered);
            GUILayout.Space(12);

            GUI.backgroundColor = lootEnabled
                ? new Color(0.2f, 0.8f, 0.3f)
                : new Color(0.8f, 0.2f, 0.2f);

            bool prevEnabled = GUI.enabled;
            // The toggle is greyed out unless this process hosts a run with the patches loaded;
            // the earlier enabled state is kept so an outer disable still applies.
            GUI.enabled = prevEnabled && NetworkServer.active && Run.instance != null && patchReady;
            if (GUILayout.Button(lootEnabled ? "LOOT OVERRIDE: ON" : "LOOT OVERRIDE: OFF", GUILayout.Height(38)))
                ToggleLoot();
            GUI.enabled = prevEnabled;

            GUI.backgroundColor = prevBg;
            GUILayout.Space(12);

            GUILayout.Label("SELECT ITEM RARITY", centered);
            GUILayout.Space(6);

            // The grid always shows nine buttons, with index row*3+col running from 0 to 8 to
            // match the nine tiers.
            for (int row = 0; row < 3; row++)
            {
                GUILayout.BeginHorizontal();

                for (int col = 0; col < 3; col++)
                {
                    int index = row * 3 + col;
                    bool selected = selectedTier == index;

                    GUI.contentColor = menuColors[index];
                    GUI.backgroundColor = selected
                        ? menuColors[index]
                        : new Color(0.35f, 0.35f, 0.40f);

                    if (GUILayout.Button(selected ? "> " + tierNames[index] : tierNames[index],
                        rarityButton, GUILayout.Height(42), GUILayout.ExpandWidth(true)))
                    {
                        SelectRarity(index);
                    }
                }

                GUILayout.EndHorizontal();
                GUILayout.Space(5);
            }

            GUI.color = prevColor;
            GUI.backgroundColor = prevBg;
            GUI.contentColor = prevContent;

            GUILayout.Space(12);
            GUILayout.BeginVertical(GUI.skin.box);

            GUI.contentColor = menuColors[selectedTier];
            GUILayout.Label("Selected: " + tierNames[selectedTier]);

            GUI.contentColor = prevContent;
            GUILayout.Label("Item drops converted: " + convertedCount);
            GUILayout.Label("Shop updates: " + shopConvertedCount);
            GUILayout.Label("Tracked terminals: " + registeredShops.Count);

            GUI.contentColor = NetworkServer.active ? Color.green : Color.yellow;
            GUILayout.Label(NetworkServer.active ? "Authority: Host / Solo" : "Authority: Client / No active host");

            GUI.contentColor = patchReady ? Color.green : Color.red;
            GUILayout.Label(patchReady ? "Loot engine: Ready" : "Loot engine: Error");
            GUILayout.Label(patchReady ? "Shop engine: Event-based" : "Shop engine: Error");
            GUILayout.Label(patchReady ? "DLC filtering: Active" : "DLC filtering: Unavailable");

            // Full progression checking needs both the item and the user unlock members.
            bool progressionReady = HasUnlockMetadata() &&
                (userUnlockField != null || userUnlockProperty != null);
            GUI.contentColor = progressionReady ? Color.green : Color.yellow;
            GUILayout.Label(progressionReady ? "Progression metadata: Ready" : "Progression: Safe fallback");

            GUI.contentColor = prevContent;

            bool newDebug = GUILayout.Toggle(debugLogging.Value, "Enable debug logging");
            if (newDebug != debugLogging.Value)
            {
                debugLogging.Value = newDebug;
                Config.Save();
            }

            GUILayout.EndVertical();
            GUILayout.Space(8);

            GUILayout.Label(
                toggleKey.Value + " Toggle | " +
                menuKey.Value + " Menu | " +
                statusKey.Value + " Status",
                centered
            );

            GUILayout.Space(5);

            if (GUILayout.Button("CLOSE MENU", GUILayout.Height(30)))
                SetMenu(false);

            GUILayout.EndVertical();

            GUI.color = prevColor;
            GUI.contentColor = prevContent;
            GUI.backgroundColor = prevBg;
            // Only the 22-pixel strip at the top drags the window; the wide rectangle covers the
            // title bar at any window width.
            GUI.DragWindow(new Rect(0, 0, 10000, 22));
        }

        /// <summary>
        /// Logs the message, then shows it in chat wrapped in a colour tag; any chat failure is
        /// swallowed so a notification never aborts its caller.
        /// </summary>
        private void Notify(string message, string color)
        {
            Logger.LogInfo(message);

            try
            {
                Chat.AddMessage("<color=" + color + ">" + message + "</color>");
            }
            catch
            {
            }
        }

        /// <summary>
        /// The override is switched off first so CanModify fails, shop items are restored while
        /// this is still the server and the cursor is restored; then the patches are removed and
        /// the statics reset so nothing reaches the destroyed instance.
        /// </summary>
        private void OnDestroy()
        {
            lootEnabled = false;
            RestoreShops();
            SetMenu(false);
            if (harmony != null) harmony.UnpatchSelf();
            registeredShops.Clear();
            pendingShops.Clear();
            shopRecords.Clear();
            InvalidatePools();
            patchReady = false;
            instance = null;
        }

        /// <summary>
        /// Creates the modern styles once, on the first draw after the menu opens, from the current
        /// skin.
        /// </summary>
        private void InitializeModernUI()
        {
            if (modernUIInitialized)
                return;

            modernHeading = new GUIStyle(GUI.skin.label)
            {
                fontSize = 23,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true
            };

            modernHeading.normal.textColor = Color.white;

            modernSubtitle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true
            };

            modernSubtitle.normal.textColor =
                new Color(0.65f, 0.70f, 0.80f);

            modernSection = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft
            };

            modernSection.normal.textColor =
                new Color(0.70f, 0.75f, 0.85f);

            modernButton = new GUIStyle(GUI.skin.button)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true
            };

            modernStatus = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = true
            };

            modernCounter = new GUIStyle(GUI.skin.label)
            {
                fontSize = 24,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };

            modernUIInitialized = true;
        }

        /// <summary>
        /// Fits the window to the screen before drawing: width up to 550 and height up to 750, each
        /// capped at the screen size minus 24 but never below 100, then the position is clamped to
        /// keep the window on screen. On a 1280 by 720 screen the window becomes 550 by 696 and y
        /// is limited to 0 through 24.
        /// </summary>
        private void OnGUI()
        {
            if (!menuOpen)
                return;

            InitializeModernUI();

            float maxWidth = Mathf.Max(
                100f,
                Screen.width - 24f
            );

            float maxHeight = Mathf.Max(
                100f,
                Screen.height - 24f
            );

            windowRect.width = Mathf.Min(
                550f,
                maxWidth
            );

            windowRect.height = Mathf.Min(
                750f,
                maxHeight
            );

            windowRect.x = Mathf.Clamp(
                windowRect.x,
                0f,
                Mathf.Max(
                    0f,
                    Screen.width - windowRect.width
                )
            );

            windowRect.y = Mathf.Clamp(
                windowRect.y,
                0f,
                Mathf.Max(
                    0f,
                    Screen.height - windowRect.height
                )
            );

            // Depth is lowered so the window draws above other IMGUI content for this call, then
            // put back.
            int previousDepth = GUI.depth;
            GUI.depth = -1000;

            windowRect = GUI.Window(
                872410,
                windowRect,
                DrawModernWindow,
                "LOOT RARITY CONTROLLER"
            );

            GUI.depth = previousDepth;
        }

        /// <summary>
        /// Paints only on the Repaint event, since IMGUI also calls OnGUI for layout and input
        /// events and drawing then does nothing useful; the built-in white texture tinted by
        /// GUI.color gives a flat fill.
        /// </summary>
        private void DrawSolidBackground(
            Rect rect,
            Color color)
        {
            if (Event.current.type != EventType.Repaint)
                return;

            Color previous = GUI.color;

            GUI.color = color;
            GUI.DrawTexture(
                rect,
                Texture2D.whiteTexture
            );

            GUI.color = previous;
        }

        /// <summary>
        /// A one-pixel line spanning the layout width, with 8 pixels of space above and below.
        /// </summary>
        private void DrawModernDivider()
        {
            GUILayout.Space(8);

            Rect rect = GUILayoutUtility.GetRect(
                1f,
                1f,
                GUILayout.ExpandWidth(true)
            );

            DrawSolidBackground(
                rect,
                new Color(0.23f, 0.26f, 0.32f)
            );

            GUILayout.Space(8);
        }

        /// <summary>
        /// Content sits in an inset area inside a scroll view, so every section stays reachable
        /// when OnGUI has clamped the window shorter than its content; colours and enabled state
        /// are restored at the end.
        /// </summary>
        private void DrawModernWindow(int windowId)
        {
            Color previousColor = GUI.color;
            Color previousBackground = GUI.backgroundColor;
            Color previousContent = GUI.contentColor;
            bool previousEnabled = GUI.enabled;

            GUI.color = Color.white;

            // The fill starts below the 20-pixel title bar and leaves a 2-pixel border on each
            // side.
            DrawSolidBackground(
                new Rect(
                    2f,
                    20f,
                    windowRect.width - 4f,
                    windowRect.height - 22f
                ),
                modernBackground
            );

            GUILayout.BeginArea(
                new Rect(
                    12f,
                    26f,
                    windowRect.width - 24f,
                    windowRect.height - 38f
                )
            );

            modernScroll = GUILayout.BeginScrollView(
                modernScroll,
                false,
                false
            );

            GUILayout.Space(8);

            GUILayout.Label(
                "LOOT RARITY CONTROLLER",
                modernHeading
            );

            GUILayout.Label(
                "V2.3.1  |  CONTENT COMPATIBILITY",
                modernSubtitle
            );

            DrawModernDivider();
            DrawModernToggle();
            GUILayout.Space(14);
            DrawModernRarityGrid();
            DrawModernDivider();
            DrawModernCounters();
            DrawModernDivider();
            DrawModernSystemStatus();
            DrawModernDivider();
            DrawModernSettings();

            GUILayout.Space(10);

            GUILayout.EndScrollView();
            GUILayout.EndArea();

            GUI.color = previousColor;
            GUI.backgroundColor = previousBackground;
            GUI.contentColor = previousContent;
            GUI.enabled = previousEnabled;

            GUI.DragWindow(
                new Rect(
                    0,
                    0,
                    windowRect.width,
                    22
                )
            );
        }

        /// <summary>
        /// Disabled, with a hint beneath, when this process cannot change loot; ToggleLoot repeats
        /// the same checks for the hotkey path.
        /// </summary>
        private void DrawModernToggle()
        {
            bool canToggle =
                patchReady &&
                NetworkServer.active &&
                Run.instance != null;

            Color previousBackground = GUI.backgroundColor;
            Color previousContent = GUI.contentColor;
            bool previousEnabled = GUI.enabled;

            GUI.enabled = previousEnabled && canToggle;

            GUI.backgroundColor = lootEnabled
                ? new Color(0.18f, 0.65f, 0.35f)
                : new Color(0.65f, 0.18f, 0.24f);

            GUI.contentColor = Color.white;

            if (GUILayout.Button(
                lootEnabled ? "LOOT OVERRIDE: ON" : "LOOT OVERRIDE: OFF",
                modernButton,
                GUILayout.Height(45)))
            {
                ToggleLoot();
            }

            GUI.enabled = previousEnabled;
            GUI.backgroundColor = previousBackground;
            GUI.contentColor = previousContent;

            if (!canToggle)
            {
                GUILayout.Label(
                    "Start a solo run or host a session.",
                    modernSubtitle
                );
            }
        }

        /// <summary>
        /// Column count follows window width: 3 at 420 or wider, 2 at 280 or wider, else 1. Buttons
        /// share the width minus a 65-pixel margin, less 6 pixels per gap, so a 550-wide window
        /// gives (485 - 12) / 3, about 157.7 pixels. With two columns the fifth row holds one
        /// button, which is why the inner loop stops past the last index.
        /// </summary>
        private void DrawModernRarityGrid()
        {
            GUILayout.Label("SELECT ITEM RARITY", modernSection);
            GUILayout.Space(6);

            Color previousBackground = GUI.backgroundColor;
            Color previousContent = GUI.contentColor;

            float available = Mathf.Max(
                30f,
                windowRect.width - 65f
            );

            int columns =
                windowRect.width >= 420f ? 3 :
                windowRect.width >= 280f ? 2 :
                1;

            float width =
                (available - ((columns - 1) * 6f)) / columns;

            for (int row = 0; row < tierNames.Length; row += columns)
            {
                GUILayout.BeginHorizontal();

                for (int column = 0; column < columns; column++)
                {
                    int index = row + column;

                    if (index >= tierNames.Length)
                        break;

                    bool selected = selectedTier == index;

                    // The selected tier is shown by mixing 55 percent of its colour into the panel
                    // colour.
                    GUI.backgroundColor = selected
                        ? Color.Lerp(modernPanel, menuColors[index], 0.55f)
                        : modernPanel;

                    GUI.contentColor = menuColors[index];

                    if (GUILayout.Button(
                        selected
                            ? "> " + tierNames[index]
                            : tierNames[index],
                        modernButton,
                        GUILayout.Width(width),
                        GUILayout.Height(48)))
                    {
                        SelectRarity(index);
                    }

                    if (column < columns - 1)
                        GUILayout.Space(2);
                }

                GUILayout.EndHorizontal();
                GUILayout.Space(5);
            }

            GUI.backgroundColor = previousBackground;
            GUI.contentColor = previousContent;
        }

        /// <summary>
        /// Three counter boxes side by side; the first takes the selected tier's colour.
        /// </summary>
        private void DrawModernCounters()
        {
            GUILayout.Label("SESSION STATISTICS", modernSection);
            GUILayout.Space(5);

            GUILayout.BeginHorizontal();

            DrawModernCounter(
                "Converted drops",
                convertedCount,
                menuColors[selectedTier]
            );

            DrawModernCounter(
                "Shop updates",
                shopConvertedCount,
                Color.white
            );

            DrawModernCounter(
                "Terminals",
                registeredShops.Count,
                new Color(0.55f, 0.75f, 1.00f)
            );

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Sets the shared modernCounter text colour on every call so each box shows its own
        /// colour.
        /// </summary>
        private void DrawModernCounter(
            string label,
            int value,
            Color color)
        {
            Color previousContent = GUI.contentColor;
            Color previousBackground = GUI.backgroundColor;

            GUI.backgroundColor = modernPanel;

            GUILayout.BeginVertical(
                GUI.skin.box,
                GUILayout.ExpandWidth(true)
            );

            GUI.contentColor = color;

            modernCounter.normal.textColor = color;

            GUILayout.Label(
                value.ToString(),
                modernCounter
            );

            GUI.contentColor = Color.white;

            GUILayout.Label(
                label,
                modernSubtitle
            );

            GUILayout.EndVertical();

            GUI.contentColor = previousContent;
            GUI.backgroundColor = previousBackground;
        }

        /// <summary>
        /// "Host authority" needs server status and a run; the three engine rows all reflect
        /// patchReady alone.
        /// </summary>
        private void DrawModernSystemStatus()
        {
            GUILayout.Label("SYSTEM STATUS", modernSection);
            GUILayout.Space(4);

            bool host =
                NetworkServer.active &&
                Run.instance != null;

            bool progression =
                HasUnlockMetadata() &&
                (userUnlockField != null ||
                 userUnlockProperty != null);

            DrawModernStatus(
                "Host authority",
                host,
                "ACTIVE",
                "INACTIVE"
            );

            DrawModernStatus(
                "Loot engine",
                patchReady,
                "READY",
                "ERROR"
            );

            DrawModernStatus(
                "Multishop engine",
                patchReady,
                "READY",
                "ERROR"
            );

            DrawModernStatus(
                "DLC filtering",
                patchReady,
                "ACTIVE",
                "INACTIVE"
            );

            DrawModernStatus(
                "Progression metadata",
                progression,
                "READY",
                "FALLBACK"
            );
        }

        /// <summary>
        /// One row with the label on the left and the coloured state text on the right; the shared
        /// style's colour is set again before the label because the previous row left it green or
        /// orange.
        /// </summary>
        private void DrawModernStatus(
            string label,
            bool ready,
            string readyText,
            string inactiveText)
        {
            Color previousContent = GUI.contentColor;

            GUILayout.BeginHorizontal();

            modernStatus.normal.textColor =
                new Color(0.85f, 0.87f, 0.92f);

            GUILayout.Label(
                label,
                modernStatus,
                GUILayout.ExpandWidth(true)
            );

            modernStatus.normal.textColor = ready
                ? modernGreen
                : new Color(1.00f, 0.72f, 0.30f);

            GUILayout.Label(
                ready ? readyText : inactiveText,
                modernStatus,
                GUILayout.ExpandWidth(false)
            );

            GUILayout.EndHorizontal();
            GUILayout.Space(4);

            GUI.contentColor = previousContent;
        }

        /// <summary>
        /// The debug toggle saves the config as soon as it changes, and the close button goes
        /// through SetMenu so the cursor state is restored.
        /// </summary>
        private void DrawModernSettings()
        {
            GUILayout.Label("SETTINGS", modernSection);

            bool newDebug = GUILayout.Toggle(
                debugLogging.Value,
                "Enable debug logging"
            );

            if (newDebug != debugLogging.Value)
            {
                debugLogging.Value = newDebug;
                Config.Save();
            }

            GUILayout.Space(8);

            GUILayout.Label(
                toggleKey.Value + " Toggle  |  " +
                menuKey.Value + " Menu  |  " +
                statusKey.Value + " Status",
                modernSubtitle
            );

            GUILayout.Space(8);

            Color previousBackground = GUI.backgroundColor;

            GUI.backgroundColor = modernRed;

            if (GUILayout.Button(
                "CLOSE MENU",
                modernButton,
                GUILayout.Height(36)))
            {
                SetMenu(false);
            }

            GUI.backgroundColor = previousBackground;
        }
    }
}
