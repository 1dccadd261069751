// Example host: does the game's and the plug-in loader's part on the stand-ins in stubs/. It builds a
// small world, adds LegendaryLootPlugin to a GameObject as the loader does, then runs typed commands
// from standard input, one a line, until the input ends.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LegendaryLoot.Example
{
    public class Host
    {
        /// <summary>
        /// ownedUnlock goes to the one player below and unownedUnlock to nobody, so StarMap has an
        /// unlockable that a participating player holds and SealedTome one that no player holds.
        /// </summary>
        private readonly UnlockableDef ownedUnlock = new UnlockableDef();
        private readonly UnlockableDef unownedUnlock = new UnlockableDef();
        private readonly GameObject pluginObject;

        /// <summary>
        /// A few items in each tier, one participating local player who owns one unlockable, server
        /// authority on as for a solo host, and no run yet.
        /// </summary>
        public Host()
        {
            // Clears every live object and the engine's static state first, so each Host starts
            // from the same empty world even if an earlier Host left objects, pressed keys or
            // authority behind.
            EngineHost.Reset();
            // Register numbers the items in this order, and pickups share those numbers, so Pebble
            // is item and pickup 0 and AbyssEye is 20. Inserting an item shifts every index after
            // it. GhostRelic and AbyssEye are hidden, and FarIdol is the item StartRun marks as
            // expansion-locked.
            ItemCatalog.Register(new ItemDef[]
            {
                Item("Pebble", ItemTier.Tier1, ItemTag.Damage),
                Item("Twig", ItemTier.Tier1, ItemTag.Utility),
                Item("Feather", ItemTier.Tier1, ItemTag.Healing),
                Item("ScrapCoin", ItemTier.Tier1, ItemTag.PriorityScrap),
                Item("Lantern", ItemTier.Tier2, ItemTag.Utility),
                Item("Compass", ItemTier.Tier2, ItemTag.Utility),
                Item("Crown", ItemTier.Tier3, ItemTag.Damage),
                Item("Comet", ItemTier.Tier3, ItemTag.Utility),
                Item("StarMap", ItemTier.Tier3, ItemTag.Damage, ownedUnlock),
                Item("SealedTome", ItemTier.Tier3, ItemTag.Healing, unownedUnlock),
                Item("GhostRelic", ItemTier.Tier3, ItemTag.Utility, null, true),
                Item("FarIdol", ItemTier.Tier3, ItemTag.Utility),
                Item("TitanHeart", ItemTier.Boss, ItemTag.Damage),
                Item("GolemCore", ItemTier.Boss, ItemTag.WorldUnique),
                Item("MoonGlass", ItemTier.Lunar, ItemTag.Utility),
                Item("TideStone", ItemTier.Lunar, ItemTag.Healing),
                Item("HollowSeed", ItemTier.VoidTier1, ItemTag.Damage),
                Item("VoidPebble", ItemTier.VoidTier1, ItemTag.Utility),
                Item("VoidLantern", ItemTier.VoidTier2, ItemTag.Utility),
                Item("VoidCrown", ItemTier.VoidTier3, ItemTag.Damage),
                Item("AbyssEye", ItemTier.VoidBoss, ItemTag.Damage, null, true)
            });

            // AddComponent runs NetworkUser's Awake at once, which puts the player in
            // readOnlyInstancesList before the plug-in exists.
            NetworkUser player = new GameObject().AddComponent<NetworkUser>();
            player.isParticipating = true;
            player.unlockables.Add(ownedUnlock);
            // Reset above left authority off. It is turned on before the plug-in is added, so the
            // plug-in's Awake already finds it on.
            NetworkServer.active = true;

            pluginObject = new GameObject();
            // The plug-in's Awake runs here, but its Start waits for the first frame. The
            // constructor runs no frame, so Start only happens with the first command that runs
            // one.
            pluginObject.AddComponent<LegendaryLootPlugin>();
        }

        public static void Main()
        {
            Host host = new Host();
            string line;
            // ReadLine gives null at the end of input, which ends the loop. Blank lines are
            // skipped, and other lines are trimmed before Execute sees them.
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                    host.Execute(line.Trim());
            }
        }

        public void Execute(string line)
        {
            Console.WriteLine("> " + line);
            // Splits at the first space: "key F1" gives command "key" and argument "F1", while
            // "screen" gives an empty argument. Command names are matched case-sensitively.
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string argument = space < 0 ? "" : line.Substring(space + 1).Trim();

            switch (command)
            {
                case "run": StartRun(); break;
                case "key": PressKey(argument); break;
                case "click": Click(argument); break;
                case "screen": Console.WriteLine(GUI.drawn.Length > 0 ? GUI.drawn : "(nothing drawn)"); break;
                case "frame": Frames(argument); break;
                case "chest": Chest(argument); break;
                case "drop": Drop(argument); break;
                case "shop": Shop(); break;
                case "shops": PrintShops(); break;
                case "buy": Buy(argument); break;
                case "disable": Disable(argument); break;
                case "host": SetHost(argument); break;
                // In these stubs, destroying the GameObject destroys its components at once, so
                // the plug-in gets OnDestroy before the message prints. A second unload finds the
                // object already destroyed, so Destroy does nothing and the message only prints
                // again.
                case "unload": UnityEngine.Object.Destroy(pluginObject); Console.WriteLine("Plugin unloaded."); break;
                default: Console.WriteLine("No such command: " + command); break;
            }
        }

        private static ItemDef Item(string name, ItemTier tier, ItemTag tag,
            UnlockableDef unlock = null, bool hidden = false)
        {
            ItemDef item = new ItemDef();
            item.name = name;
            item.tier = tier;
            item.tags = new ItemTag[] { tag };
            item.unlockableDef = unlock;
            item.hidden = hidden;
            return item;
        }

        /// <summary>
        /// The one Tier3 item that an expansion locks is locked in every run.
        /// </summary>
        private void StartRun()
        {
            // Only one run stays live. The old run's OnDestroy clears Run.instance. The new run's
            // Awake then sets it and makes every catalog item available again, which undoes any
            // earlier disable.
            if (Run.instance != null)
                UnityEngine.Object.Destroy(Run.instance.gameObject);

            Run run = new GameObject().AddComponent<Run>();
            // Added after Awake and before BuildDropTable. BuildDropTable as shown does not read
            // this set, so it matters only to code that reads expansionLockedItems itself.
            run.expansionLockedItems.Add(ItemCatalog.FindItemIndex("FarIdol"));
            run.BuildDropTable();
            EngineHost.RunFrame();
            Console.WriteLine("Run started.");
        }

        private void PressKey(string name)
        {
            KeyCode key;
            // Parses key names such as F1 or Escape. TryParse also accepts a number, so "2" gives
            // F1.
            if (!Enum.TryParse<KeyCode>(name, out key))
            {
                Console.WriteLine("No such key: " + name);
                return;
            }
            Input.Press(key);
            EngineHost.RunFrame();
        }

        private void Click(string text)
        {
            // The text must be drawn in this very frame, because EndFrame clears click. Clicked
            // sets clickFound even for a disabled button, so such a click prints no message but
            // does nothing.
            GUI.click = text;
            EngineHost.RunFrame();
            if (!GUI.clickFound)
                Console.WriteLine("Nothing on screen shows: " + text);
        }

        private void Frames(string count)
        {
            int frames = 1;
            if (count.Length > 0 && !int.TryParse(count, out frames))
            {
                Console.WriteLine("Not a number of frames: " + count);
                return;
            }
            for (int i = 0; i < frames; i++)
                EngineHost.RunFrame();
        }

        private void Chest(string name)
        {
            PickupIndex pickup = FindPickup(name);
            if (!pickup.isValid)
                return;

            // In the stub, FindObjectsOfType returns objects in creation order, so the pickups
            // that the drop creates sit at positions from before onward. PrintDrops relies on
            // that.
            int before = Pickups().Length;
            ChestBehavior chest = new GameObject().AddComponent<ChestBehavior>();
            chest.currentPickup = new UniquePickup(pickup);
            chest.BaseItemDrop();
            PrintDrops(before);
        }

        /// <summary>
        /// A droplet from another source than a chest or a shop, such as a monster.
        /// </summary>
        private void Drop(string name)
        {
            PickupIndex pickup = FindPickup(name);
            if (!pickup.isValid)
                return;

            int before = Pickups().Length;
            PickupDropletController.Drop(new UniquePickup(pickup));
            PrintDrops(before);
        }

        /// <summary>
        /// The shop starts in the first frame and its terminals in the second.
        /// </summary>
        private void Shop()
        {
            if (!HasRun())
                return;

            new GameObject().AddComponent<MultiShopController>();
            // In the first frame the controller's Start creates three terminals. RunFrame had
            // already collected its behaviours by then, so the terminals' own Start comes in the
            // second frame.
            EngineHost.RunFrame();
            EngineHost.RunFrame();
            PrintShops();
        }

        private void PrintShops()
        {
            // Terminal numbers are positions in this array, in creation order. The numbers printed
            // here are therefore the ones Buy accepts, as long as no terminal is created or
            // destroyed in between.
            ShopTerminalBehavior[] terminals = UnityEngine.Object.FindObjectsOfType<ShopTerminalBehavior>();
            for (int i = 0; i < terminals.Length; i++)
            {
                Console.WriteLine("Terminal " + (i + 1) + ": " + Describe(terminals[i].CurrentPickup()) +
                    (terminals[i].NetworkhasBeenPurchased ? ", bought" : ", for sale"));
            }
            if (terminals.Length == 0)
                Console.WriteLine("No shop terminals.");
        }

        private void Buy(string number)
        {
            ShopTerminalBehavior[] terminals = UnityEngine.Object.FindObjectsOfType<ShopTerminalBehavior>();
            int index;
            if (!int.TryParse(number, out index) || index < 1 || index > terminals.Length)
            {
                Console.WriteLine("No such terminal: " + number);
                return;
            }
            // DropPickup itself does not check for an earlier purchase, so this check stops a
            // bought terminal from dropping a second time.
            if (terminals[index - 1].NetworkhasBeenPurchased)
            {
                Console.WriteLine("Terminal " + index + " was bought already.");
                return;
            }

            int before = Pickups().Length;
            terminals[index - 1].DropPickup(false);
            PrintDrops(before);
        }

        private void Disable(string name)
        {
            PickupIndex pickup = FindPickup(name);
            // FindPickup runs first, so an unknown name is reported even when there is no run.
            if (!pickup.isValid || !HasRun())
                return;

            // The pickup number is turned back into its item index. OnRuleBookUpdated then
            // rebuilds the drop lists without that item, and the frame lets behaviours react. A
            // new run makes the item available again.
            Run.instance.availableItems.Remove(PickupCatalog.GetPickupDef(pickup).itemIndex);
            Run.instance.OnRuleBookUpdated();
            EngineHost.RunFrame();
            Console.WriteLine(name + " is no longer available.");
        }

        private void SetHost(string state)
        {
            if (state != "on" && state != "off")
            {
                Console.WriteLine("Say host on or host off.");
                return;
            }
            NetworkServer.active = state == "on";
            EngineHost.RunFrame();
            Console.WriteLine("Server authority: " + state);
        }

        private static bool HasRun()
        {
            if (Run.instance == null)
                Console.WriteLine("No run: start one with run.");
            return Run.instance != null;
        }

        private static PickupIndex FindPickup(string name)
        {
            // An unknown name gives ItemIndex.None, which FindPickupIndex turns into
            // PickupIndex.none, whose isValid is false. Hidden items are still found.
            PickupIndex pickup = PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex(name));
            if (!pickup.isValid)
                Console.WriteLine("No such item: " + name);
            return pickup;
        }

        private static GenericPickupController[] Pickups()
        {
            return UnityEngine.Object.FindObjectsOfType<GenericPickupController>();
        }

        private static void PrintDrops(int before)
        {
            GenericPickupController[] pickups = Pickups();
            // Only controllers from position before onward are new. For example, with 2 pickups
            // before and 3 after, only pickups[2] is printed.
            for (int i = before; i < pickups.Length; i++)
                Console.WriteLine("Dropped: " + Describe(pickups[i].pickup));
            if (pickups.Length == before)
                Console.WriteLine("Nothing dropped.");
        }

        private static string Describe(UniquePickup pickup)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            // PickupIndex.none and any number outside the catalog have no def, so they print as
            // nothing.
            if (def == null)
                return "nothing";
            ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
            return item.name + " (" + item.tier + ")";
        }
    }
}
