// Stand-in for the RiskOfOptions options menu: only what the plugin calls. It draws nothing; it
// keeps the description, the icon and each option it is given, so that what the menu would show
// can be read back.
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static string Description { get; set; }
        public static Sprite Icon { get; set; }
        public static List<Options.BaseOption> Options { get; } = new List<Options.BaseOption>();

        public static void SetModDescription(string description, string modGuid, string modName) => Description = description;
        public static void SetModIcon(Sprite iconSprite, string modGuid, string modName) => Icon = iconSprite;
        public static void AddOption(Options.BaseOption option) => Options.Add(option);
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class StepSliderConfig
    {
        public float min, max, increment;
    }

    public class IntSliderConfig
    {
        public int min, max;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public ConfigEntryBase Entry { get; }
        protected BaseOption(ConfigEntryBase entry) { Entry = entry; }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : base(configEntry) { }
    }

    public class StepSliderOption : BaseOption
    {
        public OptionConfigs.StepSliderConfig Config { get; }
        public StepSliderOption(ConfigEntry<float> configEntry, OptionConfigs.StepSliderConfig config) : base(configEntry) { Config = config; }
    }

    public class IntSliderOption : BaseOption
    {
        public OptionConfigs.IntSliderConfig Config { get; }
        public IntSliderOption(ConfigEntry<int> configEntry, OptionConfigs.IntSliderConfig config) : base(configEntry) { Config = config; }
    }
}
