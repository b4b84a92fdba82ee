// Stand-in for the game's assembly (namespace RoR2): only what the plugin calls. Masters, minion
// ownership, inventories and stages raise the game's events; the host fills the catalogs and the
// RoR2Content/DLC1Content items, and makes the tier catalog available.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss }
    /// <summary>
    /// No tag is named here, unlike the game's ItemTag, so tags are given by number.
    /// </summary>
    public enum ItemTag { }

    public class ItemDef
    {
        public string name;
        public ItemTier tier;
        public ItemTag[] tags = new ItemTag[0];
        public ItemIndex itemIndex { get; internal set; } = ItemIndex.None;

        public bool ContainsTag(ItemTag tag) => Array.IndexOf(tags, tag) >= 0;
    }

    public class ItemTierDef
    {
        public string name;
        public ItemTier tier;
    }

    public static class ItemCatalog
    {
        private static ItemDef[] itemDefs = new ItemDef[0];

        public static IEnumerable<ItemIndex> allItems => Enumerable.Range(0, itemDefs.Length).Select(i => (ItemIndex)i);

        public static ItemDef GetItemDef(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < itemDefs.Length ? itemDefs[(int)itemIndex] : null;

        /// <summary>The host fills the catalog; each def gets its index.</summary>
        public static void SetItemDefs(ItemDef[] newItemDefs)
        {
            itemDefs = newItemDefs;
            for (int i = 0; i < itemDefs.Length; i++) itemDefs[i].itemIndex = (ItemIndex)i;
        }
    }

    public class ResourceAvailability
    {
        private Action onAvailable;
        private bool available;

        public void CallWhenAvailable(Action callback)
        {
            if (available) callback();
            else onAvailable += callback;
        }

        public void MakeAvailable()
        {
            if (available) return;
            available = true;
            var callbacks = onAvailable;
            onAvailable = null;
            callbacks?.Invoke();
        }
    }

    public static class ItemTierCatalog
    {
        public static ResourceAvailability availability = new ResourceAvailability();
        public static ItemTierDef[] allItemTierDefs { get; private set; } = new ItemTierDef[0];

        public static ItemTierDef GetItemTierDef(ItemTier tier) => allItemTierDefs.FirstOrDefault(def => def.tier == tier);

        /// <summary>The host fills the catalog, then makes it available.</summary>
        public static void SetItemTierDefs(ItemTierDef[] defs) => allItemTierDefs = defs;
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef Ghost, ExtraLife, LunarPrimaryReplacement, LunarSecondaryReplacement, LunarUtilityReplacement, LunarSpecialReplacement;
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static ItemDef ExtraLifeVoid;
        }
    }

    public class Inventory : MonoBehaviour
    {
        public static event Action<Inventory> onInventoryChangedGlobal;

        private readonly Dictionary<ItemIndex, int> itemStacks = new Dictionary<ItemIndex, int>();
        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;

        public int GetItemCountPermanent(ItemIndex itemIndex) => itemStacks.TryGetValue(itemIndex, out int count) ? count : 0;
        public int GetItemCountPermanent(ItemDef itemDef) => itemDef == null ? 0 : GetItemCountPermanent(itemDef.itemIndex);

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            if (count <= 0) return;
            itemStacks[itemIndex] = GetItemCountPermanent(itemIndex) + count;
            onInventoryChangedGlobal?.Invoke(this);
        }

        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            int had = GetItemCountPermanent(itemIndex);
            if (count <= 0 || had == 0) return;
            itemStacks[itemIndex] = Math.Max(0, had - count);
            onInventoryChangedGlobal?.Invoke(this);
        }

        public void SetEquipmentIndex(EquipmentIndex equipmentIndex)
        {
            if (currentEquipmentIndex == equipmentIndex) return;
            currentEquipmentIndex = equipmentIndex;
            onInventoryChangedGlobal?.Invoke(this);
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags { None = 0, Devotion = 1 << 30 }

        public BodyFlags bodyFlags;
    }

    public class PlayerCharacterMasterController : MonoBehaviour { }

    public class CharacterMaster : MonoBehaviour
    {
        public static event Action<CharacterMaster> onStartGlobal;

        public GameObject bodyPrefab;
        /// <summary>The body this master has spawned; the host sets it.</summary>
        public CharacterBody bodyInstance;

        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public CharacterBody GetBody() => bodyInstance;

        private void Start() => onStartGlobal?.Invoke(this);
    }

    public class MinionOwnership : MonoBehaviour
    {
        public static event Action<MinionOwnership> onMinionOwnerChangedGlobal;

        public CharacterMaster ownerMaster { get; private set; }

        public void SetOwner(CharacterMaster newOwnerMaster)
        {
            ownerMaster = newOwnerMaster;
            onMinionOwnerChangedGlobal?.Invoke(this);
        }
    }

    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onStageStartGlobal;

        private void Start() => onStageStartGlobal?.Invoke(this);
    }
}
