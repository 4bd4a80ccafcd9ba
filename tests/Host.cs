/*
 * The static constructor starts the game, BepInEx's side and the host's server once, so every test
 * class shares one plug-in and one server. NewRun then resets the options and starts a fresh run
 * on top. The other helpers drive frames, stages, private fields and sacrifice zones.
 */
using BepInEx;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RoR2;
using RoR2.Networking;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using WhereToDie;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WhereToDie.Tests
{
    /// <summary>The host's part, as example/ does it: the game and BepInEx load the plug-in once for the whole run.</summary>
    internal static class Host
    {
        internal static readonly WhereToDiePlugin Plugin;

        static Host()
        {
            GameHost.Boot();
            Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo { Location = typeof(ModSettingsManager).Assembly.Location };
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<WhereToDiePlugin>();
            NetworkManagerSystem.StartHost();
        }

        /// <summary>A new run on the host, every option on, with one local player.</summary>
        internal static CharacterMaster NewRun(string scene)
        {
            foreach (var entry in Plugin.Config.GetConfigEntries())
            {
                // Every option is set back on, since tests switch them off and the plug-in
                // outlives each run.
                entry.BoxedValue = true;
            }
            // This restarts the server after tests that call NetworkServer.Shutdown, so each run
            // begins as the host.
            NetworkServer.Listen(7777);
            GameHost.StartRun(scene);
            return GameHost.SpawnPlayer("Player", true);
        }

        internal static void Step(int frames = 1, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < frames; i++)
            {
                Engine.Step(deltaTime);
            }
        }

        internal static void Go(string scene) => Run.instance.AdvanceStage(SceneCatalog.FindSceneDef(scene));

        internal static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        internal static T Zone<T>(Vector3 position) where T : Component
        {
            var zone = new GameObject("Zone");
            zone.transform.position = position;
            // Awake of the sacrifice zone puts it on instanceList, and the shape added next is
            // what the zone tracker reads through IZone.
            zone.AddComponent<CursedBookSacrificeZone>();
            return zone.AddComponent<T>();
        }
    }
}
