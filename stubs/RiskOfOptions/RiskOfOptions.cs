// Stand-in for the Risk Of Options settings-page mod. The mod cannot run here; its page keeps what
// it is given, so the host can list the page's entries.
using BepInEx.Configuration;
using System.Collections.Generic;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static string description { get; private set; }
        public static Sprite icon { get; private set; }
        public static List<Options.BaseOption> options { get; } = new List<Options.BaseOption>();

        public static void SetModDescription(string text) { description = text; }
        public static void SetModIcon(Sprite sprite) { icon = sprite; }
        /// <summary>
        /// The option is only stored here for the host to inspect. The real mod also builds a
        /// control for it on its settings page.
        /// </summary>
        public static void AddOption(Options.BaseOption option) { options.Add(option); }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
    }

    public class StepSliderConfig : BaseOptionConfig
    {
        public float min;
        public float max;
        public float increment;
        public string FormatString;
    }

    public class IntSliderConfig : BaseOptionConfig
    {
        public int min;
        public int max;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry, OptionConfigs.BaseOptionConfig config)
        {
            this.entry = entry;
            this.config = config;
        }

        public ConfigEntryBase entry { get; }
        public OptionConfigs.BaseOptionConfig config { get; }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : base(configEntry, null) { }
    }

    public class StepSliderOption : BaseOption
    {
        public StepSliderOption(ConfigEntry<float> configEntry, OptionConfigs.StepSliderConfig config) : base(configEntry, config) { }
    }

    public class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> configEntry, OptionConfigs.IntSliderConfig config) : base(configEntry, config) { }
    }

    public class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase configEntry) : base(configEntry, null) { }
    }

    public class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry) : base(configEntry, null) { }
    }
}
