/*
 * Registers BepInEx config entries as in-game options: AddOption picks a widget from the entry's
 * value type, the slider overloads take explicit bounds, and DescWithDefault appends the default
 * value to each description it builds. The methods marked NoInlining keep their references to the
 * options library inside their own compiled bodies, so those references are resolved only when
 * such a method runs. The icon methods set the mod icon from a given sprite or from icon.png
 * beside the assembly.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiskOfOptions;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine; 

namespace Lanrania {
    internal static class RiskofOptions {
        internal const string RooGuid = "com.rune580.riskofoptions";

        internal static bool enabled => Chainloader.PluginInfos.ContainsKey(RooGuid);

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetSprite(Sprite sprite) {
            ModSettingsManager.SetModIcon(sprite);
        }
        /// <summary>
        /// Reads icon.png from the executing assembly's folder. LoadImage resizes the 256x256
        /// placeholder texture to the image's own size, and the sprite covers the whole texture
        /// with a centered pivot. A missing file or undecodable bytes are logged instead of thrown.
        /// </summary>
        internal static void SetSpriteDefaultIcon() {
            try {
                string asmPath = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName;

                Texture2D Tex2D = new Texture2D(256, 256);
                if (Tex2D.LoadImage(File.ReadAllBytes(Path.Combine(asmPath, "icon.png")))) {
                    ModSettingsManager.SetModIcon(Sprite.Create(Tex2D, new Rect(0f, 0f, Tex2D.width, Tex2D.height), new Vector2(0.5f, 0.5f)));
                } else {
                    log.error("Failed to load icon.png");
                }
            }
            catch (Exception e) {
                log.error("Failed to load icon.png\n" + e);
            }
        }

        /// <summary>
        /// Registers the entry with no category, an empty name and no restart flag.
        /// </summary>
        internal static void AddOption(ConfigEntryBase entry) => AddOption(entry, string.Empty);

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal static void AddOption(ConfigEntryBase entry, string categoryName = "", string name = "", bool restartRequired = false) {
            OptionConfigs.BaseOptionConfig optionConfig;
            OptionConfigs.InputFieldConfig stringConfig = new OptionConfigs.InputFieldConfig() {
                submitOn = OptionConfigs.InputFieldConfig.SubmitEnum.OnExitOrSubmit,
                lineType = TMPro.TMP_InputField.LineType.SingleLine
            };
            OptionConfigs.ColorOptionConfig colorConfig = new OptionConfigs.ColorOptionConfig();
            OptionConfigs.IntFieldConfig intConfig = new OptionConfigs.IntFieldConfig();
            OptionConfigs.KeyBindConfig keyBindConfig = new OptionConfigs.KeyBindConfig();
            OptionConfigs.CheckBoxConfig boolConfig = new OptionConfigs.CheckBoxConfig();
            OptionConfigs.ChoiceConfig choiceConfig = new OptionConfigs.ChoiceConfig();

            Type t = entry.SettingType;
            // Float is tested first. A float limited by AcceptableValueRange becomes a slider over
            // that range, so 0 to 5 gives a slider from 0.00 to 5.00; any other float becomes a
            // text field, and both show two decimals. Enums become a choice list, and types
            // matching no branch yield null, which is then skipped without a log.
            Options.BaseOption option = t == typeof(float) ?
                entry.Description.AcceptableValues is AcceptableValueRange<float> 
                ? new Options.SliderOption((ConfigEntry<float>)entry, new OptionConfigs.SliderConfig() {
                    min = ((AcceptableValueRange<float>)entry.Description.AcceptableValues).MinValue,
                    max = ((AcceptableValueRange<float>)entry.Description.AcceptableValues).MaxValue,
                    FormatString = "{0:f2}",
                    description = entry.DescWithDefault("{0:f2}")
                })
                    : new Options.FloatFieldOption((ConfigEntry<float>)entry, new OptionConfigs.FloatFieldConfig() {
                        FormatString = "{0:f2}",
                        description = entry.DescWithDefault("{0:f2}")
                    }) :
                t == typeof(string) ? new Options.StringInputFieldOption((ConfigEntry<string>)entry, stringConfig) :
                t == typeof(bool) ? new Options.CheckBoxOption((ConfigEntry<bool>)entry, boolConfig) :
                t == typeof(int) ? new Options.IntFieldOption((ConfigEntry<int>)entry, intConfig) :
                t == typeof(Color) ? new Options.ColorOption((ConfigEntry<Color>)entry, colorConfig) :
                t == typeof(KeyboardShortcut) ? new Options.KeyBindOption((ConfigEntry<KeyboardShortcut>)entry, keyBindConfig) :
                t.IsEnum ? new Options.ChoiceOption(entry, choiceConfig) :
                null;
            if (option == null) return;
            // Category, name and restart flag are written onto the config returned by the option,
            // whichever type it is.
            optionConfig = option.GetConfig();
            optionConfig.category = categoryName;
            optionConfig.name = name;
            optionConfig.restartRequired = restartRequired;
            // Float options already received a two-decimal description; any config still empty
            // gets the plain default text.
            if (optionConfig.description == "") optionConfig.description = entry.DescWithDefault();
            // A failed registration is logged with the entry's section and key instead of reaching
            // the caller.
            try {
                ModSettingsManager.AddOption(option);
            } catch (Exception e) {
                log.error(string.Format("AddOption {0} failed\n{1}", entry.Definition, e));
            }
        }

        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal static void AddOption(ConfigEntry<float> entry, float min, float max, string format = "{0:f2}", string categoryName = "") {
            ModSettingsManager.AddOption(new Options.SliderOption(entry, new OptionConfigs.SliderConfig() {
                min = min,
                max = max,
                FormatString = format,
                category = categoryName,
                description = entry.DescWithDefault(format)
            }));
        }


        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        internal static void AddIntSlider(ConfigEntry<int> entry, int min, int max, string categoryName = "") {
            ModSettingsManager.AddOption(new Options.IntSliderOption(entry, new OptionConfigs.IntSliderConfig() {
                min = min,
                max = max,
                category = categoryName,
                description = entry.DescWithDefault("{0}")
            }));
        }

        /// <summary>
        /// The format is spliced into the composite string, so its {0} takes the default value and
        /// {1} takes the description text. For example, description "Damage multiplier", default
        /// 1.5 and format "{0:f2}" give "Damage multiplier", then a new line with "[Default:
        /// 1.50]".
        /// </summary>
        private static string DescWithDefault(this ConfigEntryBase entry, string format = "{0}") {
            return string.Format("{1}\n[Default: " + format + "]", entry.DefaultValue, entry.Description.Description);
        }
    }
}
