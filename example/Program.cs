// The host's part, as the game and the BepInEx loader would do it, on the stand-ins in stubs/:
// load the plugin, fill the catalogs, make a player and summons, step frames, print what each got.
using RoR2;
using SummonInheritance;
using UnityEngine;
using UnityEngine.Networking;

// The plugin acts only while this is true; with it false, no summon gets a sync component or any
// items.
NetworkServer.active = true;

var syringe = GameHost.Item("Syringe", ItemTier.Tier1);
var hoof = GameHost.Item("Hoof", ItemTier.Tier1);
var behemoth = GameHost.Item("Behemoth", ItemTier.Tier3);
var knurl = GameHost.Item("Knurl", ItemTier.Boss);
// Tier 20 has no name in the ItemTier enum, so only the def named RelicDef below makes it known.
var relic = GameHost.Item("StarRelic", (ItemTier)20);
GameHost.FillItemCatalog(syringe, hoof, behemoth, knurl, relic);
// The tier defs must be in place before the catalog is made available, since that is when the
// plugin reads them.
ItemTierCatalog.SetItemTierDefs(GameHost.VanillaTierDefs().Append(new ItemTierDef { name = "RelicDef", tier = (ItemTier)20 }).ToArray());

// The loader: RiskOfOptions is loaded, then this plugin is added to a GameObject so that Awake runs.
BepInEx.Bootstrap.Chainloader.PluginInfos["com.rune580.riskofoptions"] = new BepInEx.PluginInfo();
var plugin = new GameObject("BepInEx_Manager").AddComponent<SummonInheritancePlugin>();
// This runs after the plugin's Awake and triggers its tier discovery, which binds a setting for
// the Relic tier.
ItemTierCatalog.availability.MakeAvailable();

CharacterMaster Master(string name) => GameHost.Master(new GameObject(name));
var player = Master("CommandoMaster");
player.gameObject.AddComponent<PlayerCharacterMasterController>();
player.inventory.GiveItemPermanent(syringe.itemIndex, 3);
player.inventory.GiveItemPermanent(behemoth.itemIndex, 1);
player.inventory.GiveItemPermanent(relic.itemIndex, 2);
// InheritDios is off by default, so no summon gets this.
player.inventory.GiveItemPermanent(RoR2Content.Items.ExtraLife.itemIndex, 1);
player.inventory.SetEquipmentIndex((EquipmentIndex)7);

var summons = new List<CharacterMaster>();
foreach (var name in new[] { "Drone1Master", "EquipmentDroneMaster", "EngiTurretMaster" })
{
    var minion = Master(name);
    // An equipment drone that already holds equipment keeps it. The other summons get the player's
    // equipment 7.
    if (name.StartsWith("Equipment")) minion.inventory.SetEquipmentIndex((EquipmentIndex)3);
    minion.gameObject.AddComponent<MinionOwnership>().SetOwner(player);
    summons.Add(minion);
}
// Sync components are attached on this step, so before it no summon holds anything.
Frame.Step();

void Print(string when)
{
    Console.WriteLine($"-- {when}");
    foreach (var minion in summons.Where(m => m != null))
    {
        var items = ItemCatalog.allItems.Where(i => minion.inventory.GetItemCountPermanent(i) > 0)
            .Select(i => $"{ItemCatalog.GetItemDef(i).name} x{minion.inventory.GetItemCountPermanent(i)}");
        Console.WriteLine($"{minion.name}: [{string.Join(", ", items)}] equipment {minion.inventory.currentEquipmentIndex}");
    }
}
Print("after one frame");

// LiveSync is on by default, so the summons get the Hoof at once, without a frame step.
player.inventory.GiveItemPermanent(hoof.itemIndex, 2);
Print("the player picked up 2 Hoof");

// Changing the cap does not resync by itself; counts stay as they are until the next stage starts.
ModConfig.ItemCountCap.Value = 1;
Print("ItemCountCap set to 1");
new GameObject("Stage").AddComponent<Stage>();
Frame.Step();
Print("a stage started");

// A destroyed master compares equal to null, so the filter in Print skips it.
UnityEngine.Object.Destroy(summons[0].gameObject);
player.inventory.GiveItemPermanent(knurl.itemIndex, 1);
Print("Drone1Master destroyed, the player picked up a Knurl");
// 27 settings (26 plus the Relic tier) minus the blacklist, which gets no option, give 26.
Console.WriteLine($"Options menu holds {RiskOfOptions.ModSettingsManager.Options.Count} options");
UnityEngine.Object.Destroy(plugin.gameObject);
