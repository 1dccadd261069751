// Stand-in for the game's API (namespace RoR2), not the game itself: item and pickup catalogs, the
// run with its drop lists, chests, droplets, multishops, players and chat, with only the members that
// the plugin, the example host and the tests call. The methods that the plugin patches are never
// inlined, so a patch always takes effect.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex
    {
        None = -1
    }

    /// <summary>
    /// In the order of the run's drop lists; NoTier has none.
    /// </summary>
    public enum ItemTier
    {
        /// <summary>
        /// Compared with the game's enum, Boss and Lunar are swapped and NoTier is moved to the
        /// end; the game's order starts Tier1, Tier2, Tier3, Lunar, Boss, NoTier. BuildDropTable
        /// uses these numbers as list positions, so only the names carry over to the game.
        /// </summary>
        Tier1, Tier2, Tier3, Boss, Lunar, VoidTier1, VoidTier2, VoidTier3, VoidBoss, NoTier
    }

    public enum ItemTag
    {
        Any, Damage, Healing, Utility, WorldUnique, PriorityScrap
    }

    public enum CostTypeIndex
    {
        None, Money, LunarCoin
    }

    public enum ItemStorageType
    {
        Item, Equipment
    }

    public class UnlockableDef
    {
    }

    public class ItemDef
    {
        public string name;
        public ItemTier tier;
        public bool hidden;
        public ItemTag[] tags = new ItemTag[0];
        public UnlockableDef unlockableDef;
        public ItemIndex itemIndex = ItemIndex.None;

        public bool ContainsTag(ItemTag tag)
        {
            return Array.IndexOf(tags, tag) >= 0;
        }
    }

    /// <summary>
    /// The host registers the game's items; each gets the next index.
    /// </summary>
    public static class ItemCatalog
    {
        private static ItemDef[] items = new ItemDef[0];

        public static int itemCount
        {
            get { return items.Length; }
        }

        public static void Register(ItemDef[] defs)
        {
            items = defs;
            for (int i = 0; i < defs.Length; i++)
                defs[i].itemIndex = (ItemIndex)i;
        }

        public static ItemDef GetItemDef(ItemIndex index)
        {
            return index >= 0 && (int)index < items.Length ? items[(int)index] : null;
        }

        public static ItemIndex FindItemIndex(string name)
        {
            foreach (ItemDef item in items)
            {
                if (item.name == name)
                    return item.itemIndex;
            }
            return ItemIndex.None;
        }
    }

    public struct PickupIndex
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value;
        }

        public bool isValid
        {
            get { return PickupCatalog.GetPickupDef(this) != null; }
        }

        public override string ToString()
        {
            PickupDef def = PickupCatalog.GetPickupDef(this);
            return def == null ? "None" : ItemCatalog.GetItemDef(def.itemIndex).name;
        }
    }

    public class PickupDef
    {
        public ItemIndex itemIndex = ItemIndex.None;
    }

    /// <summary>
    /// One pickup for each item of the item catalog, under the same number.
    /// </summary>
    public static class PickupCatalog
    {
        public static PickupDef GetPickupDef(PickupIndex index)
        {
            ItemDef item = ItemCatalog.GetItemDef((ItemIndex)index.value);
            if (item == null)
                return null;
            PickupDef def = new PickupDef();
            def.itemIndex = item.itemIndex;
            return def;
        }

        /// <summary>
        /// Here a pickup's number equals its item's index, and only items have pickups. In the game
        /// the pickup catalog also holds equipment and other pickups, so the numbers differ and
        /// only this lookup links them.
        /// </summary>
        public static PickupIndex FindPickupIndex(ItemIndex index)
        {
            return ItemCatalog.GetItemDef(index) == null ? PickupIndex.none : new PickupIndex((int)index);
        }
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;

        public UniquePickup(PickupIndex pickupIndex)
        {
            this.pickupIndex = pickupIndex;
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;

        public readonly HashSet<ItemIndex> availableItems = new HashSet<ItemIndex>();
        public readonly HashSet<ItemIndex> expansionLockedItems = new HashSet<ItemIndex>();

        public readonly List<PickupIndex> availableTier1DropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableTier2DropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableTier3DropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableBossDropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableLunarItemDropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableVoidTier1DropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableVoidTier2DropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableVoidTier3DropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableVoidBossDropList = new List<PickupIndex>();

        /// <summary>
        /// A new run makes every item of the catalog available.
        /// </summary>
        private void Awake()
        {
            instance = this;
            for (int i = 0; i < ItemCatalog.itemCount; i++)
                availableItems.Add((ItemIndex)i);
        }

        private void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildDropTable()
        {
            List<PickupIndex>[] lists = new List<PickupIndex>[]
            {
                availableTier1DropList, availableTier2DropList, availableTier3DropList,
                availableBossDropList, availableLunarItemDropList, availableVoidTier1DropList,
                availableVoidTier2DropList, availableVoidTier3DropList, availableVoidBossDropList
            };
            foreach (List<PickupIndex> list in lists)
                list.Clear();

            for (int i = 0; i < ItemCatalog.itemCount; i++)
            {
                ItemDef item = ItemCatalog.GetItemDef((ItemIndex)i);
                if (item.tier != ItemTier.NoTier && availableItems.Contains(item.itemIndex))
                    lists[(int)item.tier].Add(PickupCatalog.FindPickupIndex(item.itemIndex));
            }
        }

        /// <summary>
        /// The host calls this after it changes what the run makes available.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRuleBookUpdated()
        {
            BuildDropTable();
        }
    }

    public class NetworkUser : MonoBehaviour
    {
        private static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();

        public bool isParticipating;
        public readonly List<UnlockableDef> unlockables = new List<UnlockableDef>();

        private void Awake()
        {
            instances.Add(this);
        }

        private void OnDestroy()
        {
            instances.Remove(this);
        }
    }

    public static class Chat
    {
        public static void AddMessage(string message)
        {
            Console.WriteLine("[Chat] " + message);
        }
    }

    /// <summary>
    /// A pickup lying in the scene.
    /// </summary>
    public class GenericPickupController : MonoBehaviour
    {
        public UniquePickup pickup;

        public struct CreatePickupInfo
        {
            public UniquePickup pickup;
        }
    }

    public class PickupDropletController : MonoBehaviour
    {
        /// <summary>
        /// The droplet lands at once and becomes a pickup in the scene.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo,
            Vector3 position, Vector3 velocity)
        {
            new GameObject().AddComponent<GenericPickupController>().pickup = pickupInfo.pickup;
        }

        /// <summary>
        /// Drops a droplet of the pickup at the origin, as chests, shops and monsters do.
        /// </summary>
        public static void Drop(UniquePickup pickup)
        {
            GenericPickupController.CreatePickupInfo info = new GenericPickupController.CreatePickupInfo();
            info.pickup = pickup;
            CreatePickupDroplet(info, new Vector3(), new Vector3());
        }
    }

    public class ChestBehavior : MonoBehaviour
    {
        public UniquePickup currentPickup { get; set; } = new UniquePickup(PickupIndex.none);

        /// <summary>
        /// Drops the chest's item, once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BaseItemDrop()
        {
            if (!currentPickup.pickupIndex.isValid)
                return;
            PickupDropletController.Drop(currentPickup);
            currentPickup = new UniquePickup(PickupIndex.none);
        }
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public bool available = true;
    }

    public class ShopTerminalBehavior : MonoBehaviour
    {
        public MultiShopController serverMultiShopController;
        public ItemTag bannedItemTag = ItemTag.Any;
        public ItemStorageType storageType = ItemStorageType.Item;
        public bool pickupIndexIsHidden;
        public bool NetworkhasBeenPurchased;
        private UniquePickup pickup = new UniquePickup(PickupIndex.none);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
        }

        public UniquePickup CurrentPickup()
        {
            return pickup;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPickup(UniquePickup newPickup, bool newHidden)
        {
            pickup = newPickup;
            pickupIndexIsHidden = newHidden;
        }

        /// <summary>
        /// What a purchase does: drops the offer and closes the terminal.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropPickup(bool isDuplicate)
        {
            // This stub drops whether NetworkServer.active is on or off. The game's DropPickup is
            // server-only and, when called on a client, only logs a warning.
            PickupDropletController.Drop(pickup);
            NetworkhasBeenPurchased = true;
            GetComponent<PurchaseInteraction>().available = false;
        }
    }

    public class MultiShopController : MonoBehaviour
    {
        private static readonly System.Random random = new System.Random();

        public bool isTripleDroneVendor;
        public bool doEquipmentInstead;
        public CostTypeIndex costType = CostTypeIndex.Money;

        /// <summary>
        /// Creates three terminals, each offering an item of the run's tier-1 list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            List<PickupIndex> offers = Run.instance.availableTier1DropList;
            for (int i = 0; i < 3; i++)
            {
                GameObject terminalObject = new GameObject();
                terminalObject.AddComponent<PurchaseInteraction>();
                ShopTerminalBehavior terminal = terminalObject.AddComponent<ShopTerminalBehavior>();
                terminal.serverMultiShopController = this;
                terminal.SetPickup(new UniquePickup(offers[random.Next(offers.Count)]), false);
            }
        }
    }
}
