using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using SummonInheritance;
using UnityEngine;
using Xunit;

/// <summary>One test for each of the plugin's jobs.</summary>
public class JobTests : Host
{
    [Fact]
    public void Load_HooksTheFourGameEvents_AndUnloadUnhooksThem()
    {
        Load();
        var drone = Summon("Drone1Master");
        Assert.NotNull(drone.GetComponent<MinionInheritanceSync>());

        // After unloading, the item grant, the stage start and the later summon must each find no
        // handler left.
        UnityEngine.Object.Destroy(Plugin.gameObject);
        Player.inventory.GiveItemPermanent(Syringe.itemIndex, 1);
        StartStage();
        var later = Summon("Drone2Master");
        // An extra frame, so that a deferred attach would have had time to happen.
        Frame.Step();

        // Neither live sync nor the stage resync reached the drone.
        Assert.Equal(0, Count(drone, Syringe));
        Assert.Null(later.GetComponent<MinionInheritanceSync>());
    }

    [Fact]
    public void Settings_AreBoundWithTheirDefaults_AndTheBlacklistIsParsedAgainOnChange()
    {
        // The catalog is kept unavailable so that only the fixed settings are bound.
        Load(tierCatalogAvailable: false);

        // The count is 5 general, 10 tier and 9 summon-type settings, plus InheritDios and the
        // blacklist: 26.
        Assert.Equal(26, Plugin.Config.Count);
        foreach (var key in "ModEnabled LiveSync InheritEquipment".Split()) Assert.Equal(true, Plugin.Config["1. General", key].DefaultValue);
        Assert.Equal(1.0f, Plugin.Config["1. General", "ItemStackMultiplier"].DefaultValue);
        Assert.Equal(0, Plugin.Config["1. General", "ItemCountCap"].DefaultValue);
        foreach (var tier in "ModdedOrUnknownTiers Tier_Tier1 Tier_Tier2 Tier_Tier3 Tier_Boss Tier_Lunar Tier_VoidTier1 Tier_VoidTier2 Tier_VoidTier3 Tier_VoidBoss".Split())
            Assert.Equal(true, Plugin.Config["2. Item Tiers", "Inherit" + tier].DefaultValue);
        foreach (var type in "DronesAndTurrets BeetleGuards Aurelionite SolusProbes SquidTurrets Ghosts BackupDrones Devoted OtherMinions".Split())
            Assert.Equal(true, Plugin.Config["3. Summon Types", "Inherit" + type].DefaultValue);
        Assert.Equal(false, Plugin.Config["4. Safety & Blacklist", "InheritDios"].DefaultValue);

        // Matching ignores case, and the default list holds BeetleGland and Ghost.
        Assert.True(ModConfig.IsItemBlacklisted("beetlegland"));
        Assert.True(ModConfig.IsItemBlacklisted("Ghost"));
        Assert.False(ModConfig.IsItemBlacklisted("Syringe"));
        // Entries are trimmed and empty ones are skipped; the new value replaces the whole list,
        // defaults included.
        ModConfig.BlacklistedItems.Value = " SYRINGE ,, Behemoth";
        Assert.True(ModConfig.IsItemBlacklisted("Syringe"));
        Assert.True(ModConfig.IsItemBlacklisted("behemoth"));
        Assert.False(ModConfig.IsItemBlacklisted("BeetleGland"));
    }

    [Fact]
    public void TierDiscovery_BindsEachUnknownTier_AndPointsVanillaDefNamesAtTheirSetting()
    {
        Load(tierCatalogAvailable: false);
        // Before the catalog is available, no setting exists for a modded tier.
        Assert.Null(Plugin.Config["2. Item Tiers", "InheritTier_Relic"]);

        ItemTierCatalog.availability.MakeAvailable();

        var relic = Setting<bool>("2. Item Tiers", "InheritTier_Relic");
        Assert.True(relic.Value);
        // The count is the 26 fixed settings plus InheritTier_Relic.
        Assert.Equal(27, Plugin.Config.Count);
        // Def names are keyed in lower case. A vanilla def reuses its enum's setting instead of
        // getting a new one.
        Assert.Same(Plugin.Config["2. Item Tiers", "InheritTier_Tier1"], ModConfig.TierDefNameConfigs["tier1def"]);
        relic.Value = false;
        // IsTierAllowed reads the setting's current value.
        Assert.False(ModConfig.IsTierAllowed(Relic));
    }

    [Fact]
    public void OptionsMenu_GetsEverySettingAndDiscoveredTier_OnlyWithRiskOfOptionsLoaded()
    {
        Load(riskOfOptions: true);

        Assert.StartsWith("Allows all summoned minions", ModSettingsManager.Description);
        // The stub takes the width from the PNG header, so 256 comes from the icon file itself.
        Assert.Equal(256, ModSettingsManager.Icon.texture.width);
        var entries = ModSettingsManager.Options.Select(option => option.Entry).ToList();
        // The count is 27 settings minus the blacklist.
        Assert.Equal(26, entries.Count);
        // The Relic tier, although discovered after Awake, is added to the menu only once.
        Assert.Distinct(entries);
        Assert.Contains(Plugin.Config["2. Item Tiers", "InheritTier_Relic"], entries);
        Assert.DoesNotContain(ModConfig.BlacklistedItems, entries);
        var multiplier = ModSettingsManager.Options.OfType<StepSliderOption>().Single().Config;
        Assert.Equal((0.1f, 2f, 0.1f), (multiplier.min, multiplier.max, multiplier.increment));
        var cap = ModSettingsManager.Options.OfType<IntSliderOption>().Single().Config;
        Assert.Equal((0, 50), (cap.min, cap.max));

        UnityEngine.Object.Destroy(Plugin.gameObject);
        // The menu and the def-name map are static, so they are emptied before the second load.
        ModSettingsManager.Options.Clear();
        ModSettingsManager.Description = null;
        ModSettingsManager.Icon = null;
        ModConfig.TierDefNameConfigs.Clear(); // so that the Relic tier is discovered again
        // Without RiskOfOptions, nothing may reach the menu.
        Load(riskOfOptions: false);
        Assert.Empty(ModSettingsManager.Options);
        Assert.Null(ModSettingsManager.Description);
        Assert.Null(ModSettingsManager.Icon);
    }

