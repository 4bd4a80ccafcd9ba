/*
 * Makes server-side changes around the Page of Reincarnation through hooks installed in Init. With
 * the GivePageWithBook option on, picking up the N'tormat key item grants the page, and the page
 * is removed from the page drop lists when the drop table is built. At each server stage start,
 * the code does one of three things. Entering Terminal Lucidity records a flag, arriving in the
 * Soulbound Threshold recharges used pages, and any other scene clears the Anima Harvester defeat
 * until Lucidity has been entered. The event flags it reads and writes live on the current run
 * instance, and CurrentSceneName is also used by FinalePath.
 */
using RoR2;
using UnityEngine.Networking;

namespace WhereToDie
{
    /// <summary>
    /// Fixes around the Page of Reincarnation that live outside the "is it
    /// safe here" question: where it is bestowed and which scenes it can be
    /// used in.
    /// </summary>
    internal static class PageFixes
    {
        /// <summary>
        /// Compared against SceneDef.cachedName as returned by CurrentSceneName.
        /// </summary>
        internal const string ThresholdScene = "champrush";
        internal const string LucidityScene = "ultima";

        /// <summary>
        /// Set when the team walks into Terminal Lucidity.
        /// </summary>
        internal const string LucidityEnteredFlag = "WhereToDie_UltimaEntered";

        /// <summary>Never set by this mod.</summary>
        private const string LucidityCompletedFlag = "ULTIMA_COMPLETED";

        private const string ReaperDefeatedFlag = "ReaperBossDefeated";

        internal static void Init()
        {
            On.RoR2.KeyItemDef.AttemptGrant += KeyItemDef_AttemptGrant;
            On.RoR2.Run.BuildDropTable += Run_BuildDropTable;
            Stage.onServerStageBegin += OnServerStageBegin;
        }

        /// <summary>
        /// Either flag counts. Once this returns true, AllowThresholdReentry stops resetting the
        /// Harvester defeat for the rest of the run.
        /// </summary>
        internal static bool HasEnteredLucidity()
        {
            var run = Run.instance;
            return run && (run.GetEventFlag(LucidityEnteredFlag) || run.GetEventFlag(LucidityCompletedFlag));
        }

        internal static string CurrentSceneName()
        {
            var scene = SceneCatalog.GetSceneDefForCurrentScene();
            // Returns an empty string when no SceneDef matches, so comparisons against the scene
            // constants simply fail.
            return scene ? scene.cachedName : "";
        }

        /// <summary>Picking up the N'tormat also gives the Page of Reincarnation
        /// to a player who has neither the page nor a used one.</summary>
        static void KeyItemDef_AttemptGrant(On.RoR2.KeyItemDef.orig_AttemptGrant orig, ref PickupDef.GrantContext context)
        {
            var inventory = context.body ? context.body.inventory : null;
            // Captured before orig so that the check below can tell a fresh N'tormat grant from a
            // book that was already held.
            var keyItemBefore = inventory ? inventory.keyItemIndex : KeyItemIndex.None;

            orig(ref context);

            var cursedBook = DLC4Content.KeyItems.CursedBook;
            // The page is granted only on the server, with the option on, and only when this grant
            // turned the key item into the N'tormat. For example, a body that already held the
            // N'tormat before the pickup gets nothing.
            if (!NetworkServer.active || !WhereToDiePlugin.GivePageWithBook.Value ||
                !inventory || !cursedBook || keyItemBefore == cursedBook.keyItemIndex ||
                inventory.keyItemIndex != cursedBook.keyItemIndex)
            {
                return;
            }

            var master = context.body.master;
            // Bodies without a player controller are skipped.
            if (!master || !master.playerCharacterMasterController)
            {
                return;
            }

            // Holding either a page or a consumed page blocks the grant, so a player who has
            // already used theirs isn't given a fresh one.
            if (inventory.GetItemCountEffective(DLC4Content.Items.PageDie) > 0 ||
                inventory.GetItemCountEffective(DLC4Content.Items.PageDieConsumed) > 0)
            {
                return;
            }

            inventory.GiveItemPermanent(DLC4Content.Items.PageDie, 1);
            WhereToDiePlugin.Log.LogInfo($"Gave the Page of Reincarnation to {master.playerCharacterMasterController.GetDisplayName()} with the N'tormat.");
        }

        /// <summary>The page comes with the N'tormat, so it is taken out of the
        /// page drops.</summary>
        static void Run_BuildDropTable(On.RoR2.Run.orig_BuildDropTable orig, Run self)
        {
            orig(self);

            if (!WhereToDiePlugin.GivePageWithBook.Value || !DLC4Content.Items.PageDie)
            {
                return;
            }

            // The page drop list is never emptied.
            var pageDrop = PickupCatalog.FindPickupIndex(DLC4Content.Items.PageDie.itemIndex);
            // With the page present, a Count of 1 or less means the page is the only entry, so it
            // stays. With two entries, the page is removed and one entry remains.
            if (!self.availablePageTierDropList.Contains(pageDrop) || self.availablePageTierDropList.Count <= 1)
            {
                return;
            }

            self.availablePageTierDropList.Remove(pageDrop);
            // The pickup is also taken out of the Special tier's list when the run has one.
            if (self.allAvailableTierDroplists.TryGetValue(ItemTier.Special, out var pageTierDrops))
            {
                pageTierDrops.Remove(pageDrop);
            }

            WhereToDiePlugin.Log.LogInfo("The Page of Reincarnation comes with the N'tormat; removed it from the page drops.");
        }

