/*
 * Binds every SummonInheritance setting to the BepInEx config file and answers two questions for
 * the sync code: may an item's tier be inherited, and is an item name on the user blacklist. Init
 * must run first. It binds the fixed entries, builds the blacklist cache, and registers menu
 * options when the options library is loaded. It also defers tier discovery until RoR2's
 * ItemTierCatalog is ready. Tier toggles live in two shared dictionaries, one keyed by ItemTier
 * and one by tier-def name or config key. BindBaseTier and OnItemTierCatalogAvailable fill them
 * and IsTierAllowed reads them.
 */
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections.Generic;

namespace SummonInheritance
{
    /// <summary>
    /// Static holder whose entry fields stay null until Init runs, so nothing may read them before
    /// the plugin's Awake has called Init.
    /// </summary>
    public static class ModConfig
    {
        // General Settings
        public static ConfigEntry<bool> ModEnabled;
        public static ConfigEntry<bool> LiveSync;
        public static ConfigEntry<bool> InheritEquipment;
        /// <summary>
        /// Fraction of the owner's stack given to a minion. The menu slider limits it to 0.1–2,
        /// while Sync clamps any value edited in the file to 0.05–5.
        /// </summary>
        public static ConfigEntry<float> ItemStackMultiplier;
        /// <summary>
        /// Zero or any negative value means uncapped, because Sync applies the cap only when it is
        /// above zero.
        /// </summary>
        public static ConfigEntry<int> ItemCountCap;
        /// <summary>
        /// Last answer of IsTierAllowed, used for tiers that appear in neither dictionary.
        /// </summary>
        public static ConfigEntry<bool> InheritModdedOrUnknownTiers;

        // Item Tiers Settings
        public static readonly Dictionary<ItemTier, ConfigEntry<bool>> TierConfigs = new Dictionary<ItemTier, ConfigEntry<bool>>();
        /// <summary>
        /// Holds the same entry objects as TierConfigs, keyed case-insensitively by config key and
        /// by catalog def name. One toggle can sit under several keys, so flipping it affects every
        /// lookup path at once.
        /// </summary>
        public static readonly Dictionary<string, ConfigEntry<bool>> TierDefNameConfigs = new Dictionary<string, ConfigEntry<bool>>(StringComparer.OrdinalIgnoreCase);

        // Summon Types Toggle Settings
        public static ConfigEntry<bool> InheritDronesAndTurrets;
        public static ConfigEntry<bool> InheritBeetleGuards;
        public static ConfigEntry<bool> InheritAurelionite;
        public static ConfigEntry<bool> InheritSolusProbes;
        public static ConfigEntry<bool> InheritSquidTurrets;
        public static ConfigEntry<bool> InheritGhosts;
        public static ConfigEntry<bool> InheritBackupDrones;
        public static ConfigEntry<bool> InheritDevoted;
        public static ConfigEntry<bool> InheritOtherMinions;

        // Blacklist Settings
        public static ConfigEntry<bool> InheritDios;
        /// <summary>
        /// Raw comma-separated text; lookups go through parsedBlacklist instead, so this string is
        /// parsed only when it changes.
        /// </summary>
        public static ConfigEntry<string> BlacklistedItems;
        /// <summary>
        /// Parsed, trimmed names from BlacklistedItems, compared case-insensitively, so "ghost" and
        /// "Ghost" both match.
        /// </summary>
        private static readonly HashSet<string> parsedBlacklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Kept so tiers discovered after Init can still be bound to the same file; it is null
        /// before Init, which OnItemTierCatalogAvailable checks.
        /// </summary>
        private static ConfigFile configFile;
        /// <summary>
        /// Checked once in Init from the list of loaded plugins. Every call into the options
        /// library is gated on it, so the mod still runs without that library.
        /// </summary>
        private static bool riskOfOptionsInstalled = false;

