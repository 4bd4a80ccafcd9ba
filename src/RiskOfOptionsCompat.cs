/*
 * Registers the plugin's description, icon and every config toggle with the Risk of Options
 * settings menu. The plugin calls Init only after finding that library among the loaded plugins.
 * LoadIcon reads icon.png from the plugin's directory and returns null when the file is missing or
 * can't be decoded, in which case no icon is set.
 */
using RiskOfOptions;
using RiskOfOptions.Options;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace WhereToDie
{
    internal static class RiskOfOptionsCompat
    {
        /// <summary>
        /// Checked against the loaded plugins in Awake and declared as a soft dependency, so this
        /// library loads first when it is installed.
        /// </summary>
        internal const string PluginGUID = "com.rune580.riskofoptions";

        private const string ModName = "Where To Die";

        // The options file is the only place that mentions Risk of Options, so
        // nothing references the RiskOfOptions assembly until the optional
        // dependency is present.
        /// <summary>NoOptimization: everything this method references is in the
        /// optional RiskOfOptions assembly, which may be missing; the inlined
        /// versions of these calls would fail even though the call site never runs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        internal static void Init(string pluginDirectory)
        {
            ModSettingsManager.SetModDescription("Quality of life for the Page of Reincarnation (N'tormat). Shows where the page works and whether the ritual kills you, gives the page with the N'tormat, recharges it in the Soulbound Threshold and adds new places to use it. Options marked \"Host only\" only matter when you host.", WhereToDiePlugin.PluginGUID, ModName);

            var icon = LoadIcon(Path.Combine(pluginDirectory, "icon.png"));
            if (icon)
            {
                ModSettingsManager.SetModIcon(icon, WhereToDiePlugin.PluginGUID, ModName);
            }

            // Each CheckBoxOption wraps the existing ConfigEntry, so toggling it in the menu
            // changes the same value that the hooks read.
            ModSettingsManager.AddOption(new CheckBoxOption(WhereToDiePlugin.PageIconHighlight), WhereToDiePlugin.PluginGUID, ModName);
            ModSettingsManager.AddOption(new CheckBoxOption(WhereToDiePlugin.HallowedAurora), WhereToDiePlugin.PluginGUID, ModName);
            ModSettingsManager.AddOption(new CheckBoxOption(WhereToDiePlugin.GivePageWithBook), WhereToDiePlugin.PluginGUID, ModName);
            ModSettingsManager.AddOption(new CheckBoxOption(WhereToDiePlugin.RefreshPageInThreshold), WhereToDiePlugin.PluginGUID, ModName);
            ModSettingsManager.AddOption(new CheckBoxOption(WhereToDiePlugin.RocketshipRoof), WhereToDiePlugin.PluginGUID, ModName);
            ModSettingsManager.AddOption(new CheckBoxOption(WhereToDiePlugin.PlanetariumFinale), WhereToDiePlugin.PluginGUID, ModName);
            ModSettingsManager.AddOption(new CheckBoxOption(WhereToDiePlugin.ThresholdReentry), WhereToDiePlugin.PluginGUID, ModName);
            ModSettingsManager.AddOption(new CheckBoxOption(WhereToDiePlugin.FinaleToObliteration), WhereToDiePlugin.PluginGUID, ModName);
        }

        static Sprite LoadIcon(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            // The 2x2 size is only a starting point; a successful LoadImage resizes the texture to
            // the image file's dimensions.
            var texture = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
            {
                return null;
            }

            // The rect covers the whole loaded texture, and the pivot is its centre.
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), 0.5f * Vector2.one);
        }
    }
}
