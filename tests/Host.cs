using BepInEx.Bootstrap;
using RiskOfOptions;
using RoR2;
using SummonInheritance;
using UnityEngine;
using UnityEngine.Networking;
using static GameHost;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The host's part, as in the example: fills the catalogs, loads the plugin as the loader would,
/// makes a player and summons. The plugin's state is static, so each test starts from a fresh
/// process's state and unloads the plugin at its end.
/// </summary>
public abstract class Host : IDisposable
{
    /// <summary>
    /// Unlisted's tier 21 has no def and no enum name. Tagged carries tag 13.
    /// </summary>
    protected readonly ItemDef Syringe = Item("Syringe", ItemTier.Tier1), Behemoth = Item("Behemoth", ItemTier.Tier3),
        Relic = Item("StarRelic", (ItemTier)20), Unlisted = Item("Unlisted", (ItemTier)21), Tagged = Item("Tagged", ItemTier.Tier1, (ItemTag)13),
        NoTierItem = Item("Nothing", ItemTier.NoTier);
    /// <summary>
    /// Kept as a list so that a test can change the tier defs before calling Load.
    /// </summary>
    protected readonly List<ItemTierDef> TierDefs = VanillaTierDefs().Append(new ItemTierDef { name = "RelicDef", tier = (ItemTier)20 }).ToList();
    protected readonly CharacterMaster Player;
    protected SummonInheritancePlugin Plugin;
    private readonly List<GameObject> made = new List<GameObject>();

    protected Host()
    {
        NetworkServer.active = true;
        FillItemCatalog(Syringe, Behemoth, Relic, Unlisted, Tagged, NoTierItem);
        // A fresh instance starts unavailable, so no callback left by an earlier test's plugin can
        // run.
        ItemTierCatalog.availability = new ResourceAvailability();
        // These dictionaries are static; clearing them lets tier discovery bind its settings
        // again.
        ModConfig.TierConfigs.Clear();
        ModConfig.TierDefNameConfigs.Clear();
        ModSettingsManager.Options.Clear();
        ModSettingsManager.Description = null;
        ModSettingsManager.Icon = null;
        Player = Master("CommandoMaster");
        Player.gameObject.AddComponent<PlayerCharacterMasterController>();
    }

    protected void Load(bool riskOfOptions = false, bool tierCatalogAvailable = true)
    {
        // The plugin looks for RiskOfOptions by this GUID. The dictionary is static, so the key is
        // removed when it is not wanted.
        if (riskOfOptions) Chainloader.PluginInfos["com.rune580.riskofoptions"] = new BepInEx.PluginInfo();
        else Chainloader.PluginInfos.Remove("com.rune580.riskofoptions");
        // The tier defs must be set before the plugin's Awake and before availability.
        ItemTierCatalog.SetItemTierDefs(TierDefs.ToArray());
        Plugin = Make("BepInEx_Manager").AddComponent<SummonInheritancePlugin>();
        // Passing false lets a test see the state from before tier discovery.
        if (tierCatalogAvailable) ItemTierCatalog.availability.MakeAvailable();
    }

    protected GameObject Make(string name)
    {
        var go = new GameObject(name);
        made.Add(go);
        return go;
    }

    protected CharacterMaster Master(string name) => GameHost.Master(Make(name));

    /// <summary>A minion of the owner (the player by default), one frame later.</summary>
    protected CharacterMaster Summon(string name, CharacterMaster owner = null, bool step = true)
    {
        var minion = Master(name);
        // SetOwner raises the owner-change event. The step then runs Start and attaches the sync
        // component.
        minion.gameObject.AddComponent<MinionOwnership>().SetOwner(owner ?? Player);
        if (step) Frame.Step();
        return minion;
    }

    protected void StartStage()
    {
        Make("Stage").AddComponent<Stage>();
        Frame.Step();
    }

    protected static int Count(CharacterMaster master, ItemDef item) => master.inventory.GetItemCountPermanent(item.itemIndex);

    protected BepInEx.Configuration.ConfigEntry<T> Setting<T>(string section, string key) => (BepInEx.Configuration.ConfigEntry<T>)Plugin.Config[section, key];

    public void Dispose()
    {
        // The plugin's own GameObject is among these, so destroying it unloads the plugin and
        // unhooks its events.
        foreach (var go in made) UnityEngine.Object.Destroy(go);
    }
}