        public static void Init(ConfigFile config)
        {
            configFile = config;
            riskOfOptionsInstalled = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions");

            // 1. General
            ModEnabled = config.Bind("1. General", "ModEnabled", true, "Enable or disable the SummonInheritance mod.");
            LiveSync = config.Bind("1. General", "LiveSync", true, "Dynamically update living summons' inventories whenever you pick up new items during a stage.");
            InheritEquipment = config.Bind("1. General", "InheritEquipment", true, "Whether summons also inherit the player's active equipment.");
            ItemStackMultiplier = config.Bind("1. General", "ItemStackMultiplier", 1.0f, "Fraction of player's item count given to summons (1.0 = 100%, 0.5 = 50%).");
            ItemCountCap = config.Bind("1. General", "ItemCountCap", 0, "Maximum stacks of any single item granted to a summon (0 = uncapped).");
            // Bound under the tier section even though it is declared with the general settings,
            // so it appears next to the tier toggles in the file.
            InheritModdedOrUnknownTiers = config.Bind("2. Item Tiers", "InheritModdedOrUnknownTiers", true, "Automatically inherit items belonging to custom modded or uncataloged tiers (e.g. Starstorm 2 Relics, DLC tiers).");

            // 2. Base Vanilla Tiers
            BindBaseTier(config, ItemTier.Tier1, "InheritTier_Tier1", "Common (White)");
            BindBaseTier(config, ItemTier.Tier2, "InheritTier_Tier2", "Uncommon (Green)");
            BindBaseTier(config, ItemTier.Tier3, "InheritTier_Tier3", "Legendary (Red)");
            BindBaseTier(config, ItemTier.Boss, "InheritTier_Boss", "Boss (Yellow)");
            BindBaseTier(config, ItemTier.Lunar, "InheritTier_Lunar", "Lunar (Blue)");
            BindBaseTier(config, ItemTier.VoidTier1, "InheritTier_VoidTier1", "Void Common");
            BindBaseTier(config, ItemTier.VoidTier2, "InheritTier_VoidTier2", "Void Uncommon");
            BindBaseTier(config, ItemTier.VoidTier3, "InheritTier_VoidTier3", "Void Legendary");
            BindBaseTier(config, ItemTier.VoidBoss, "InheritTier_VoidBoss", "Void Boss");
            // NoTier is never inherited, so it gets no setting

            // 3. Summon Types
            InheritDronesAndTurrets = config.Bind("3. Summon Types", "InheritDronesAndTurrets", true, "Inherit items on purchaseable drones and gunner turrets.");
            InheritBeetleGuards = config.Bind("3. Summon Types", "InheritBeetleGuards", true, "Inherit items on Queen's Gland Beetle Guards.");
            InheritAurelionite = config.Bind("3. Summon Types", "InheritAurelionite", true, "Inherit items on Halcyon Seed Golden Titan (Aurelionite).");
            InheritSolusProbes = config.Bind("3. Summon Types", "InheritSolusProbes", true, "Inherit items on Empathy Cores Solus Probes.");
            InheritSquidTurrets = config.Bind("3. Summon Types", "InheritSquidTurrets", true, "Inherit items on Squid Polyp turrets.");
            InheritGhosts = config.Bind("3. Summon Types", "InheritGhosts", true, "Inherit items on Happiest Mask ghosts.");
            InheritBackupDrones = config.Bind("3. Summon Types", "InheritBackupDrones", true, "Inherit items on The Back-up equipment strike drones.");
            InheritDevoted = config.Bind("3. Summon Types", "InheritDevoted", true, "Inherit items on Devoted Lemurians and Seekers of the Storm allies.");
            InheritOtherMinions = config.Bind("3. Summon Types", "InheritOtherMinions", true, "Inherit items on any other minion/creature belonging to your team (including modded summons).");

            // 4. Safety & Blacklist
            InheritDios = config.Bind("4. Safety & Blacklist", "InheritDios", false, "Allow summons to inherit ExtraLife (Dio's Best Friend). Disabled by default to prevent drone revival bugs.");
            BlacklistedItems = config.Bind("4. Safety & Blacklist", "BlacklistedItems", "LunarPrimaryReplacement, LunarSecondaryReplacement, LunarUtilityReplacement, LunarSpecialReplacement, TitanGoldDuringTP, RoboBallBuddy, BeetleGland, MinionLeash, Ghost", "Comma-separated item codenames to blacklist from being given to summons.");
            
            // The cache is filled now and rebuilt on every later change, whether the change comes
            // from the file or the menu.
            UpdateBlacklistCache();
            BlacklistedItems.SettingChanged += (s, e) => UpdateBlacklistCache();

            // Register base configs to RoR2 Options menu
            if (riskOfOptionsInstalled)
            {
                // Runs before tier discovery, so only the base tier toggles are in TierConfigs at
                // this point. Tiers found later are added one at a time by TryRegisterOption.
                TryRegisterBaseRiskOfOptions();
            }

            // Hook into item tier catalog to discover modded tiers dynamically
            ItemTierCatalog.availability.CallWhenAvailable(OnItemTierCatalogAvailable);
        }