    [Fact]
    public void Attach_GivesAPlayersMinionOneSyncComponent_OneFrameLater()
    {
        Load();
        var drone = Summon("Drone1Master", step: false);
        // The component is not added during the owner change itself.
        Assert.Null(drone.GetComponent<MinionInheritanceSync>());

        Frame.Step();
        Frame.Step();
        var sync = drone.GetComponent<MinionInheritanceSync>();
        Assert.Same(Player, sync.OwnerMaster);
        UnityEngine.Object.Destroy(sync);
        Assert.Null(drone.GetComponent<MinionInheritanceSync>());
        // The owner never gets a sync component.
        Assert.Null(Player.GetComponent<MinionInheritanceSync>());
    }

    [Theory]
    [InlineData(3, 1.0f, 0, 3)]
    [InlineData(3, 0.5f, 0, 1)]
    [InlineData(1, 0.3f, 0, 1)]
    [InlineData(10, 1.0f, 2, 2)]
    public void Items_FollowTheMultiplier_AtLeastOne_AndTheCapWhenAboveZero(int owned, float multiplier, int cap, int expected)
    {
        Load();
        ModConfig.ItemStackMultiplier.Value = multiplier;
        ModConfig.ItemCountCap.Value = cap;
        Player.inventory.GiveItemPermanent(Syringe.itemIndex, owned);

        var drone = Summon("Drone1Master");

        Assert.Equal(expected, Count(drone, Syringe));
        // The player holds no Behemoth, so the drone gets none.
        Assert.Equal(0, Count(drone, Behemoth));
    }

    [Fact]
    public void Equipment_IsCopied_ButAnEquipmentDroneKeepsItsOwnUnlessItsSlotIsEmpty()
    {
        Load();
        Player.inventory.SetEquipmentIndex((EquipmentIndex)7);
        var armed = Summon("EquipmentDroneMaster", step: false);
        // This is set before the frame that attaches sync, so the drone's own equipment is already
        // in place by then.
        armed.inventory.SetEquipmentIndex((EquipmentIndex)3);

        var drone = Summon("Drone1Master");
        var empty = Summon("EquipmentDroneMaster");

        Assert.Equal((EquipmentIndex)7, drone.inventory.currentEquipmentIndex);
        Assert.Equal((EquipmentIndex)3, armed.inventory.currentEquipmentIndex);
        // An empty slot takes the owner's equipment.
        Assert.Equal((EquipmentIndex)7, empty.inventory.currentEquipmentIndex);
    }

    [Fact]
    public void LiveSync_ResyncsTheOwnersMinionsOnEachChange_UnlessTurnedOff()
    {
        Load();
        var otherPlayer = Master("OtherPlayerMaster");
        otherPlayer.gameObject.AddComponent<PlayerCharacterMasterController>();
        otherPlayer.inventory.GiveItemPermanent(Syringe.itemIndex, 3);
        var drone = Summon("Drone1Master");
        var othersDrone = Summon("Drone2Master", otherPlayer);
        // Changing the cap resyncs nothing by itself; the next inventory change applies it.
        ModConfig.ItemCountCap.Value = 2;

        Player.inventory.GiveItemPermanent(Syringe.itemIndex, 4);
        Assert.Equal(2, Count(drone, Syringe));
        // Only minions of the player whose inventory changed are resynced.
        Assert.Equal(3, Count(othersDrone, Syringe));
        Player.inventory.RemoveItemPermanent(Syringe.itemIndex, 4);
        // A resync also removes items the owner no longer has.
        Assert.Equal(0, Count(drone, Syringe));

        ModConfig.LiveSync.Value = false;
        Player.inventory.GiveItemPermanent(Syringe.itemIndex, 1);
        Assert.Equal(0, Count(drone, Syringe));
        // With LiveSync off, only a stage start applies the change.
        StartStage();
        Assert.Equal(1, Count(drone, Syringe));
    }

    [Fact]
    public void StageStart_ResyncsEveryLivingMinion_AndDropsDestroyedOnes()
    {
        Load();
        Player.inventory.GiveItemPermanent(Syringe.itemIndex, 4);
        var drone = Summon("Drone1Master");
        // The inventory is kept, because the destroyed master itself compares equal to null.
        var lost = Summon("Drone2Master").inventory;
        UnityEngine.Object.Destroy(lost.gameObject);
        ModConfig.ItemCountCap.Value = 1;
        // Still 4, because the cap only applies at the next resync.
        Assert.Equal(4, Count(drone, Syringe));

        StartStage();

        Assert.Equal(1, Count(drone, Syringe));
        // A destroyed minion is skipped and keeps its old count.
        Assert.Equal(4, lost.GetItemCountPermanent(Syringe.itemIndex));
    }
}
