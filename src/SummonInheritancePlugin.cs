/*
 * Runs only on the server and gives player-owned minions copies of their owner's items and
 * equipment. Minion spawns and ownership changes start a check, delayed one frame, that classifies
 * the minion with ShouldInherit. If allowed, the check attaches a MinionInheritanceSync component,
 * which registers itself in a shared static list and syncs at once. Every listed component syncs
 * again at each stage start and, with LiveSync on, whenever its owner's inventory changes. Awake
 * calls ModConfig.Init before subscribing, so config entries exist before any handler runs.
 */
using BepInEx;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace SummonInheritance
{
    /// <summary>
    /// Soft dependency: the options plugin loads first when present, and this plugin still loads
    /// without it.
    /// </summary>
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class SummonInheritancePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.Antigravity.SummonInheritance";
        public const string PluginName = "SummonInheritance";
        public const string PluginVersion = "1.0.0";

        public static SummonInheritancePlugin Instance { get; private set; } = null;
        /// <summary>
        /// Shared by all handlers. Initialize adds entries and the component's OnDestroy removes
        /// them; destroyed components are also pruned before each loop through Unity's null
        /// comparison.
        /// </summary>
        private static readonly List<MinionInheritanceSync> ActiveMinions = new List<MinionInheritanceSync>();

        private void Awake()
        {
            Instance = this;

            // Must precede the subscriptions below, since every handler reads ModConfig entries.
            ModConfig.Init(Config);

            // Hook into minion ownership changed globally
            MinionOwnership.onMinionOwnerChangedGlobal += OnMinionOwnerChanged;

            // Hook into CharacterMaster start to cover spawns captured immediately
            CharacterMaster.onStartGlobal += OnMasterStart;

            // Hook into global inventory changes for live syncing
            Inventory.onInventoryChangedGlobal += OnInventoryChanged;

            // Hook into stage start to refresh and sync all living summons
            Stage.onStageStartGlobal += OnStageStart;

            Logger.LogInfo($"{PluginName} v{PluginVersion} initialized successfully with dynamic tier support!");
        }

        /// <summary>
        /// Unsubscribes the same handlers so global events no longer call into a destroyed plugin.
        /// </summary>
        private void OnDestroy()
        {
            MinionOwnership.onMinionOwnerChangedGlobal -= OnMinionOwnerChanged;
            CharacterMaster.onStartGlobal -= OnMasterStart;
            Inventory.onInventoryChangedGlobal -= OnInventoryChanged;
            Stage.onStageStartGlobal -= OnStageStart;
        }

        private void OnMasterStart(CharacterMaster master)
        {
            // Every handler returns early on clients, so only the server changes minion
            // inventories.
            if (!NetworkServer.active || !ModConfig.ModEnabled.Value || master == null) return;
            // Both this and the ownership handler can start a coroutine for one master;
            // CheckAndAttachSync prevents a second component.
            StartCoroutine(CheckAndAttachSync(master));
        }

        private void OnMinionOwnerChanged(MinionOwnership minionOwnership)
        {
            if (!NetworkServer.active || !ModConfig.ModEnabled.Value || minionOwnership == null) return;
            CharacterMaster minionMaster = minionOwnership.GetComponent<CharacterMaster>();
            if (minionMaster != null)
            {
                StartCoroutine(CheckAndAttachSync(minionMaster));
            }
        }

        private System.Collections.IEnumerator CheckAndAttachSync(CharacterMaster master)
        {
            yield return null; // Wait 1 frame for body and inventory to populate

            if (master == null || master.inventory == null) yield break;
            // Stops a second component when both the start event and the ownership event fire for
            // the same master; AddComponent takes effect at once, so the later coroutine sees it.
            if (master.GetComponent<MinionInheritanceSync>() != null) yield break;

            if (ShouldInherit(master, out CharacterMaster ownerMaster))
            {
                if (ownerMaster == null) yield break;
                var sync = master.gameObject.AddComponent<MinionInheritanceSync>();
                sync.Initialize(master, ownerMaster);
            }
        }

        private static void OnStageStart(Stage stage)
        {
            if (!NetworkServer.active || !ModConfig.ModEnabled.Value) return;
            // Removes destroyed components, whose Unity null check is true even though the list
            // still holds the reference.
            ActiveMinions.RemoveAll(m => m == null);
            foreach (var sync in ActiveMinions)
            {
                sync.Sync();
            }
        }

        private static void OnInventoryChanged(Inventory inventory)
        {
            // LiveSync is read on every change, so turning it off stops live updates at once,
            // while stage-start syncs continue.
            if (!NetworkServer.active || !ModConfig.ModEnabled.Value || !ModConfig.LiveSync.Value || inventory == null) return;

            ActiveMinions.RemoveAll(m => m == null);
            foreach (var sync in ActiveMinions)
            {
                // Only syncs whose owner's inventory changed run, so a change to any other
                // inventory triggers nothing.
                if (sync != null && sync.OwnerMaster != null && sync.OwnerMaster.inventory == inventory)
                {
                    sync.Sync();
                }
            }
        }

        public static void RegisterMinion(MinionInheritanceSync sync)
        {
            // The Contains check keeps the list free of duplicates if one component is registered
            // twice.
            if (!ActiveMinions.Contains(sync)) ActiveMinions.Add(sync);
        }

        public static void UnregisterMinion(MinionInheritanceSync sync)
        {
            ActiveMinions.Remove(sync);
        }

        /// <summary>
        /// The first matching rule decides the result, so order matters. Engi turrets are excluded
        /// first, and "DroneBackup" and "SquidTurret" are tested before the generic "Drone" and
        /// "Turret" rule, which would also match them.
        /// </summary>
        public static bool ShouldInherit(CharacterMaster minionMaster, out CharacterMaster ownerMaster)
        {
            // Cleared first so the out value is defined on every early return; after it is
            // assigned below, it holds the owner even when the result is false.
            ownerMaster = null;
            if (!ModConfig.ModEnabled.Value || minionMaster == null || minionMaster.inventory == null) return false;

            MinionOwnership minionOwnership = minionMaster.minionOwnership;
            if (minionOwnership == null || minionOwnership.ownerMaster == null) return false;

            ownerMaster = minionOwnership.ownerMaster;
            // A master that owns itself is refused, and the next check also refuses owners without
            // a player controller, so minions of non-player allies inherit nothing.
            if (ownerMaster == minionMaster) return false;

            // Player check with safe Unity object null check
            if (ownerMaster.playerCharacterMasterController == null) return false;

            // Matching is by substring on the prefab name, then the live body's name if the prefab
            // is missing, plus the master's name. "Drone" therefore matches any name containing
            // it.
            string bodyName = minionMaster.bodyPrefab != null ? minionMaster.bodyPrefab.name : "";
            CharacterBody body = minionMaster.GetBody();
            if (string.IsNullOrEmpty(bodyName) && body != null)
            {
                bodyName = body.name;
            }
            string masterName = minionMaster.name ?? "";

            // Explicitly exclude Engi turrets
            if (bodyName.Contains("EngiTurret") || bodyName.Contains("EngiWalkerTurret") ||
                masterName.Contains("EngiTurret") || masterName.Contains("EngiWalkerTurret"))
            {
                return false;
            }

            // Back-up Drone (Strike Drone)
            if (bodyName.Contains("DroneBackup") || masterName.Contains("DroneBackup"))
            {
                return ModConfig.InheritBackupDrones.Value;
            }

            // Squid Turrets
            if (bodyName.Contains("SquidTurret") || masterName.Contains("SquidTurret"))
            {
                return ModConfig.InheritSquidTurrets.Value;
            }

            // Drones and Turrets (purchasable)
            if ((body != null && (body.bodyFlags.HasFlag((CharacterBody.BodyFlags)4194304) || body.bodyFlags.HasFlag((CharacterBody.BodyFlags)33554432))) ||
                bodyName.Contains("Drone") || bodyName.Contains("Turret") ||
                masterName.Contains("Drone") || masterName.Contains("Turret"))
            {
                // Reached by a body carrying either flag tested above, or by any name containing
                // "Drone" or "Turret". Rules below it, such as BeetleGuard or Ghost, apply only to
                // minions that fail this test.
                return ModConfig.InheritDronesAndTurrets.Value;
            }

            // Beetle Guards
            if (bodyName.Contains("BeetleGuard") || masterName.Contains("BeetleGuard"))
            {
                return ModConfig.InheritBeetleGuards.Value;
            }

            // Aurelionite
            if (bodyName.Contains("TitanGold") || masterName.Contains("TitanGold"))
            {
                return ModConfig.InheritAurelionite.Value;
            }

            // Solus Probes
            if (bodyName.Contains("RoboBall") || bodyName.Contains("Solus") ||
                masterName.Contains("RoboBall") || masterName.Contains("Solus"))
            {
                return ModConfig.InheritSolusProbes.Value;
            }

            // Ghosts
            if (minionMaster.inventory.GetItemCountPermanent(RoR2Content.Items.Ghost) > 0 ||
                bodyName.Contains("Ghost") || masterName.Contains("Ghost"))
            {
                // The Ghost item count catches ghosts whose names lack "Ghost".
                return ModConfig.InheritGhosts.Value;
            }
            // Devoted Lemurians and Seekers of the Storm
            if ((body != null && body.bodyFlags.HasFlag(CharacterBody.BodyFlags.Devotion)) ||
                bodyName.Contains("Devotion") || masterName.Contains("Devotion") ||
                bodyName.Contains("LemurianBruiser"))
            {
                // "LemurianBruiser" is matched only in the body name, not the master name.
                return ModConfig.InheritDevoted.Value;
            }

            // Default Fallback
            return ModConfig.InheritOtherMinions.Value;
        }
    }

    /// <summary>
    /// Lives on the minion's master object and keeps that minion's permanent items and equipment in
    /// step with one fixed owner. It is created only by CheckAndAttachSync.
    /// </summary>
    public class MinionInheritanceSync : MonoBehaviour
    {
        public CharacterMaster MinionMaster { get; private set; }
        public CharacterMaster OwnerMaster { get; private set; }

        /// <summary>
        /// Both masters are stored before registering and syncing, because Sync and the plugin's
        /// inventory handler read them.
        /// </summary>
        public void Initialize(CharacterMaster minion, CharacterMaster owner)
        {
            MinionMaster = minion;
            OwnerMaster = owner;
            SummonInheritancePlugin.RegisterMinion(this);
            Sync();
        }

        /// <summary>
        /// Unregisters when the minion's object is destroyed, so the shared list stops referring to
        /// it.
        /// </summary>
        private void OnDestroy()
        {
            SummonInheritancePlugin.UnregisterMinion(this);
        }

        /// <summary>
        /// Walks every catalog item and sets the minion's permanent count to a target derived from
        /// the owner's count. Items whose tier is disallowed or that are blacklisted are skipped
        /// and left as they are. It then copies the owner's equipment if allowed.
        /// </summary>
        public void Sync()
        {
            if (!NetworkServer.active || !ModConfig.ModEnabled.Value) return;

            if (MinionMaster == null || MinionMaster.inventory == null || OwnerMaster == null || OwnerMaster.inventory == null) return;

            Inventory playerInventory = OwnerMaster.inventory;
            Inventory minionInventory = MinionMaster.inventory;

            // Item Stacks Synchronization
            float multiplier = Mathf.Clamp(ModConfig.ItemStackMultiplier.Value, 0.05f, 5.0f);
            int cap = ModConfig.ItemCountCap.Value;

            foreach (ItemIndex itemIndex in ItemCatalog.allItems)
            {
                int pCount = playerInventory.GetItemCountPermanent(itemIndex);
                ItemDef itemDef = ItemCatalog.GetItemDef(itemIndex);
                if (itemDef == null) continue;

                // 1. Tier inheritance check
                if (!ModConfig.IsTierAllowed(itemDef)) continue;

                // 2. Blacklist check
                if (IsBlacklisted(itemDef)) continue;

                // Example: owner 3, multiplier 0.5 gives floor(1.5) = 1; owner 1, multiplier 0.1
                // gives floor(0.1) = 0, raised to 1. Owner 5, multiplier 1, cap 2 gives 2. An
                // owner count of 0 keeps the target at 0.
                int desiredCount = 0;
                if (pCount > 0)
                {
                    desiredCount = Mathf.Max(1, Mathf.FloorToInt(pCount * multiplier));
                    if (cap > 0)
                    {
                        desiredCount = Mathf.Min(desiredCount, cap);
                    }
                }

                int mCount = minionInventory.GetItemCountPermanent(itemIndex);
                if (mCount < desiredCount)
                {
                    minionInventory.GiveItemPermanent(itemIndex, desiredCount - mCount);
                }
                else if (mCount > desiredCount)
                {
                    // Allowed items the owner lacks are removed down to zero, including allowed
                    // items the minion held on its own.
                    minionInventory.RemoveItemPermanent(itemIndex, mCount - desiredCount);
                }
            }

            // Equipment Synchronization
            if (ModConfig.InheritEquipment.Value)
            {
                EquipmentIndex pEquipment = playerInventory.currentEquipmentIndex;
                // Equipment drones are found by name only, on the prefab or the master.
                bool isEquipmentDrone = (MinionMaster.bodyPrefab != null && MinionMaster.bodyPrefab.name.Contains("EquipmentDrone")) ||
                                        ((MinionMaster.name ?? "").Contains("EquipmentDrone"));

                if (pEquipment != EquipmentIndex.None)
                {
                    // An equipment drone keeps its own equipment and is given the owner's only
                    // when its slot is empty. No branch clears the minion's equipment when the
                    // owner has none.
                    if (!isEquipmentDrone || minionInventory.currentEquipmentIndex == EquipmentIndex.None)
                    {
                        if (minionInventory.currentEquipmentIndex != pEquipment)
                        {
                            minionInventory.SetEquipmentIndex(pEquipment);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order. The first is a RoR2 item tag cast from the number 13, then
        /// the four lunar replacement items, then both ExtraLife variants unless InheritDios is on,
        /// then the Ghost item, then the user list by codename.
        /// </summary>
        private static bool IsBlacklisted(ItemDef itemDef)
        {
            // 1. Vanilla RoR2 Blacklists
            if (itemDef.ContainsTag((ItemTag)13))
            {
                return true;
            }
            if (itemDef == RoR2Content.Items.LunarPrimaryReplacement ||
                itemDef == RoR2Content.Items.LunarSecondaryReplacement ||
                itemDef == RoR2Content.Items.LunarUtilityReplacement ||
                itemDef == RoR2Content.Items.LunarSpecialReplacement)
            {
                return true;
            }

            // 2. Dio's Best Friend Check
            if (itemDef == RoR2Content.Items.ExtraLife || itemDef == DLC1Content.Items.ExtraLifeVoid)
            {
                if (!ModConfig.InheritDios.Value)
                {
                    // With InheritDios on, this check passes and the ExtraLife items can still be
                    // refused by the user list below.
                    return true;
                }
            }

            // 3. Ghost item check (Happiest Mask ghosts shouldn't inherit Ghost item copies)
            if (itemDef == RoR2Content.Items.Ghost)
            {
                // Refused regardless of settings, so a minion never holds a copy of the Ghost item
                // from its owner.
                return true;
            }

            // 4. Custom Blacklist check
            if (ModConfig.IsItemBlacklisted(itemDef.name))
            {
                // Matched by itemDef.name, the codename, not the display name.
                return true;
            }

            return false;
        }
    }
}
