/*
 * Tests the rules that decide which summons inherit the player's items and which items they
 * receive. Each test calls Load from the Host base, then adjusts settings through ModConfig or
 * Setting lookups by section and key. It then summons a minion and checks ShouldInherit, the
 * minion's item counts after a frame or stage step, or IsTierAllowed directly. Tier defs are
 * changed before Load, so the settings built from them exist.
 */
using RoR2;
using SummonInheritance;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

/// <summary>The rules and branches that the jobs rest on.</summary>
public class RuleTests : Host
{
    /// <summary>
    /// Each row pairs a master name with the toggle that governs it; turning only that toggle off
    /// flips the answer, which shows which summon type the master matched.
    /// </summary>
    [Theory]
    [InlineData("Drone1Master", "InheritDronesAndTurrets")]
    [InlineData("DroneBackupMaster", "InheritBackupDrones")]
    [InlineData("SquidTurretMaster", "InheritSquidTurrets")]
    [InlineData("BeetleGuardAllyMaster", "InheritBeetleGuards")]
    [InlineData("TitanGoldAllyMaster", "InheritAurelionite")]
    [InlineData("RoboBallGreenBuddyMaster", "InheritSolusProbes")]
    [InlineData("GhostWispMaster", "InheritGhosts")]
    [InlineData("DevotionLemurianMaster", "InheritDevoted")]
    [InlineData("WispMaster", "InheritOtherMinions")]
    public void ShouldInherit_FollowsTheFirstMatchingSummonType(string masterName, string toggle)
    {
        Load();
        // step: false leaves the frame unstepped; tests that need the sync call Frame.Step
        // themselves.
        var minion = Summon(masterName, step: false);
        Assert.True(SummonInheritancePlugin.ShouldInherit(minion, out _));

        Setting<bool>("3. Summon Types", toggle).Value = false;
        Assert.False(SummonInheritancePlugin.ShouldInherit(minion, out _));
    }

    [Fact]
    public void ShouldInherit_RefusesEngiTurrets_NonPlayerOwners_AndSelfOwnedMasters_AndFindsDronesByBodyFlags()
    {
        Load();
        // Making the player its own owner gives the self-owned case, which is refused.
        Player.gameObject.AddComponent<MinionOwnership>().SetOwner(Player);
        Assert.False(SummonInheritancePlugin.ShouldInherit(Player, out _));
        Assert.False(SummonInheritancePlugin.ShouldInherit(Summon("EngiWalkerTurretMaster", step: false), out _));
        // A drone owned by a non-player master is refused even though drones are allowed.
        Assert.False(SummonInheritancePlugin.ShouldInherit(Summon("Drone1Master", Master("BeetleGuardAllyMaster"), step: false), out _));

        var flagged = Summon("WispMaster", step: false);
        flagged.bodyInstance = Make("Body").AddComponent<CharacterBody>();
        // With InheritOtherMinions off, a Wisp master is still taken once its body carries this
        // flag, so drones are found by body flags as well as by master name.
        flagged.bodyInstance.bodyFlags = (CharacterBody.BodyFlags)4194304;
        ModConfig.InheritOtherMinions.Value = false;
        Assert.True(SummonInheritancePlugin.ShouldInherit(flagged, out _));
    }

    [Fact]
    public void Sync_LeavesItemsOfDisallowedTiersAndBlacklistedItemsAsTheyAre()
    {
        Load();
        // The blacklist names syringe, so Syringe is kept out while its tier stays allowed.
        ModConfig.BlacklistedItems.Value = "syringe";
        Setting<bool>("2. Item Tiers", "InheritTier_Tier3").Value = false;
        var minion = Summon("Drone1Master", step: false);
        foreach (var item in new[] { Syringe, Behemoth, NoTierItem })
        {
            // The player holds 5 and the minion 2 of each item, so a minion count still at 2 means
            // that item was not synced.
            Player.inventory.GiveItemPermanent(item.itemIndex, 5);
            minion.inventory.GiveItemPermanent(item.itemIndex, 2);
        }

        Frame.Step();

        // The sync component is attached, so the items were skipped by the rules rather than the
        // sync never running.
        Assert.NotNull(minion.GetComponent<MinionInheritanceSync>());
        Assert.Equal(new[] { 2, 2, 2 }, new[] { Syringe, Behemoth, NoTierItem }.Select(item => Count(minion, item)));
    }

