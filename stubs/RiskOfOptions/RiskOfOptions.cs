// Stand-in for the Risk Of Options settings plugin: keeps the mod icon and the options added, as its settings screen would list them.
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using static RiskOfOptions.OptionConfigs;

namespace RiskOfOptions {
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.0")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin { }
    public static class ModSettingsManager {
        public static Sprite icon;
        public static List<Options.BaseOption> options = new();
        public static void SetModIcon(Sprite sprite) => icon = sprite;
        /// <summary>
        /// Options are only listed here. Risk Of Options files each option under the mod that added
        /// it and builds its settings screen from them.
        /// </summary>
        public static void AddOption(Options.BaseOption option) => options.Add(option);
    }
    public static class Options {
        public abstract class BaseOption(ConfigEntryBase entry, BaseOptionConfig config) {
            public ConfigEntryBase Entry => entry;
            public BaseOptionConfig GetConfig() => config;
        }
        /// <summary>
        /// These accept any entry and config. Risk Of Options' constructors take an entry of the
        /// matching type, such as ConfigEntry&lt;bool&gt; for a checkbox.
        /// </summary>
        public class CheckBoxOption(ConfigEntryBase entry, BaseOptionConfig config) : BaseOption(entry, config);
        public class ChoiceOption(ConfigEntryBase entry, BaseOptionConfig config) : BaseOption(entry, config);
        public class ColorOption(ConfigEntryBase entry, BaseOptionConfig config) : BaseOption(entry, config);
        public class FloatFieldOption(ConfigEntryBase entry, BaseOptionConfig config) : BaseOption(entry, config);
        public class IntFieldOption(ConfigEntryBase entry, BaseOptionConfig config) : BaseOption(entry, config);
        public class IntSliderOption(ConfigEntryBase entry, BaseOptionConfig config) : BaseOption(entry, config);
        public class KeyBindOption(ConfigEntryBase entry, BaseOptionConfig config) : BaseOption(entry, config);
        public class SliderOption(ConfigEntryBase entry, BaseOptionConfig config) : BaseOption(entry, config);
        public class StringInputFieldOption(ConfigEntryBase entry, BaseOptionConfig config) : BaseOption(entry, config);
    }
    public static class OptionConfigs {
        public class BaseOptionConfig {
            public string category, name, description = "";
            public bool restartRequired;
        }
        public class CheckBoxConfig : BaseOptionConfig { }
        public class ChoiceConfig : BaseOptionConfig { }
        public class ColorOptionConfig : BaseOptionConfig { }
        public class IntFieldConfig : BaseOptionConfig { }
        public class KeyBindConfig : BaseOptionConfig { }
        public class FloatFieldConfig : BaseOptionConfig {
            public string FormatString;
        }
        public class SliderConfig : FloatFieldConfig {
            public float min, max;
        }
        public class IntSliderConfig : BaseOptionConfig {
            public int min, max;
        }
        public class InputFieldConfig : BaseOptionConfig {
            public enum SubmitEnum { OnExitOrSubmit = 3 }
            public SubmitEnum submitOn;
            public TMP_InputField.LineType lineType;
        }
    }
}
