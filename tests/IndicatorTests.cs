/*
 * Checks the two indicators drawn from the Reincarnation markers: the greyed, gradient-coloured
 * Page icon on the HUD and the auroras over each marker. Icons are built by hand, with their
 * private spell slot set through Host.Set. Host.Step drives the frames, so the host can send its
 * markers and the indicators can react.
 */
using RoR2;
using RoR2.Items;
using RoR2.Navigation;
using RoR2.UI;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Xunit;

namespace WhereToDie.Tests
{
    public class IndicatorTests
    {
        static readonly ItemDef Page = DLC4Content.Items.PageDie;
        static readonly BuffDef Ready = DLC4Content.Buffs.CursedBookReadyForSacrifice;

        static CursedBookSpellSlotIcon Icon(CharacterMaster player, CursedBookSpellDef spell)
        {
            var texture = new Texture2D(2, 1);
            // The two pixels have alphas 1 and 0.5, so the test can check that the colour turns
            // grey while each alpha is kept.
            texture.SetPixels(new[] { new Color(0.2f, 0.4f, 0.1f), new Color(0.5f, 0.1f, 0.3f, 0.5f) });
            var hud = new GameObject("SpellSlotIcon");
            hud.AddComponent<Image>().sprite = Sprite.Create(texture, new Rect(0f, 0f, 2f, 1f), 0.5f * Vector2.one);
            var icon = hud.AddComponent<CursedBookSpellSlotIcon>();
            Host.Set(icon, "spellSlot", new CursedBookBodyBehavior.SpellSlot(player.GetBody().GetComponent<CursedBookBodyBehavior>(), spell));
            return icon;
        }

        /// <summary>
        /// Reads the vertex colour at the icon's bottom edge, y = 0, and at its top edge, y = 1.
        /// </summary>
        static Color32[] Gradient(Image image) => new[] { 0f, 1f }.Select(y => image.vertices.First(v => v.position.y == y).color).ToArray();

        [Fact]
        public void A_ready_page_icon_turns_grey_under_a_green_to_yellow_or_to_red_gradient()
        {
            var player = Host.NewRun("golemplains");
            player.inventory.GiveItemPermanent(Page, 1);
            player.GetBody().AddBuff(Ready);
            var image = Icon(player, DLC4Content.CursedBookSpells.Die).GetComponent<Image>();
            // golemplains is a normal stage, so for its first 30 seconds the stage-wide marker
            // covers the player wherever they stand.
            Host.Step();
            var pixels = image.sprite.texture.GetPixels();
            Assert.All(pixels, p => Assert.True(p.r == p.g && p.g == p.b));
            Assert.Equal(new[] { (0.8, 1f), (1.0, 0.5f) }, pixels.Select(p => (System.Math.Round(p.r, 3), p.a)));
            Assert.Equal(new Color32[] { PageIconGradient.Green, PageIconGradient.Yellow }, Gradient(image));

            // With the Harvester's flag set the marker should turn deadly, and the top of the
            // gradient from yellow to red.
            Run.instance.SetEventFlag("ReaperBossDefeated");
            Host.Step();
            Assert.Equal(new Color32[] { PageIconGradient.Green, PageIconGradient.Red }, Gradient(image));
        }

        [Fact]
        public void The_icon_is_left_alone_unless_ready_unused_the_die_spell_and_the_option_on_and_unknown_reads_as_deadly()
        {
            // No zone is placed in this run, yet Dies is expected to be true, since an unknown
            // place reads as deadly.
            var player = Host.NewRun("voidraid");
            var body = player.GetBody();
            var icon = Icon(player, DLC4Content.CursedBookSpells.Die);
            var other = Icon(player, new CursedBookSpellDef { spellIndex = 1, itemDef = Page });
            foreach (var leaveAlone in new System.Action[] { () => body.RemoveBuff(Ready), () => player.inventory.RemoveItemPermanent(Page, 1), () => WhereToDiePlugin.PageIconHighlight.Value = false })
            {
                body.AddBuff(Ready);
                // Tops the Page up to exactly one: it adds one after a removal and none otherwise.
                player.inventory.GiveItemPermanent(Page, 1 - player.inventory.GetItemCountEffective(Page));
                WhereToDiePlugin.PageIconHighlight.Value = true;
                Host.Step();
                Assert.True(icon.GetComponent<PageIconGradient>().Dies);

                leaveAlone();
                Host.Step();
                Assert.Null(icon.GetComponent<PageIconGradient>().Dies);
                Assert.All(icon.GetComponent<Image>().vertices, v => Assert.Equal(new Color32(255, 255, 255, 255), v.color));
            }
            // The slot with spell index 1 never gets a gradient component.
            Assert.Null(other.GetComponent<PageIconGradient>());
        }

