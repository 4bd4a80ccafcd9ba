// Stand-in for Risk of Options: keeps what each mod registers (description, icon, options) so the host can show and toggle it.
using BepInEx.Configuration;
using RiskOfOptions.Options;
using System.Collections.Generic;
using UnityEngine;

namespace RiskOfOptions
{
    public class ModSettings
    {
        public string Name, Description;
        public Sprite Icon;
        /// <summary>
        /// Options are only kept in this list; Risk of Options itself also turns each registered
        /// option into a control in the game's settings menu.
        /// </summary>
        public readonly List<BaseOption> Options = new List<BaseOption>();
    }

    public static class ModSettingsManager
    {
        public static readonly Dictionary<string, ModSettings> Mods = new Dictionary<string, ModSettings>();

        static ModSettings Mod(string guid, string name)
        {
            if (!Mods.TryGetValue(guid, out var mod))
            {
                Mods[guid] = mod = new ModSettings();
            }
            mod.Name = name;
            return mod;
        }

        public static void SetModDescription(string description, string modGuid, string modName) => Mod(modGuid, modName).Description = description;
        public static void SetModIcon(Sprite iconSprite, string modGuid, string modName) => Mod(modGuid, modName).Icon = iconSprite;
        public static void AddOption(BaseOption option, string modGuid, string modName) => Mod(modGuid, modName).Options.Add(option);
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public abstract ConfigEntryBase GetConfigEntry();
    }

    public class CheckBoxOption : BaseOption
    {
        readonly ConfigEntry<bool> configEntry;
        public CheckBoxOption(ConfigEntry<bool> configEntry) { this.configEntry = configEntry; }
        public override ConfigEntryBase GetConfigEntry() => configEntry;
        public bool Value { get => configEntry.Value; set => configEntry.Value = value; }
    }
}
