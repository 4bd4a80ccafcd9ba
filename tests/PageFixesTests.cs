/*
 * Checks the plug-in's Page rules, each on a fresh host run. Picking up the N'tormat should grant
 * a Page and take the Page out of the Page-tier drops. A used Page should recharge on arrival in
 * champrush. A defeated Harvester should be reset on the next stage until ultima has been entered.
 * Each rule is also checked with its option off, and the grant also off the host.
 */
using RoR2;
using UnityEngine.Networking;
using Xunit;

namespace WhereToDie.Tests
{
    public class PageFixesTests
    {
        static readonly ItemDef Page = DLC4Content.Items.PageDie, Used = DLC4Content.Items.PageDieConsumed, Cooldown = DLC4Content.Items.PageDieCooldown;
        static readonly PickupIndex PageDrop = PickupCatalog.FindPickupIndex(Page.itemIndex);

        static int PickUpBook(CharacterMaster player)
        {
            // Grants the N'tormat key item the way a pickup does, then reports how many Pages the
            // player holds.
            var grant = new PickupDef.GrantContext { body = player.GetBody(), pickupIndex = PickupCatalog.FindPickupIndex(DLC4Content.KeyItems.CursedBook.keyItemIndex) };
            KeyItemDef.AttemptGrant(ref grant);
            return player.inventory.GetItemCountEffective(Page);
        }

        /// <summary>
        /// Pages, used Pages and the Page cooldown count, in that order.
        /// </summary>
        static (int, int, int) Pages(CharacterMaster player) =>
            (player.inventory.GetItemCountEffective(Page), player.inventory.GetItemCountEffective(Used), player.inventory.GetItemCountPermanent(Cooldown));

        [Fact]
        public void The_Ntormat_gives_the_page_which_leaves_the_page_drops()
        {
            var player = Host.NewRun("golemplains");
            Assert.Equal(1, PickUpBook(player));
            Assert.Equal(DLC4Content.KeyItems.CursedBook.keyItemIndex, player.inventory.keyItemIndex);
            // The Page-tier list is expected to hold only catalogue item 3, and the Special tier
            // list to be that same list.
            Assert.Equal(new[] { PickupCatalog.FindPickupIndex(ItemCatalog.allItemDefs[3].itemIndex) }, Run.instance.availablePageTierDropList);
            Assert.Equal(Run.instance.availablePageTierDropList, Run.instance.allAvailableTierDroplists[ItemTier.Special]);
        }

        [Fact]
        public void No_page_for_who_has_one_or_a_used_one_or_held_the_book_nor_with_the_option_off_or_off_the_host()
        {
            var player = Host.NewRun("golemplains");
            player.inventory.GiveItemPermanent(Page, 1);
            // A player who already has a Page still ends with one, not two.
            Assert.Equal(1, PickUpBook(player));

            player = GameHost.SpawnPlayer("Used", false);
            player.inventory.GiveItemPermanent(Used, 1);
            Assert.Equal(0, PickUpBook(player));

            player = GameHost.SpawnPlayer("Held", false);
            PickUpBook(player);
            // Having held the book once is enough to get no second Page, even after the first is
            // gone.
            player.inventory.RemoveItemPermanent(Page, 1);
            Assert.Equal(0, PickUpBook(player));

            WhereToDiePlugin.GivePageWithBook.Value = false;
            Assert.Equal(0, PickUpBook(GameHost.SpawnPlayer("Off", false)));

            WhereToDiePlugin.GivePageWithBook.Value = true;
            NetworkServer.Shutdown();
            // Off the host no Page is given, and the next NewRun listens again.
            Assert.Equal(0, PickUpBook(GameHost.SpawnPlayer("Client", false)));
        }

