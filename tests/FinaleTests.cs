/*
 * Checks the finale paths the plug-in adds, each test on its own host run. Once the Moon's escape
 * begins, a sacrifice zone should appear on the rescue ship's roof. When the Planetarium's outro
 * portal opens, a zone should form around it. With FinalePath.Flag set, portals and stage changes
 * should steer the run to the obelisk and Obliteration. Scenes are built by hand from bare game
 * objects, and private fields are filled through Host.Set. Each option is also switched off once
 * to show the game's own way stays.
 */
using EntityStates;
using EntityStates.Interactables.MSObelisk;
using EntityStates.Missions.ProvidenceBossEncounter;
using RoR2;
using RoR2.Items;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;

namespace WhereToDie.Tests
{
    public class FinaleTests
    {
        /// <summary>
        /// The hull renderer spans 0 to 20 m in height, and the particle renderer has far larger
        /// bounds. A cloud collider on the same layer 11 is left unparented to the ship. When
        /// collider is true, a roof box adds a top at 15 + 1 = 16 m.
        /// </summary>
        static GameObject Ship(bool collider = true)
        {
            var ship = new GameObject("RescueshipMoon");
            var hull = new GameObject("Hull");
            hull.transform.parent = ship.transform;
            hull.AddComponent<Renderer>().localBounds = new Bounds(new Vector3(0f, 10f, 0f), new Vector3(40f, 20f, 60f));
            hull.AddComponent<ParticleSystemRenderer>().localBounds = new Bounds(Vector3.zero, Vector3.one * 500f);
            new GameObject("Cloud") { layer = 11 }.AddComponent<BoxCollider>().center = new Vector3(0f, 30f, 0f);
            if (collider)
            {
                var roof = new GameObject("Roof") { layer = 11 };
                roof.transform.parent = ship.transform;
                var box = roof.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, 15f, 0f);
                box.size = new Vector3(30f, 2f, 50f);
            }
            return ship;
        }

        static CustomZone Escape()
        {
            new GameObject("Escape").AddComponent<EscapeSequenceController>().BeginEscapeSequence();
            // Unity's bool conversion skips objects without a CustomZone, so this gives the first
            // zone that has one, or null.
            return CursedBookSacrificeZone.instanceList.Select(z => z.GetComponent<CustomZone>()).FirstOrDefault(z => z);
        }

        static void EnterWithAZone(string scene)
        {
            // The handler adds a sphere zone at the origin as the next scene loads, so the stage
            // being entered has a sacrifice zone to check. Removing it afterwards leaves later
            // scene loads in other tests unchanged.
            void AddZone(Scene loaded, LoadSceneMode mode) => Host.Zone<SphereZone>(Vector3.zero);
            SceneManager.sceneLoaded += AddZone;
            Host.Go(scene);
            SceneManager.sceneLoaded -= AddZone;
        }

        [Fact]
        public void The_escape_opens_a_zone_on_the_roof_whose_ritual_leads_through_the_Threshold_to_Obliteration()
        {
            var player = Host.NewRun("moon2");
            Ship();
            var zone = Escape();
            // The centre is expected on the roof's top at 16 m, not on the cloud at 30 m, which is
            // not part of the ship.
            Assert.Equal((new Vector3(0f, 16f, 0f), 13f), (zone.Center, zone.floorY));
            Assert.Equal(18f, zone.radius, 3);

            player.inventory.GiveItemPermanent(DLC4Content.Items.PageDie, 1);
            var body = player.GetBody();
            // 17 m out horizontally is inside the 18 m radius, and 30 m high is above the 13 m
            // floor.
            body.transform.position = new Vector3(17f, 30f, 0f);
            body.AddBuff(DLC4Content.Buffs.CursedBookReadyForSacrifice);
            Assert.True(body.GetComponent<CursedBookBodyBehavior>().PerformSacrifice());
            Assert.Contains("Found a way to escape the Moon", Chat.log.Last());
            Assert.Equal("champrush", PageFixes.CurrentSceneName());

            // The next stage is expected to be mysteryspace, whatever stage is asked for, with its
            // sacrifice zone switched off.
            EnterWithAZone("golemplains");
            Assert.Equal("mysteryspace", PageFixes.CurrentSceneName());
            Assert.False(CursedBookSacrificeZone.instanceList.Single().enabled);
        }

