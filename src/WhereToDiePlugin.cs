/*
 * The BepInEx entry point. Awake binds the config options into static entries that the other
 * classes read at runtime, then calls each feature class's Init in a fixed order. The Risk of
 * Options menu is set up only when that plugin is found among the loaded plugins, so the soft
 * dependency stays optional.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using System.IO;

namespace WhereToDie
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(RiskOfOptionsCompat.PluginGUID, BepInDependency.DependencyFlags.SoftDependency)]
    public class WhereToDiePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.pagewright.WhereToDie";
        public const string PluginName = "WhereToDie";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Assigned first in Awake, before any Init runs.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// These entries are static so that hooks can read them without a plugin reference. A
        /// ConfigEntry's Value reflects changes made at runtime, including those made through the
        /// options menu.
        /// </summary>
        internal static ConfigEntry<bool> PageIconHighlight;
        internal static ConfigEntry<bool> HallowedAurora;
        internal static ConfigEntry<bool> GivePageWithBook;
        internal static ConfigEntry<bool> RefreshPageInThreshold;
        internal static ConfigEntry<bool> RocketshipRoof;
        internal static ConfigEntry<bool> PlanetariumFinale;
        internal static ConfigEntry<bool> ThresholdReentry;
        internal static ConfigEntry<bool> FinaleToObliteration;

        public void Awake()
        {
            Log = Logger;

            // The section and key identify the saved value in the config file, so renaming either
            // one starts a fresh entry with the default value.
            PageIconHighlight = Config.Bind("Indicators", "Page icon highlight", true, "Highlights the Reincarnation page above the N'tormat while you stand where it works: green-yellow if you survive the ritual, green-red if it kills you.");
            HallowedAurora = Config.Bind("Indicators", "Hallowed aurora", true, "Shows a hallowed aurora above every place where Reincarnation works while you hold an unused page: yellow if you survive the ritual, red if it kills you. The first 30 seconds of a normal stage light up the whole stage with a sparser aurora. Needs the host to have the mod.");
            GivePageWithBook = Config.Bind("Page fixes", "Give Reincarnation with the N’tormat", true, "Host only. Picking up the N'tormat also gives the Page of Reincarnation, if you don't have it yet, and Reincarnation no longer drops as a page (the other pages drop as before). Takes effect from the next run.");
            RefreshPageInThreshold = Config.Bind("Page fixes", "Refresh Reincarnation in the Soulbound Threshold", true, "Host only. Arriving in the Soulbound Threshold recharges a used Page of Reincarnation, so one page is enough to continue to Terminal Lucidity.");
            RocketshipRoof = Config.Bind("New zones", "Rocketship roof", true, "Host only. After Mithrix is defeated, dying by Reincarnation on top of the rocketship on the Moon takes you to the Soulbound Threshold.");
            PlanetariumFinale = Config.Bind("New zones", "Planetarium final arena", true, "Host only. After Voidling is defeated, dying by Reincarnation in its final arena takes you to the Soulbound Threshold.");
            ThresholdReentry = Config.Bind("New zones", "Re-enter the Soulbound Threshold", true, "Host only. If you defeated the Anima Harvester but never entered Terminal Lucidity, the Shrine of Descent and the soul-binding trial come back so you can enter the Soulbound Threshold again.");
            FinaleToObliteration = Config.Bind("New zones", "No way back after the finale", true, "Host only. After leaving the Moon or the Planetarium through Reincarnation, the Soulbound Threshold and Terminal Lucidity offer a portal to Obliteration instead of their way back to the run, and Obliteration has no way back either.");

            // ZoneNetwork and ZoneTracker are initialised before the classes that read
            // ZoneTracker, such as PageIconHighlighter.
            ZoneNetwork.Init();
            ZoneTracker.Init();
            ExtraZones.Init();
            FinalePath.Init();
            PageFixes.Init();
            AuroraRenderer.Init();
            PageIconHighlighter.Init();

            // Checking the loaded plugins first means RiskOfOptionsCompat.Init, and with it the
            // RiskOfOptions assembly, is only reached when that plugin is present.
            if (Chainloader.PluginInfos.ContainsKey(RiskOfOptionsCompat.PluginGUID))
            {
                // Info.Location is the plugin's file path, and its directory is where LoadIcon
                // looks for icon.png.
                RiskOfOptionsCompat.Init(Path.GetDirectoryName(Info.Location));
            }
        }
    }
}