        static void OnServerStageBegin(Stage stage)
        {
            if (!NetworkServer.active || !Run.instance)
            {
                return;
            }

            // Exactly one branch runs per stage: Lucidity only sets its flag, the Threshold only
            // recharges, and every other scene tries the reentry reset.
            switch (CurrentSceneName())
            {
                case LucidityScene:
                    Run.instance.SetEventFlag(LucidityEnteredFlag);
                    break;
                case ThresholdScene:
                    if (WhereToDiePlugin.RefreshPageInThreshold.Value)
                    {
                        RefreshReincarnation();
                    }
                    break;
                default:
                    if (WhereToDiePlugin.ThresholdReentry.Value)
                    {
                        AllowThresholdReentry();
                    }
                    break;
            }
        }

        /// <summary>Recharges a used Page of Reincarnation and clears its
        /// cooldown.</summary>
        static void RefreshReincarnation()
        {
            // Without the Die spell definition there is nothing to recharge.
            var death = DLC4Content.CursedBookSpells.Die;
            if (!death)
            {
                return;
            }

            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                var inventory = pcmc && pcmc.master ? pcmc.master.inventory : null;
                if (!inventory)
                {
                    continue;
                }

                if (death.cooldownItemDef)
                {
                    // All permanent cooldown stacks are removed in one call, and a count of zero
                    // skips the removal.
                    int cooldownCount = inventory.GetItemCountPermanent(death.cooldownItemDef);
                    if (cooldownCount > 0)
                    {
                        inventory.RemoveItemPermanent(death.cooldownItemDef, cooldownCount);
                    }
                }

                // When consumed pages are present, TryTransform converts the consumed item back
                // into the usable one, with maxToTransform set to int.MaxValue. For example, two
                // consumed pages become two usable pages.
                if (inventory.GetItemCountEffective(death.consumedItemDef) > 0)
                {
                    var transform = new Inventory.ItemTransformation
                    {
                        originalItemIndex = death.consumedItemDef.itemIndex,
                        newItemIndex = death.itemDef.itemIndex,
                        maxToTransform = int.MaxValue,
                        transformationType = default,
                    };
                    if (transform.TryTransform(inventory, out _))
                    {
                        WhereToDiePlugin.Log.LogInfo($"Recharged the Page of Reincarnation of {pcmc.GetDisplayName()} in the Soulbound Threshold.");
                    }
                }
            }
        }

        /// <summary>The Anima Harvester is defeated: the run's flag, or the
        /// progression controller's state.</summary>
        internal static bool HarvesterDefeated()
        {
            var progression = DLC4ProgressionController.instance;
            // Either source counts as defeated: the run flag, or the controller's
            // ReaperBossDefeated when a controller exists.
            return Run.instance.GetEventFlag(ReaperDefeatedFlag) || (progression && progression.ReaperBossDefeated);
        }

        /// <summary>Once the Anima Harvester is defeated, a flag keeps the
        /// Soulbound Threshold closed. Until Terminal Lucidity is entered, the
        /// flag is reset so the Threshold can be reached again.</summary>
        static void AllowThresholdReentry()
        {
            var run = Run.instance;
            // Once Lucidity has been entered, the reset never happens again in this run.
            if (HasEnteredLucidity())
            {
                return;
            }

            var progression = DLC4ProgressionController.instance;
            if (!HarvesterDefeated())
            {
                return;
            }

            // The run flag and the networked controller state are both cleared because
            // HarvesterDefeated treats either one as a defeat. The catastrophe provider's two
            // networked flags are reset as well.
            run.ResetEventFlag(ReaperDefeatedFlag);
            if (progression)
            {
                progression.NetworkreaperBossDefeated = false;

                var catastrophe = progression.catastropheProvider;
                if (catastrophe)
                {
                    catastrophe.NetworkhasSpawnedMajorCatastrophe = false;
                    catastrophe.NetworkshouldDoMajorCatastrophe = false;
                }
            }

            WhereToDiePlugin.Log.LogInfo("Terminal Lucidity not entered yet: the Soulbound Threshold can be entered again.");
        }

        internal static string StatusText()
        {
            if (!NetworkServer.active || !Run.instance)
            {
                return "";
            }

            var progression = DLC4ProgressionController.instance;
            return $"scene={CurrentSceneName()} lucidityEntered={HasEnteredLucidity()} " +
                $"reaperDefeated={(progression ? progression.ReaperBossDefeated : Run.instance.GetEventFlag(ReaperDefeatedFlag))}";
        }
    }
}