        static AuroraFader[] Auroras() => Object.FindObjectsOfType<AuroraFader>();

        [Fact]
        public void An_aurora_stands_over_each_marker_red_where_the_ritual_kills_and_fades_out_when_not_wanted()
        {
            var player = Host.NewRun("voidraid");
            player.inventory.GiveItemPermanent(Page, 1);
            Host.Zone<SphereZone>(new Vector3(10f, 0f, 0f)).radius = 16.4f;
            Host.Step(2);
            var aurora = Auroras().Single().GetComponent<ParticleSystem>();
            // One aurora should stand 3 m above the centre of the zone placed 10 m along x.
            Assert.Equal((new Vector3(10f, 3f, 0f), 2f), (aurora.transform.position, aurora.transform.localScale.x));
            Assert.True(aurora.main.loop && aurora.isPlaying);

            Run.instance.SetEventFlag("ReaperBossDefeated");
            Host.Step(2);
            var red = Auroras().Last().GetComponent<ParticleSystemRenderer>();
            var tint = Shader.PropertyToID("_TintColor");
            var prefab = ((GameObject)Addressables.catalog["RoR2/DLC4/HallowingShrineBase.prefab"]).GetComponentsInChildren<ParticleSystemRenderer>()[0];
            Assert.True(red.GetComponent<ParticleSystem>().main.startColor.color.g < 0.2f);
            // The shrine prefab's shared tint keeps its red 0.8 and green 0.6, while the red
            // aurora's own material copy has green under 0.2.
            Assert.Equal((0.8f, 0.6f), (prefab.sharedMaterials[0].GetColor(tint).r, prefab.sharedMaterials[0].GetColor(tint).g));
            Assert.True(red.materials[0].GetColor(tint).g < 0.2f);
            Assert.All(((Texture2D)red.materials[0].GetTexture("_RemapTex")).GetPixels(), p => Assert.True(p.r > 4f * p.b));

            // After 100 frames, about 1.7 seconds, the first aurora has faded out and only the red
            // one is left.
            Host.Step(100);
            Assert.Same(red, Auroras().Single().GetComponent<ParticleSystemRenderer>());
            player.inventory.RemoveItemPermanent(Page, 1);
            Host.Step(100);
            Assert.Empty(Auroras());
        }

        [Fact]
        public void A_stage_wide_marker_spreads_up_to_nine_auroras_over_the_ground_nodes_or_one_without_them_and_none_with_the_option_off()
        {
            var player = Host.NewRun("golemplains");
            player.inventory.GiveItemPermanent(Page, 1);
            Host.Step();
            // Without ground nodes, the stage-wide marker gets one aurora at the origin.
            Assert.Equal(new Vector3(0f, 3.75f, 0f), Auroras().Single().transform.position);

            var nodes = new NodeGraph();
            // The 24 nodes lie in two rows, y 0 and 1, each of twelve columns 220 m apart,
            // spanning 0 to 2420 m along x.
            nodes.nodePositions.AddRange(Enumerable.Range(0, 24).Select(i => new Vector3(i % 12 * 220f, i / 12, 0f)));
            new GameObject("SceneInfo").AddComponent<SceneInfo>().groundNodes = nodes;
            WhereToDiePlugin.HallowedAurora.Value = false;
            // These 102 frames at 1/60 s, about 1.7 seconds, stay well inside the 30-second
            // stage-wide time.
            Host.Step(100);
            Assert.Empty(Auroras());
            WhereToDiePlugin.HallowedAurora.Value = true;
            Host.Step();
            Assert.Equal(9, Auroras().Length);
            Assert.All(Auroras(), a => Assert.Equal(0.2f, a.GetComponent<ParticleSystem>().emission.rateOverTimeMultiplier, 3));
        }
    }
}
