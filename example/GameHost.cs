// The game's side of the host, shared by the example and the tests: it fills the catalogs and makes
// masters on the stand-ins in stubs/, as the game would.
using RoR2;
using UnityEngine;

public static class GameHost
{
    public static ItemDef Item(string name, ItemTier tier, params ItemTag[] tags) => new ItemDef { name = name, tier = tier, tags = tags };

    /// <summary>The given items, then the RoR2Content/DLC1Content items that the plugin compares against.</summary>
    public static void FillItemCatalog(params ItemDef[] items)
    {
        RoR2Content.Items.Ghost = Item("Ghost", ItemTier.NoTier);
        RoR2Content.Items.ExtraLife = Item("ExtraLife", ItemTier.Tier3);
        RoR2Content.Items.LunarPrimaryReplacement = Item("LunarPrimaryReplacement", ItemTier.Lunar);
        RoR2Content.Items.LunarSecondaryReplacement = Item("LunarSecondaryReplacement", ItemTier.Lunar);
        RoR2Content.Items.LunarUtilityReplacement = Item("LunarUtilityReplacement", ItemTier.Lunar);
        RoR2Content.Items.LunarSpecialReplacement = Item("LunarSpecialReplacement", ItemTier.Lunar);
        DLC1Content.Items.ExtraLifeVoid = Item("ExtraLifeVoid", ItemTier.VoidTier3);
        ItemCatalog.SetItemDefs(items.Concat(new[] { RoR2Content.Items.Ghost, RoR2Content.Items.ExtraLife, DLC1Content.Items.ExtraLifeVoid,
            RoR2Content.Items.LunarPrimaryReplacement, RoR2Content.Items.LunarSecondaryReplacement,
            RoR2Content.Items.LunarUtilityReplacement, RoR2Content.Items.LunarSpecialReplacement }).ToArray());
    }

    /// <summary>One def for each vanilla tier that items can have, named after it.</summary>
    public static List<ItemTierDef> VanillaTierDefs() => Enum.GetValues<ItemTier>().Where(tier => tier != ItemTier.NoTier)
        .Select(tier => new ItemTierDef { name = tier + "Def", tier = tier }).ToList();

    public static CharacterMaster Master(GameObject go)
    {
        go.AddComponent<Inventory>();
        return go.AddComponent<CharacterMaster>();
    }
}