        [Fact]
        public void A_page_drop_list_of_the_page_alone_or_with_the_option_off_keeps_it()
        {
            Host.NewRun("golemplains");
            // Taking item 3 out of the Special tier for one rebuild leaves the Page as the list's
            // only entry, and that entry must stay rather than leave the list empty. The tier is
            // put back at once, because the catalogue is shared by later tests.
            ItemCatalog.allItemDefs[3].tier = ItemTier.NoTier;
            Run.instance.BuildDropTable();
            ItemCatalog.allItemDefs[3].tier = ItemTier.Special;
            Assert.Equal(new[] { PageDrop }, Run.instance.availablePageTierDropList);

            WhereToDiePlugin.GivePageWithBook.Value = false;
            Run.instance.BuildDropTable();
            Assert.Contains(PageDrop, Run.instance.availablePageTierDropList);
            Assert.Contains(PageDrop, Run.instance.allAvailableTierDroplists[ItemTier.Special]);
        }

        [Fact]
        public void Arriving_in_the_Threshold_recharges_a_used_page_and_clears_its_cooldown_unless_the_option_is_off()
        {
            var player = Host.NewRun("golemplains");
            player.inventory.GiveItemPermanent(Used, 1);
            player.inventory.GiveItemPermanent(Cooldown, 3);
            // champrush turns the used Page back into a Page and clears the cooldown of 3, giving
            // (1, 0, 0).
            Host.Go("champrush");
            Assert.Equal((1, 0, 0), Pages(player));

            player.inventory.GiveItemPermanent(Cooldown, 3);
            // On any other stage a fresh cooldown of 3 stays.
            Host.Go("golemplains");
            Assert.Equal((1, 0, 3), Pages(player));

            player = Host.NewRun("golemplains");
            player.inventory.GiveItemPermanent(Used, 1);
            WhereToDiePlugin.RefreshPageInThreshold.Value = false;
            Host.Go("champrush");
            Assert.Equal((0, 1, 0), Pages(player));
        }

        static bool[] HarvesterState()
        {
            var progression = DLC4ProgressionController.instance;
            return new[] { Run.instance.GetEventFlag("ReaperBossDefeated"), progression.NetworkreaperBossDefeated,
                progression.catastropheProvider.NetworkhasSpawnedMajorCatastrophe, progression.catastropheProvider.NetworkshouldDoMajorCatastrophe };
        }

        static void DefeatHarvester()
        {
            var progression = DLC4ProgressionController.instance;
            Run.instance.SetEventFlag("ReaperBossDefeated");
            // Sets the run's event flag, the controller's flag and both catastrophe flags, which
            // are the four values HarvesterState reads.
            progression.NetworkreaperBossDefeated = progression.catastropheProvider.NetworkhasSpawnedMajorCatastrophe = progression.catastropheProvider.NetworkshouldDoMajorCatastrophe = true;
        }

        [Fact]
        public void A_defeated_Harvester_is_reset_on_the_next_stage_until_Lucidity_is_entered()
        {
            Host.NewRun("golemplains");
            DefeatHarvester();
            Host.Go("golemplains");
            Assert.Equal(new[] { false, false, false, false }, HarvesterState());

            Host.Go("ultima");
            // Entering ultima sets the Lucidity flag, and after that a defeated Harvester stays
            // defeated.
            Assert.True(Run.instance.GetEventFlag(PageFixes.LucidityEnteredFlag));
            DefeatHarvester();
            Host.Go("golemplains");
            Assert.Equal(new[] { true, true, true, true }, HarvesterState());
        }

        [Fact]
        public void A_defeated_Harvester_stays_with_the_option_off_or_Lucidity_completed()
        {
            Host.NewRun("golemplains");
            WhereToDiePlugin.ThresholdReentry.Value = false;
            DefeatHarvester();
            Host.Go("golemplains");
            Assert.Equal(new[] { true, true, true, true }, HarvesterState());

            Host.NewRun("golemplains");
            // With ULTIMA_COMPLETED set, only the controller's flag is set, and it is expected to
            // survive the stage change.
            Run.instance.SetEventFlag("ULTIMA_COMPLETED");
            DLC4ProgressionController.instance.NetworkreaperBossDefeated = true;
            Host.Go("golemplains");
            Assert.True(DLC4ProgressionController.instance.NetworkreaperBossDefeated);
        }
    }
}
