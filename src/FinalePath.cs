/*
 * Sends the run toward the Obliteration scene once a run event flag has been set on the server.
 * Begin sets the flag, and IsActive gates every hook that Init installs. The Threshold's portal
 * spawner is made to spawn the Obliteration portal card, and the boss encounter's finished state
 * uses that card as its teleporter. Stage advances out of the Threshold or Lucidity are rerouted
 * to Obliteration, advances out of Obliteration are dropped, and the obelisk's final action ends
 * the run with the Obliteration ending. The portal card loads asynchronously, so the hooks that
 * need it check it first and keep the game's behaviour until it arrives.
 */
using EntityStates;
using EntityStates.Interactables.MSObelisk;
using EntityStates.Missions.ProvidenceBossEncounter;
using RoR2;
using System.Reflection;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace WhereToDie
{
    /// <summary>
    /// Once the finale path flag is set, the Soulbound Threshold and Terminal
    /// Lucidity stop leading back to the run: they lead to Obliteration
    /// instead, and Obliteration itself has no way back.
    /// </summary>
    internal static class FinalePath
    {
        /// <summary>
        /// Stored on the run by Begin and read by IsActive; nothing in this class resets it.
        /// </summary>
        internal const string Flag = "WhereToDie_FinalePath";

        internal const string ObliterationScene = "mysteryspace";

        private const string ObliterationPortalAddress = "RoR2/Base/PortalMS/iscMSPortal.asset";
        private const string ObliterationPortalToken = "PORTAL_MS_OPEN";

        /// <summary>
        /// Filled in by the Completed callback in Init. It stays null until then, or if the address
        /// doesn't resolve, and each use checks it.
        /// </summary>
        static InteractableSpawnCard obliterationPortal;
        /// <summary>
        /// These PortalSpawner fields are swapped by the portal hook. If either lookup returns
        /// null, that hook passes straight through to orig.
        /// </summary>
        static FieldInfo portalSpawnCardField;
        static FieldInfo spawnMessageTokenField;

        internal static void Init()
        {
            // The load isn't awaited: Init returns at once, and the card becomes usable only when
            // Completed fires.
            var load = Addressables.LoadAssetAsync<InteractableSpawnCard>(ObliterationPortalAddress);
            load.Completed += handle =>
            {
                obliterationPortal = handle.Result;
                if (!obliterationPortal)
                {
                    WhereToDiePlugin.Log.LogError($"{ObliterationPortalAddress} not found; the finale path can't offer Obliteration.");
                }
            };

            // Both public and non-public members are searched, so the lookup succeeds whichever
            // access the field has.
            portalSpawnCardField = typeof(PortalSpawner).GetField("portalSpawnCard", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            spawnMessageTokenField = typeof(PortalSpawner).GetField("spawnMessageToken", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

            On.RoR2.PortalSpawner.AttemptSpawnPortalServer += PortalSpawner_AttemptSpawnPortalServer;
            On.EntityStates.Missions.ProvidenceBossEncounter.EncounterFinished.OnEnter += EncounterFinished_OnEnter;
            On.RoR2.Run.AdvanceStage += Run_AdvanceStage;
            On.EntityStates.Interactables.MSObelisk.EndingGame.DoFinalAction += EndingGame_DoFinalAction;
            Stage.onServerStageBegin += OnServerStageBegin;
        }

        internal static bool IsActive()
        {
            // The config option, server status, a live run and the flag must all hold, so clients
            // never reroute, and turning the option off stops the rerouting even while the flag is
            // set.
            return WhereToDiePlugin.FinaleToObliteration.Value && NetworkServer.active && Run.instance && Run.instance.GetEventFlag(Flag);
        }

        /// <summary>Called where the run-ending Reincarnation is detected.</summary>
        internal static void Begin()
        {
            // Flags are only set on the server; on a client or without a run, the call does
            // nothing.
            if (!Run.instance || !NetworkServer.active)
            {
                return;
            }

            Run.instance.SetEventFlag(Flag);
        }

        static bool PortalSpawner_AttemptSpawnPortalServer(On.RoR2.PortalSpawner.orig_AttemptSpawnPortalServer orig, PortalSpawner self)
        {
            // Any missing piece falls back to the spawner's own behaviour, and only spawners in
            // the Threshold scene are redirected.
            if (!IsActive() || !obliterationPortal || PageFixes.CurrentSceneName() != PageFixes.ThresholdScene
                || portalSpawnCardField == null || spawnMessageTokenField == null)
            {
                return orig(self);
            }

            // The spawner's card and message are swapped only for this call.
            var originalPortalSpawnCard = portalSpawnCardField.GetValue(self);
            var originalSpawnMessageToken = spawnMessageTokenField.GetValue(self);

            portalSpawnCardField.SetValue(self, obliterationPortal);
            spawnMessageTokenField.SetValue(self, ObliterationPortalToken);

            try
            {
                // orig reads the swapped fields, so it spawns the Obliteration card and announces
                // ObliterationPortalToken. The finally block restores the original values even if
                // orig throws.
                bool didSpawn = orig(self);
                WhereToDiePlugin.Log.LogInfo($"Finale path: Obliteration portal instead of the way back (spawned={didSpawn}).");
                return didSpawn;
            }
            finally
            {
                portalSpawnCardField.SetValue(self, originalPortalSpawnCard);
                spawnMessageTokenField.SetValue(self, originalSpawnMessageToken);
            }
        }

        static void EncounterFinished_OnEnter(On.EntityStates.Missions.ProvidenceBossEncounter.EncounterFinished.orig_OnEnter orig, EncounterFinished self)
        {
            if (IsActive() && obliterationPortal)
            {
                // Setting teleporterCard before orig runs makes the state's own entry logic spawn
                // this card in place of its usual one.
                self.teleporterCard = obliterationPortal;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage() { baseToken = ObliterationPortalToken });
                WhereToDiePlugin.Log.LogInfo("Finale path: Obliteration portal instead of the final teleporter.");
            }

            orig(self);
        }

        static void Run_AdvanceStage(On.RoR2.Run.orig_AdvanceStage orig, Run self, SceneDef nextScene)
        {
            if (IsActive())
            {
                var current = PageFixes.CurrentSceneName();
                // A null nextScene gives an empty destination, which counts as neither Lucidity
                // nor Obliteration, so it is replaced too when leaving the Threshold or Lucidity.
                var destination = nextScene ? nextScene.cachedName : "";

                // Returning without calling orig drops the advance entirely, so the run stays in
                // Obliteration.
                if (current == ObliterationScene)
                {
                    WhereToDiePlugin.Log.LogInfo($"Finale path: blocked leaving Obliteration for '{destination}'.");
                    return;
                }

                if (current == PageFixes.ThresholdScene || current == PageFixes.LucidityScene)
                {
                    // Going from the Threshold to Lucidity is left alone. Any other destination,
                    // such as a normal stage, becomes Obliteration when its SceneDef is found;
                    // otherwise the original destination stands.
                    if (destination != PageFixes.LucidityScene && destination != ObliterationScene)
                    {
                        var obliterationScene = SceneCatalog.FindSceneDef(ObliterationScene);
                        if (obliterationScene)
                        {
                            WhereToDiePlugin.Log.LogInfo($"Finale path: '{destination}' replaced with Obliteration.");
                            nextScene = obliterationScene;
                        }
                    }
                }
            }

            orig(self, nextScene);
        }

        /// <summary>Ends the run as Obliteration, so Beads of Fealty don't lead
        /// to A Moment, Whole.</summary>
        static void EndingGame_DoFinalAction(On.EntityStates.Interactables.MSObelisk.EndingGame.orig_DoFinalAction orig, EndingGame self)
        {
            if (!IsActive())
            {
                orig(self);
                return;
            }

            WhereToDiePlugin.Log.LogInfo("Finale path: obliterated; Beads of Fealty don't lead to A Moment, Whole.");
            // orig is skipped, so the obelisk's own ending never runs, and the state machine is
            // parked in Idle.
            Run.instance.BeginGameOver(RoR2Content.GameEndings.ObliterationEnding);
            self.outer.SetNextState(new Idle());
        }

        /// <summary>Disables the N'tormat's sacrifice zones in Obliteration.</summary>
        static void OnServerStageBegin(Stage stage)
        {
            if (!IsActive() || PageFixes.CurrentSceneName() != ObliterationScene)
            {
                return;
            }

            // The loop runs once at stage start, so it covers the zones listed at that moment.
            foreach (var zone in CursedBookSacrificeZone.instanceList)
            {
                if (zone)
                {
                    zone.SetDisabled(true);
                }
            }
        }
    }
}