        /// <summary>
        /// Stores the entry under its enum value and its config key but not under a catalog def
        /// name. OnItemTierCatalogAvailable adds the def name later, once the catalog can map it.
        /// </summary>
        private static void BindBaseTier(ConfigFile config, ItemTier tier, string key, string name)
        {
            var entry = config.Bind("2. Item Tiers", key, true, $"Inherit {name} items.");
            TierConfigs[tier] = entry;
            TierDefNameConfigs[key] = entry;
        }

        /// <summary>
        /// Binds a toggle for every catalog tier not yet covered, and links known tiers' def names
        /// to their existing toggle. Example: a def named "Tier1Def" cleans to "Tier1" and key
        /// "InheritTier_Tier1". That key was already added by BindBaseTier, so the else branch maps
        /// "Tier1Def" to the same entry through its enum value.
        /// </summary>
        private static void OnItemTierCatalogAvailable()
        {
            // Guards against the callback firing before Init has stored the file.
            if (configFile == null) return;

            try
            {
                foreach (ItemTierDef tierDef in ItemTierCatalog.allItemTierDefs)
                {
                    if (tierDef == null) continue;
                    string defName = tierDef.name;
                    if (string.IsNullOrEmpty(defName)) continue;

                    // Clean up def name (e.g. "ScavTier3Def" -> "ScavTier3")
                    string cleanName = defName.Replace("Def", "").Trim();
                    // Replace strips every "Def" in the name, not just a trailing one.
                    string configKey = $"InheritTier_{cleanName}";

                    // Testing both keys keeps a tier from being bound twice, whether it was bound
                    // under its def name or its cleaned key.
                    if (!TierDefNameConfigs.ContainsKey(defName) && !TierDefNameConfigs.ContainsKey(configKey))
                    {
                        // Dynamically bind this tier
                        var entry = configFile.Bind("2. Item Tiers", configKey, true, $"Dynamically discovered tier: Inherit {cleanName} items.");
                        // Overwrites any earlier entry for the same enum value, so the last def
                        // seen for a tier wins that slot.
                        TierConfigs[tierDef.tier] = entry;
                        TierDefNameConfigs[defName] = entry;
                        TierDefNameConfigs[configKey] = entry;

                        // Register it live to RoR2 Options menu if ROO is present
                        if (riskOfOptionsInstalled)
                        {
                            // Registered one by one here, because the base option list was added
                            // before this tier existed.
                            TryRegisterOption(entry);
                        }
                        UnityEngine.Debug.Log($"[SummonInheritance] Dynamically registered tier: {cleanName} ({tierDef.tier})");
                    }
                    else
                    {
                        // Register existing entry under defName for quick lookup
                        if (TierConfigs.TryGetValue(tierDef.tier, out var entry))
                        {
                            TierDefNameConfigs[defName] = entry;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the whole scan; tiers bound before it stay bound and the rest
                // fall back to InheritModdedOrUnknownTiers.
                UnityEngine.Debug.LogWarning($"[SummonInheritance] Error scanning ItemTierCatalog: {ex}");
            }
        }

        /// <summary>
        /// Tries three sources in order: the toggle found by the catalog def name, then the toggle
        /// found by enum value, then the modded-tier fallback. NoTier items and null defs are
        /// refused first.
        /// </summary>
        public static bool IsTierAllowed(ItemDef itemDef)
        {
            if (itemDef == null) return false;
            if (itemDef.tier == ItemTier.NoTier) return false;

            // Check against exact ItemTierDef mapping first
            try
            {
                // Any exception from the catalog is swallowed, so lookup moves on to the enum
                // dictionary instead of failing the sync.
                ItemTierDef tierDef = ItemTierCatalog.GetItemTierDef(itemDef.tier);
                if (tierDef != null && !string.IsNullOrEmpty(tierDef.name))
                {
                    if (TierDefNameConfigs.TryGetValue(tierDef.name, out var entry))
                    {
                        return entry.Value;
                    }
                }
            }
            catch { }

            if (TierConfigs.TryGetValue(itemDef.tier, out var enumEntry))
            {
                return enumEntry.Value;
            }

            // If tier is modded or not explicitly bound, fallback to InheritModdedOrUnknownTiers
            return InheritModdedOrUnknownTiers.Value;
        }

        /// <summary>
        /// Rebuilds the set from scratch. Example: "Ghost, BeetleGland" yields {"Ghost",
        /// "BeetleGland"}; an empty or whitespace-only value leaves the set empty, so nothing is
        /// blacklisted.
        /// </summary>
        private static void UpdateBlacklistCache()
        {
            parsedBlacklist.Clear();
            if (string.IsNullOrWhiteSpace(BlacklistedItems.Value)) return;
            foreach (string item in BlacklistedItems.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                parsedBlacklist.Add(item.Trim());
            }
        }

        /// <summary>
        /// Matches the item's codename exactly, ignoring case; partial names do not match.
        /// </summary>
        public static bool IsItemBlacklisted(string itemName)
        {
            return parsedBlacklist.Contains(itemName);
        }

        /// <summary>
        /// Keeps every reference to the options library inside methods called only when it is
        /// installed. The JIT therefore needs that assembly only when the plugin is present.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        private static void TryRegisterBaseRiskOfOptions()
        {
            try
            {
                RiskOfOptions.ModSettingsManager.SetModDescription("Allows all summoned minions, drones, turrets, and allied creatures in your team to inherit your items and equipment.", SummonInheritancePlugin.PluginGUID, SummonInheritancePlugin.PluginName);

                // Try to load embedded icon
                try
                {
                    // Reads the icon from the assembly's embedded resources; a missing resource
                    // returns null and the menu simply gets no icon.
                    using (var stream = typeof(ModConfig).Assembly.GetManifestResourceStream("SummonInheritance.icon.png"))
                    {
                        if (stream != null)
                        {
                            byte[] bytes = new byte[stream.Length];
                            stream.Read(bytes, 0, bytes.Length);
                            // The 256×256 size is only the starting allocation; LoadImage resizes
                            // the texture to the decoded image, and the sprite then covers the
                            // full texture.
                            UnityEngine.Texture2D tex = new UnityEngine.Texture2D(256, 256, UnityEngine.TextureFormat.RGBA32, false);
                            if (UnityEngine.ImageConversion.LoadImage(tex, bytes))
                            {
                                RiskOfOptions.ModSettingsManager.SetModIcon(UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, tex.width, tex.height), new UnityEngine.Vector2(0.5f, 0.5f)), SummonInheritancePlugin.PluginGUID, SummonInheritancePlugin.PluginName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An icon failure is caught separately, so the option registration below still
                    // runs.
                    UnityEngine.Debug.LogWarning($"[SummonInheritance] Failed to load embedded icon: {ex}");
                }

                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(ModEnabled));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(LiveSync));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritEquipment));
                // Menu range 0.1–2 in steps of 0.1; Sync separately clamps file values to 0.05–5.
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.StepSliderOption(ItemStackMultiplier, new RiskOfOptions.OptionConfigs.StepSliderConfig { min = 0.1f, max = 2f, increment = 0.1f }));
                // Menu range 0–50, where 0 means uncapped.
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.IntSliderOption(ItemCountCap, new RiskOfOptions.OptionConfigs.IntSliderConfig { min = 0, max = 50 }));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritModdedOrUnknownTiers));

                // Add vanilla tiers
                foreach (var kvp in TierConfigs)
                {
                    RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(kvp.Value));
                }

                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritDronesAndTurrets));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritBeetleGuards));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritAurelionite));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritSolusProbes));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritSquidTurrets));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritGhosts));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritBackupDrones));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritDevoted));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritOtherMinions));
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(InheritDios));
            }
            catch (Exception e)
            {
                // The log reports the failure, but options added before the exception stay
                // registered.
                UnityEngine.Debug.LogWarning($"[SummonInheritance] Failed to register base RiskOfOptions: {e}");
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        private static void TryRegisterOption(ConfigEntry<bool> entry)
        {
            try
            {
                RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(entry));
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[SummonInheritance] Failed to register dynamic option: {e}");
            }
        }
    }
}