    [Fact]
    public void Sync_NeverGivesTag13_LunarReplacements_OrGhost_AndDiosOnlyWhenAllowed()
    {
        Load();
        ModConfig.BlacklistedItems.Value = "";
        RoR2Content.Items.Ghost.tier = ItemTier.Tier1; // so that only the Ghost rule stops it
        var guarded = new[] { Tagged, RoR2Content.Items.Ghost, RoR2Content.Items.LunarPrimaryReplacement, RoR2Content.Items.LunarSecondaryReplacement,
            RoR2Content.Items.LunarUtilityReplacement, RoR2Content.Items.LunarSpecialReplacement, RoR2Content.Items.ExtraLife, DLC1Content.Items.ExtraLifeVoid };
        foreach (var item in guarded) Player.inventory.GiveItemPermanent(item.itemIndex, 1);

        var drone = Summon("Drone1Master");
        // InheritDios has not been turned on yet, so none of the eight guarded items reach the
        // drone.
        Assert.All(guarded, item => Assert.Equal(0, Count(drone, item)));

        ModConfig.InheritDios.Value = true;
        // A new stage runs the sync again; only ExtraLife and ExtraLifeVoid, the last two entries,
        // now arrive with a count of 1.
        StartStage();
        Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 1, 1 }, guarded.Select(item => Count(drone, item)));
    }

    [Fact]
    public void IsTierAllowed_TriesNoTier_ThenTheDefName_ThenTheEnum_ThenTheModdedFallback()
    {
        // Tier3 has no def. ScavTier1Def, a second def of Tier1, gets its own setting and takes over
        // the enum's entry, while the name Tier1Def still points at InheritTier_Tier1.
        TierDefs.RemoveAll(def => def.tier == ItemTier.Tier3);
        TierDefs.Add(new ItemTierDef { name = "ScavTier1Def", tier = ItemTier.Tier1 });
        Load();
        Setting<bool>("2. Item Tiers", "InheritTier_Tier1").Value = false;
        Setting<bool>("2. Item Tiers", "InheritTier_Tier3").Value = false;

        // The extra def gets its own setting, named from its def name without the Def suffix, and
        // it defaults to true.
        Assert.True(Setting<bool>("2. Item Tiers", "InheritTier_ScavTier1").Value);
        // Syringe resolves through the name Tier1Def to the disabled Tier1 setting, and Behemoth
        // falls through to the enum's disabled Tier3 setting.
        Assert.False(ModConfig.IsTierAllowed(Syringe));
        Assert.False(ModConfig.IsTierAllowed(Behemoth));
        Assert.False(ModConfig.IsTierAllowed(NoTierItem));
        // Unlisted passes only through the modded fallback, so it is refused once that fallback is
        // turned off, while Relic still passes because it resolves before the fallback.
        Assert.True(ModConfig.IsTierAllowed(Unlisted));
        ModConfig.InheritModdedOrUnknownTiers.Value = false;
        Assert.False(ModConfig.IsTierAllowed(Unlisted));
        Assert.True(ModConfig.IsTierAllowed(Relic));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void NothingHappens_OnAClient_OrWithTheModOff(bool onClient)
    {
        Load();
        Player.inventory.GiveItemPermanent(Syringe.itemIndex, 1);
        var drone = Summon("Drone1Master");
        // One case turns the server off and the other disables the mod; either way the later
        // summon gets no sync component, and the first drone keeps 1 Syringe although the player
        // now holds 2.
        if (onClient) NetworkServer.active = false;
        else ModConfig.ModEnabled.Value = false;

        Player.inventory.GiveItemPermanent(Syringe.itemIndex, 1);
        StartStage();
        var later = Summon("Drone2Master");
        Frame.Step();

        Assert.Null(later.GetComponent<MinionInheritanceSync>());
        Assert.Equal(1, Count(drone, Syringe));
    }
}
