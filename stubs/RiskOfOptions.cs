// Stand-in for the optional settings-menu mod: a plugin for the loader to list, and a menu that
// keeps the description and the options in order and sets a setting through an option.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "1.0.0")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin { }

    public static class ModSettingsManager
    {
        public static string description { get; private set; }
        public static readonly List<BaseOption> options = new List<BaseOption>();

        public static void SetModDescription(string description) { ModSettingsManager.description = description; }
        public static void AddOption(BaseOption option) { options.Add(option); }
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public ConfigEntryBase entry { get; }
        protected BaseOption(ConfigEntryBase entry) { this.entry = entry; }
        /// <summary>As the menu does when the player changes the option.</summary>
        public void SetValue(string text) { entry.ValueText = text; }
    }

    public class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry) : base(configEntry) { }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : base(configEntry) { }
    }
}