        [Fact]
        public void The_roof_counts_above_its_floor_by_horizontal_distance_and_falls_back_to_the_bounds_top()
        {
            Host.NewRun("moon2");
            // Without the roof, the centre is expected on the hull renderer's top at 20 m, not on
            // the particle renderer's 250 m top.
            Ship(collider: false);
            var zone = Escape();
            Assert.Equal(20f, zone.Center.y);
            // A point 70 m above and 17 m out counts. A point straight under the centre at 16 m
            // does not, nor does one 19 m out at the centre's height.
            Assert.Equal(new[] { true, false, false }, new[] { new Vector3(0f, 90f, 17f), new Vector3(0f, 16f, 0f), new Vector3(19f, 20f, 0f) }.Select(zone.IsInBounds));
        }

        [Fact]
        public void No_roof_zone_with_the_option_off_off_the_host_elsewhere_after_Lucidity_without_the_Threshold_or_a_ship()
        {
            // Each case breaks one condition: the option, being the host, the Moon stage, Lucidity
            // not yet entered, the enabled expansions, a ship with nothing to measure, and having
            // any ship at all.
            var cases = new (string, System.Action)[]
            {
                ("moon2", () => { Ship(); WhereToDiePlugin.RocketshipRoof.Value = false; }),
                ("moon2", () => { Ship(); NetworkServer.Shutdown(); }),
                ("golemplains", () => Ship()),
                ("moon2", () => { Ship(); Run.instance.SetEventFlag(PageFixes.LucidityEnteredFlag); }),
                ("moon2", () => { Ship(); Run.instance.enabledExpansions.Clear(); }),
                ("moon2", () => new GameObject("RescueshipMoon")),
                ("moon2", () => { }),
            };
            foreach (var (scene, setUp) in cases)
            {
                Host.NewRun(scene);
                setUp();
                Assert.Null(Escape());
            }
        }

        [Fact]
        public void The_outro_portal_opens_a_tube_over_the_final_donut_or_150_m_around_the_crab()
        {
            Host.NewRun("voidraid");
            var donut = new GameObject("Donut");
            var floor = new GameObject("Floor") { layer = 11 };
            floor.transform.parent = donut.transform;
            floor.AddComponent<BoxCollider>().size = new Vector3(100f, 2f, 80f);
            var gauntlet = new GameObject("Gauntlet").AddComponent<VoidRaidGauntletController>();
            var crab = new GameObject("Crab").transform;
            crab.position = new Vector3(5f, 5f, 5f);
            // currentDonut is private, so the donut and the crab are handed over by reflection.
            Host.Set(gauntlet, "currentDonut", new VoidRaidGauntletController.DonutInfo { root = donut, crabPosition = crab });
            gauntlet.SpawnOutroPortal();
            var zone = CursedBookSacrificeZone.instanceList[0].GetComponent<CustomZone>();
            // The expected 50 m around the origin is half of the solid floor's 100 m side.
            Assert.Equal((Vector3.zero, 50f), (zone.Center, zone.radius));
            // A point 500 m below and 49 m out still counts, because the tube is expected to have
            // no floor.
            Assert.True(zone.IsInBounds(new Vector3(0f, -500f, 49f)));

            // As a trigger the floor box no longer counts as ground, so the zone should fall back
            // to 150 m around the crab.
            floor.GetComponent<BoxCollider>().isTrigger = true;
            gauntlet.SpawnOutroPortal();
            zone = CursedBookSacrificeZone.instanceList[0].GetComponent<CustomZone>();
            Assert.Equal((crab.position, 150f), (zone.Center, zone.radius));

            WhereToDiePlugin.PlanetariumFinale.Value = false;
            gauntlet.SpawnOutroPortal();
            // The two zones from the earlier calls remain, and with the option off the third call
            // adds none.
            Assert.Equal(2, CursedBookSacrificeZone.instanceList.Count);
        }

