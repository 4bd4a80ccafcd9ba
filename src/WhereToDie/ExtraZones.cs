/*
 * Adds two extra places where the game's sacrifice zone for unused Pages of Reincarnation can
 * trigger: the Rocketship's roof once the Moon's escape sequence begins, and the Planetarium's
 * final arena once its outro portal spawns. Init finds private fields by reflection and installs
 * both hooks. Each hook runs the game's own method first, checks CanCreate, measures the area from
 * renderers or colliders, and passes a centre and radius to CreateZone. CreateZone builds an
 * inactive object that carries a CustomZone and a CursedBookSacrificeZone sending to the Soulbound
 * Threshold, activates it, and moves it to the front of the zone list. When the zone triggers, it
 * broadcasts a chat line and starts FinalePath.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace WhereToDie
{
    internal static class ExtraZones
    {
        /// <summary>
        /// Fallback radius for an arena with no world colliders: the box is 300 m across, giving a
        /// 150 m radius.
        /// </summary>
        private const float PlanetariumRadius = 150f;
        private const float RoofTolerance = 3f;         // How far below the roof a point still counts.

        /// <summary>
        /// Compared with PageFixes.CurrentSceneName in CanCreate.
        /// </summary>
        private const string MoonScene = "moon2";
        private const string PlanetariumScene = "voidraid";
        /// <summary>
        /// Wraps each announcement in green bold chat markup; {0} takes the message.
        /// </summary>
        private const string MessageFormat = "<color=#7BE35A><b>{0}</b></color>";

        /// <summary>
        /// Null when a field isn't found. CanCreate refuses to build without the two scene fields,
        /// and the arena hook treats a missing currentDonut as no arena.
        /// </summary>
        private static System.Reflection.FieldInfo useExplicitSceneField;
        private static System.Reflection.FieldInfo explicitSceneField;
        private static System.Reflection.FieldInfo currentDonutField;

        internal static void Init()
        {
            // Searches both public and non-public instance fields, so the lookup works whatever
            // access the game gives them.
            useExplicitSceneField = typeof(CursedBookSacrificeZone).GetField(
                "useExplicitSceneInstead",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            explicitSceneField = typeof(CursedBookSacrificeZone).GetField(
                "explicitScene",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            currentDonutField = typeof(VoidRaidGauntletController).GetField(
                "currentDonut",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            // Only logged: the hooks are still installed, and CanCreate turns them away later.
            if (useExplicitSceneField == null || explicitSceneField == null)
            {
                WhereToDiePlugin.Log.LogError("CursedBookSacrificeZone fields not found; the new places to use Reincarnation are disabled.");
            }

            On.RoR2.EscapeSequenceController.BeginEscapeSequence += EscapeSequenceController_BeginEscapeSequence;
            On.RoR2.VoidRaidGauntletController.SpawnOutroPortal += VoidRaidGauntletController_SpawnOutroPortal;
        }

        /// <summary>
        /// A zone is created only on the server, in the scene it names, while its option is on and before Lucidity.
        /// </summary>
        private static bool CanCreate(string scene, bool enabled)
        {
            return enabled
                && NetworkServer.active
                && Run.instance
                && PageFixes.CurrentSceneName() == scene
                && !PageFixes.HasEnteredLucidity()
                && useExplicitSceneField != null
                && explicitSceneField != null;
        }

        /// <summary>The Moon's escape sequence: a zone on the Rocketship's roof.</summary>
        private static void EscapeSequenceController_BeginEscapeSequence(On.RoR2.EscapeSequenceController.orig_BeginEscapeSequence orig, EscapeSequenceController self)
        {
            // The game's escape sequence runs first and is unaffected, whether or not a zone
            // follows.
            orig(self);
            if (!CanCreate(MoonScene, WhereToDiePlugin.RocketshipRoof.Value))
            {
                return;
            }

            GameObject ship = FindSceneObject("RescueshipMoon");
            if (!ship)
            {
                WhereToDiePlugin.Log.LogWarning("Rocketship not found on the Moon; no Reincarnation zone on its roof.");
                return;
            }

            // The union of every non-particle renderer's bounds. The first renderer seeds the box,
            // because encapsulating into a default Bounds would stretch it to the origin.
            Bounds bounds = new Bounds();
            bool any = false;
            // Particles don't count; only the ship's geometry does.
            foreach (Renderer renderer in ship.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }
                if (any)
                {
                    bounds.Encapsulate(renderer.bounds);
                }
                else
                {
                    bounds = renderer.bounds;
                    any = true;
                }
            }
            if (!any)
            {
                WhereToDiePlugin.Log.LogWarning("Rocketship has no renderers; no Reincarnation zone on its roof.");
                return;
            }

            // The top of the bounds, kept if the raycast below hits nothing.
            float roofY = bounds.max.y;

            // Straight down from 20 m above the top of the bounds, at their centre.
            Vector3 origin = new Vector3(bounds.center.x, bounds.max.y + 20f, bounds.center.z);
            // Casts through the full height plus 20 m on each side, keeps only hits on the ship's
            // own colliders, and takes the nearest, which is the highest surface under the centre.
            // With no hit, the default RaycastHit has a null collider.
            RaycastHit hit = Physics.RaycastAll(origin, Vector3.down, bounds.size.y + 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                                     .Where(h => h.collider.transform.IsChildOf(ship.transform))
                                     .OrderBy(h => h.distance)
                                     .FirstOrDefault();
            if (hit.collider)
            {
                roofY = hit.point.y;
                WhereToDiePlugin.Log.LogDebug("Rocketship roof: " + hit.collider.name + " at " + hit.point + ".");
            }
            else
            {
                WhereToDiePlugin.Log.LogWarning("Rocketship has no world collider under its centre; using its bounds instead.");
            }

            // 60% of the larger horizontal half-extent: a ship 50 m by 30 m gives 25 × 0.6 = 15 m.
            float r = Mathf.Max(bounds.extents.x, bounds.extents.z) * 0.6f;
            // The floor sits 3 m under the roof, so players standing on it count and anyone lower
            // does not.
            CreateZone("RocketshipRoof", new Vector3(bounds.center.x, roofY, bounds.center.z), r, roofY - RoofTolerance, "Found a way to escape the Moon");
        }

        /// <summary>The Planetarium: a zone over the final arena once its outro portal opens.</summary>
        private static void VoidRaidGauntletController_SpawnOutroPortal(On.RoR2.VoidRaidGauntletController.orig_SpawnOutroPortal orig, VoidRaidGauntletController self)
        {
            // The game's portal spawn runs first, with or without a zone afterwards.
            orig(self);
            if (!CanCreate(PlanetariumScene, WhereToDiePlugin.PlanetariumFinale.Value))
            {
                return;
            }

            VoidRaidGauntletController.DonutInfo donut = currentDonutField?.GetValue(self) as VoidRaidGauntletController.DonutInfo;
            if (donut == null || !donut.root)
            {
                WhereToDiePlugin.Log.LogWarning("Planetarium final arena not found; no Reincarnation zone there.");
                return;
            }

            Bounds bounds = new Bounds();
            bool any = false;
            foreach (Collider collider in donut.root.GetComponentsInChildren<Collider>(true))
            {
                // Triggers and colliders outside the world layer mask are skipped, so only solid
                // arena geometry sets the size.
                if (collider.isTrigger || ((LayerIndex.world.mask & (1 << collider.gameObject.layer)) == 0))
                {
                    continue;
                }
                if (any)
                {
                    bounds.Encapsulate(collider.bounds);
                }
                else
                {
                    bounds = collider.bounds;
                    any = true;
                }
            }
            if (!any)
            {
                // Centres the fallback on crabPosition, then returnPoint, then the arena root.
                Transform centre = donut.crabPosition ? donut.crabPosition : donut.returnPoint;
                bounds = new Bounds(centre ? centre.position : donut.root.transform.position, Vector3.one * PlanetariumRadius * 2f);
                WhereToDiePlugin.Log.LogWarning("Planetarium final arena has no world colliders; using a fixed radius.");
            }

            // Uses the full half-extent, unlike the roof's 60%.
            float r = Mathf.Max(bounds.extents.x, bounds.extents.z);
            // With tube set, CreateZone replaces this floor with -1e6. CustomZone treats that as a
            // real floor and ignores height, so the zone is a vertical cylinder instead of a
            // sphere.
            CreateZone("PlanetariumFinale", bounds.center, r, float.NegativeInfinity, "Found peace in the Void", tube: true);
        }

        private static void CreateZone(string name, Vector3 position, float radius, float floorY, string message, bool tube = false)
        {
            // If the Threshold scene is missing, or its expansion is off in this run, no zone is
            // made.
            SceneDef place = SceneCatalog.FindSceneDef(PageFixes.ThresholdScene);
            if (!place || (place.requiredExpansion && !Run.instance.IsExpansionEnabled(place.requiredExpansion)))
            {
                WhereToDiePlugin.Log.LogWarning("The Soulbound Threshold isn't available in this run.");
                return;
            }

            GameObject host = new GameObject("WhereToDie_" + name);
            // Set up while inactive, so Awake runs once everything is in place.
            host.SetActive(false);
            host.transform.position = position;
            CustomZone zone = host.AddComponent<CustomZone>();
            zone.radius = radius;
            zone.floorY = tube ? -1e6f : floorY;

            CursedBookSacrificeZone sacrifice = host.AddComponent<CursedBookSacrificeZone>();
            // Only unused Pages trigger this zone.
            sacrifice.behaviour = CursedBookSacrificeZone.Behaviour.OnlyUnused;
            useExplicitSceneField.SetValue(sacrifice, true);
            explicitSceneField.SetValue(sacrifice, place);
            // Created when absent, so AddListener has an event to attach to.
            sacrifice.OnTriggered = sacrifice.OnTriggered ?? new UnityEvent();
            string announcement = string.Format(MessageFormat, message);
            // Broadcasts the formatted text and calls FinalePath.Begin each time the zone fires.
            sacrifice.OnTriggered.AddListener(() =>
            {
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = announcement });
                FinalePath.Begin();
            });

            host.SetActive(true);

            // First in the list, so it is asked before the others.
            CursedBookSacrificeZone.instanceList.Remove(sacrifice);
            CursedBookSacrificeZone.instanceList.Insert(0, sacrifice);

            WhereToDiePlugin.Log.LogInfo("Added Reincarnation zone '" + name + "' at " + position + " (radius " + radius.ToString("0.#") + ").");
        }

        /// <summary>
        /// Found by name, with a search of every transform as a fallback.
        /// </summary>
        private static GameObject FindSceneObject(string name)
        {
            GameObject exact = GameObject.Find(name);
            if (exact)
            {
                return exact;
            }
            // Compares names exactly and returns the first match in the order FindObjectsOfType
            // gives.
            foreach (Transform t in Object.FindObjectsOfType<Transform>())
            {
                if (t.name == name)
                {
                    return t.gameObject;
                }
            }
            return null;
        }
    }
}
