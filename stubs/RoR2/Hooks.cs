// Stand-in for MMHOOK_RoR2 (MonoMod's On.* hooks): each game method runs its hooks, the last added outermost, around its orig.
using System;

namespace On
{
    internal static class HookChain
    {
        /// <summary>
        /// Builds the chain again on every call from the hooks subscribed at that moment, in order,
        /// so each later hook wraps the earlier ones; MonoMod instead detours the game method once
        /// as each hook is added. With hooks A then B, B runs first and its orig is A, whose orig
        /// is the game's body.
        /// </summary>
        internal static TOrig Wrap<THook, TOrig>(THook hooks, TOrig orig, Func<THook, TOrig, TOrig> wrap) where THook : Delegate
        {
            foreach (var hook in hooks?.GetInvocationList() ?? new Delegate[0])
            {
                orig = wrap((THook)hook, orig);
            }
            return orig;
        }
    }
}

namespace On.RoR2
{
    using global::RoR2;

    public static class Run
    {
        public delegate void orig_AdvanceStage(global::RoR2.Run self, SceneDef nextScene);
        public delegate void hook_AdvanceStage(orig_AdvanceStage orig, global::RoR2.Run self, SceneDef nextScene);
        public static event hook_AdvanceStage AdvanceStage;
        internal static orig_AdvanceStage ChainAdvanceStage(orig_AdvanceStage orig) => HookChain.Wrap(AdvanceStage, orig, (h, o) => (s, n) => h(o, s, n));

        public delegate void orig_BuildDropTable(global::RoR2.Run self);
        public delegate void hook_BuildDropTable(orig_BuildDropTable orig, global::RoR2.Run self);
        public static event hook_BuildDropTable BuildDropTable;
        internal static orig_BuildDropTable ChainBuildDropTable(orig_BuildDropTable orig) => HookChain.Wrap(BuildDropTable, orig, (h, o) => s => h(o, s));
    }

    public static class KeyItemDef
    {
        public delegate void orig_AttemptGrant(ref PickupDef.GrantContext context);
        public delegate void hook_AttemptGrant(orig_AttemptGrant orig, ref PickupDef.GrantContext context);
        public static event hook_AttemptGrant AttemptGrant;
        internal static orig_AttemptGrant Chain(orig_AttemptGrant orig) => HookChain.Wrap(AttemptGrant, orig, (h, o) => (ref PickupDef.GrantContext c) => h(o, ref c));
    }

    public static class PortalSpawner
    {
        public delegate bool orig_AttemptSpawnPortalServer(global::RoR2.PortalSpawner self);
        public delegate bool hook_AttemptSpawnPortalServer(orig_AttemptSpawnPortalServer orig, global::RoR2.PortalSpawner self);
        public static event hook_AttemptSpawnPortalServer AttemptSpawnPortalServer;
        internal static orig_AttemptSpawnPortalServer Chain(orig_AttemptSpawnPortalServer orig) => HookChain.Wrap(AttemptSpawnPortalServer, orig, (h, o) => s => h(o, s));
    }

    public static class EscapeSequenceController
    {
        public delegate void orig_BeginEscapeSequence(global::RoR2.EscapeSequenceController self);
        public delegate void hook_BeginEscapeSequence(orig_BeginEscapeSequence orig, global::RoR2.EscapeSequenceController self);
        public static event hook_BeginEscapeSequence BeginEscapeSequence;
        internal static orig_BeginEscapeSequence Chain(orig_BeginEscapeSequence orig) => HookChain.Wrap(BeginEscapeSequence, orig, (h, o) => s => h(o, s));
    }

    public static class VoidRaidGauntletController
    {
        public delegate void orig_SpawnOutroPortal(global::RoR2.VoidRaidGauntletController self);
        public delegate void hook_SpawnOutroPortal(orig_SpawnOutroPortal orig, global::RoR2.VoidRaidGauntletController self);
        public static event hook_SpawnOutroPortal SpawnOutroPortal;
        internal static orig_SpawnOutroPortal Chain(orig_SpawnOutroPortal orig) => HookChain.Wrap(SpawnOutroPortal, orig, (h, o) => s => h(o, s));
    }
}

namespace On.RoR2.UI
{
    public static class CursedBookSpellSlotIcon
    {
        public delegate void orig_Update(global::RoR2.UI.CursedBookSpellSlotIcon self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.UI.CursedBookSpellSlotIcon self);
        public static event hook_Update Update;
        internal static orig_Update Chain(orig_Update orig) => HookChain.Wrap(Update, orig, (h, o) => s => h(o, s));
    }
}

namespace On.EntityStates.Missions.ProvidenceBossEncounter
{
    public static class EncounterFinished
    {
        public delegate void orig_OnEnter(global::EntityStates.Missions.ProvidenceBossEncounter.EncounterFinished self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Missions.ProvidenceBossEncounter.EncounterFinished self);
        public static event hook_OnEnter OnEnter;
        internal static orig_OnEnter Chain(orig_OnEnter orig) => HookChain.Wrap(OnEnter, orig, (h, o) => s => h(o, s));
    }
}

namespace On.EntityStates.Interactables.MSObelisk
{
    public static class EndingGame
    {
        public delegate void orig_DoFinalAction(global::EntityStates.Interactables.MSObelisk.EndingGame self);
        public delegate void hook_DoFinalAction(orig_DoFinalAction orig, global::EntityStates.Interactables.MSObelisk.EndingGame self);
        public static event hook_DoFinalAction DoFinalAction;
        internal static orig_DoFinalAction Chain(orig_DoFinalAction orig) => HookChain.Wrap(DoFinalAction, orig, (h, o) => s => h(o, s));
    }
}