        static InteractableSpawnCard Card(string name) => new InteractableSpawnCard { name = "isc" + name, prefab = new GameObject(name) { asset = true } };

        static EntityState Enter(EntityState state)
        {
            // SetNextState enters the state at once here, so its hooked OnEnter has run before the
            // state is returned.
            new GameObject("Machine").AddComponent<EntityStateMachine>().SetNextState(state);
            return state;
        }

        [Fact]
        public void After_the_finale_the_Threshold_and_Lucidity_offer_Obliteration_which_has_no_way_back()
        {
            Host.NewRun("champrush");
            // With the flag set, the champrush spawner is expected to open PortalMS instead of its
            // own card, and to announce PortalMS.
            Run.instance.SetEventFlag(FinalePath.Flag);
            var spawner = new GameObject("Spawner").AddComponent<PortalSpawner>();
            Host.Set(spawner, "portalSpawnCard", Card("Exit"));
            Host.Set(spawner, "spawnMessageToken", "PORTAL_EXIT");
            Assert.True(spawner.AttemptSpawnPortalServer());
            Assert.True(GameObject.Find("PortalMS(Clone)") && !GameObject.Find("Exit(Clone)"));
            Assert.Equal("PORTAL_MS_OPEN", Chat.log.Last());

            Run.instance.ResetEventFlag(FinalePath.Flag);
            Assert.True(spawner.AttemptSpawnPortalServer());
            Assert.True(GameObject.Find("Exit(Clone)"));
            Assert.Equal("PORTAL_EXIT", Chat.log.Last());

            Run.instance.SetEventFlag(FinalePath.Flag);
            // In ultima, the finished encounter likewise gives PortalMS in place of its
            // teleporter.
            Host.Go("ultima");
            Enter(new EncounterFinished { teleporterCard = Card("Teleporter") });
            Assert.True(GameObject.Find("PortalMS(Clone)") && !GameObject.Find("Teleporter(Clone)"));
            Assert.Equal("PORTAL_MS_OPEN", Chat.log.Last());

            // Both limbo and an ordinary stage are sent to mysteryspace while the flag is on.
            Host.Go("limbo");
            Assert.Equal("mysteryspace", PageFixes.CurrentSceneName());
            Host.Go("golemplains");
            Assert.Equal("mysteryspace", PageFixes.CurrentSceneName());
            var obelisk = (EndingGame)Enter(new EndingGame());
            // The obelisk is expected to end the run with Obliteration rather than go to limbo,
            // leaving its machine in Idle.
            obelisk.DoFinalAction();
            Assert.Same(RoR2Content.GameEndings.ObliterationEnding, Run.instance.gameOverEnding);
            Assert.IsType<Idle>(obelisk.outer.state);
        }

        [Fact]
        public void With_the_option_off_the_finale_flag_leaves_every_way_as_it_is()
        {
            Host.NewRun("champrush");
            Run.instance.SetEventFlag(FinalePath.Flag);
            // With the option off the flag changes nothing. The teleporter spawns, mysteryspace's
            // zone stays on, and the obelisk goes to limbo with no ending.
            WhereToDiePlugin.FinaleToObliteration.Value = false;
            Enter(new EncounterFinished { teleporterCard = Card("Teleporter") });
            Assert.True(GameObject.Find("Teleporter(Clone)"));
            EnterWithAZone("mysteryspace");
            Assert.True(CursedBookSacrificeZone.instanceList.Single().enabled);
            ((EndingGame)Enter(new EndingGame())).DoFinalAction();
            Assert.Equal("limbo", PageFixes.CurrentSceneName());
            Assert.Null(Run.instance.gameOverEnding);
        }
    }
}
