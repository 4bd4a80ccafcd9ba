/*
 * Draws particle auroras over the zones ZoneTracker reports, but only while the option is on and
 * the local player carries an unused Page of Reincarnation. Init loads the shrine prefab
 * asynchronously, keeps its Beam child as a template, and hooks the per-frame Update. Marker
 * changes, the setting and the finished load all set the shared dirty flag. On a dirty frame
 * Update rebuilds the wanted key set, Spawn creates any key not yet in instances, and keys no
 * longer wanted fade out through AuroraFader. For markers that flag Dies, every particle colour,
 * material colour and remap ramp is pushed through Tint, and ramps are cached per texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace WhereToDie
{
    internal static class AuroraRenderer
    {
        /// <summary>
        /// If this load fails or has no Beam child, beamPrefab stays null and Update never shows an
        /// aurora.
        /// </summary>
        private const string ShrineAddress = "RoR2/DLC4/HallowingShrineBase.prefab";
        private const string BeamName = "Beam";

        // The aurora spans the shrine's whole radius, measured here at 8.2 m.
        private const float PrefabRadius = 8.2f;

        /// <summary>
        /// Ground nodes are bucketed into square cells this many metres wide on x and z, and each
        /// cell yields at most one stage-wide aurora.
        /// </summary>
        private const float StageCellSize = 220f;
        private const int MaxStageAuroras = 9;
        /// <summary>
        /// Each stage-wide aurora's base scale is varied between 0.7 and 1.3 times in
        /// SpawnStageWide.
        /// </summary>
        private const float StageAuroraScale = 2.5f;
        /// <summary>
        /// Multiplies the prefab's emission rate, so stage-wide auroras emit a fifth as much as
        /// local ones.
        /// </summary>
        private const float StageEmissionMultiplier = 0.2f;

        /// <summary>
        /// Tint scales this by the source's brightest channel, so a white source becomes exactly
        /// (1, 0.16, 0.10).
        /// </summary>
        private static readonly Color DeathColor = new Color(1f, 0.16f, 0.10f, 1f);

        /// <summary>
        /// Set by the load callback: the template, plus its pose relative to the shrine root, which
        /// is used to place every clone.
        /// </summary>
        private static GameObject beamPrefab;
        private static Vector3 beamOffset;
        private static Quaternion beamRotation;
        /// <summary>
        /// The last value of want; a change marks the frame dirty, so auroras appear or fade on
        /// that same frame.
        /// </summary>
        private static bool shown;

        /// <summary>
        /// Live auroras keyed by Spawn's key; entries whose fader destroyed itself are dropped at
        /// the start of each Update.
        /// </summary>
        private static readonly Dictionary<string, AuroraFader> instances = new Dictionary<string, AuroraFader>();
        /// <summary>
        /// Keys requested during the current rebuild; anything in instances but not here is faded
        /// out.
        /// </summary>
        private static readonly HashSet<string> wanted = new HashSet<string>();
        /// <summary>
        /// Starts true so the first Update builds the set before any event fires.
        /// </summary>
        private static bool dirty = true;

        /// <summary>
        /// A second call would subscribe Update and the three handlers again.
        /// </summary>
        internal static void Init()
        {
            AsyncOperationHandle<GameObject> handle = Addressables.LoadAssetAsync<GameObject>(ShrineAddress);
            // May complete frames later; until then beamPrefab is null and nothing is shown.
            handle.Completed += h =>
            {
                GameObject shrine = h.Result;
                // Inactive children are searched too, and the first transform named Beam wins.
                Transform beam = shrine
                    ? shrine.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == BeamName)
                    : null;
                if (!beam)
                {
                    WhereToDiePlugin.Log.LogError("'" + BeamName + "' not found in " + ShrineAddress + "; the hallowed aurora is disabled.");
                    return;
                }
                beamPrefab = beam.gameObject;
                // Relative to the shrine, so a beam that lands off its pivot still points the right way.
                beamOffset = shrine.transform.InverseTransformPoint(beam.position);
                // The beam's rotation in shrine space; Spawn uses it as a world rotation, as
                // though each aurora sat on an unrotated shrine.
                beamRotation = Quaternion.Inverse(shrine.transform.rotation) * beam.rotation;
                // Forces a rebuild now that a template exists.
                dirty = true;
            };
            ZoneTracker.onMarkersChanged += () => dirty = true;
            WhereToDiePlugin.HallowedAurora.SettingChanged += (_, __) => dirty = true;
            RoR2Application.onUpdate += Update;
        }

        /// <summary>
        /// Runs every frame through RoR2Application.onUpdate, but rebuilds only when dirty.
        /// </summary>
        private static void Update()
        {
            bool want = WhereToDiePlugin.HallowedAurora.Value && beamPrefab && LocalPlayerHasUnusedPage();
            if (want != shown)
            {
                shown = want;
                dirty = true;
            }

            // A fader destroys itself once it's gone; forget those.
            foreach (string key in instances.Where(pair => !pair.Value).Select(pair => pair.Key).ToList())
            {
                instances.Remove(key);
            }

            // Nothing changed since the last rebuild, so the existing auroras are left as they
            // are.
            if (!dirty)
            {
                return;
            }
            dirty = false;

            // Rebuilds from scratch: Spawn re-adds the key of every aurora still wanted, and live
            // ones with matching keys are kept instead of recreated.
            wanted.Clear();
            if (want)
            {
                foreach (var marker in ZoneTracker.Markers)
                {
                    if (marker.StageWide)
                    {
                        SpawnStageWide(marker);
                    }
                    else
                    {
                        // Scale follows the zone radius against the prefab's 8.2 m, clamped. A 20
                        // m zone gives 20/8.2 ≈ 2.44, a 2 m zone gives 0.24, which is raised to
                        // 0.6, and any zone over 65.6 m stays at 8.
                        Spawn(marker.Position, Mathf.Clamp(marker.Radius / PrefabRadius, 0.6f, 8f), marker.Dies, 1f);
                    }
                }
            }
            // The keys are copied first because entries are removed inside the loop; the fader
            // keeps fading after its entry is gone.
            foreach (string key in instances.Keys.Where(key => !wanted.Contains(key)).ToList())
            {
                instances[key].FadeOutAndDestroy();
                instances.Remove(key);
            }
        }

        /// <summary>
        /// True while the local player is carrying an unused Page of Reincarnation.
        /// </summary>
        internal static bool LocalPlayerHasUnusedPage()
        {
            // Null when there is no local user yet; Unity's bool conversion on body and inventory
            // also catches destroyed objects.
            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            ItemDef page = DLC4Content.Items.PageDie;
            return body && body.inventory && page && body.inventory.GetItemCountEffective(page) > 0;
        }

        /// <summary>
        /// Spreads auroras across the stage: the highest ground node in each cell is a candidate,
        /// and a seeded shuffle picks which cells get one.
        /// </summary>
        private static void SpawnStageWide(ZoneMarker marker)
        {
            NodeGraph nodes = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            Dictionary<Vector2Int, Vector3> cells = new Dictionary<Vector2Int, Vector3>();
            if (nodes)
            {
                int count = nodes.GetNodeCount();
                for (int i = 0; i < count; i++)
                {
                    if (nodes.GetNodePosition(new NodeGraph.NodeIndex(i), out Vector3 position))
                    {
                        // FloorToInt keeps negative coordinates in their own cells: x = -10 lands
                        // in cell -1, not 0.
                        Vector2Int cell = new Vector2Int(Mathf.FloorToInt(position.x / StageCellSize), Mathf.FloorToInt(position.z / StageCellSize));
                        // Keeps the highest node per cell, so each aurora stands on the top of its
                        // area.
                        if (!cells.TryGetValue(cell, out Vector3 best) || position.y > best.y)
                        {
                            cells[cell] = position;
                        }
                    }
                }
            }
            // With no node graph or no valid nodes, a single aurora goes at the marker's own
            // position.
            if (cells.Count == 0)
            {
                Spawn(marker.Position, StageAuroraScale, marker.Dies, StageEmissionMultiplier);
                return;
            }

            // Seeded from the scene name, so each rebuild in the same scene picks the same cells,
            // jitter and scales. Their keys then match the live auroras instead of spawning new
            // ones.
            System.Random random = new System.Random(SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.cachedName.GetHashCode() : 0);
            // Ordering by a random key shuffles the cells, and Take keeps at most nine of them.
            foreach (Vector3 node in cells.Values.OrderBy(_ => random.Next()).Take(MaxStageAuroras))
            {
                // Jittered, and a touch smaller or bigger, so the sweep of auroras isn't a grid.
                Vector3 jitter = new Vector3((float)random.NextDouble() - 0.5f, 0f, (float)random.NextDouble() - 0.5f) * StageCellSize * 0.4f;
                // Between 0.7 and 1.3 times 2.5, that is 1.75 to 3.25.
                float scale = StageAuroraScale * (0.7f + 0.6f * (float)random.NextDouble());
                Spawn(node + jitter, scale, marker.Dies, StageEmissionMultiplier);
            }
        }

        /// <summary>
        /// Records the aurora as wanted and creates it only when no live aurora has the same key.
        /// </summary>
        private static void Spawn(Vector3 position, float scale, bool dies, float emissionMultiplier)
        {
            // Rounded to decimetres, so a per-frame jitter doesn't rebuild the thing.
            string key = string.Format("{0:0.0},{1:0.0},{2:0.0}|{3:0.00}|{4}|{5:0.00}", position.x, position.y, position.z, scale, dies, emissionMultiplier);
            wanted.Add(key);
            // Already alive: it is kept as is, so an unchanged zone doesn't restart its fade-in.
            if (instances.ContainsKey(key))
            {
                return;
            }

            // The beam's offset from the shrine pivot grows with scale, so at scale 2 the clone
            // sits twice as far from position as the beam did from the pivot.
            GameObject aurora = UnityEngine.Object.Instantiate(beamPrefab, position + beamOffset * scale, beamRotation);
            aurora.name = "WhereToDie_Aurora";
            aurora.transform.localScale = Vector3.one * scale;

            foreach (var ps in aurora.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Looping whatever the prefab's own setting says: these play until they're faded out.
                ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.loop = true;

                // Hierarchy mode makes the particles follow the root's localScale; in local mode
                // they would keep the prefab's size.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                // Duration can only be changed on a stopped system, hence the Stop above. For
                // example, lifetimes up to 6 s on a 2 s duration give a 3 s duration, while 1.6 s
                // lifetimes leave it unchanged.
                if (main.startLifetime.constantMax > main.duration)
                {
                    // Shorter than its lifetimes and it dies between batches: nothing but the pillar.
                    main.duration = Mathf.Max(1f, main.startLifetime.constantMax * 0.5f);
                }

                if (dies)
                {
                    // Recoloured whatever the source: a violet ramp under a red wash is not red.
                    main.startColor = new ParticleSystem.MinMaxGradient(Tint(main.startColor.color));
                }
                var emission = ps.emission;
                // Multiplies instead of setting, so local zones keep the prefab's rate and
                // stage-wide ones get 0.2 of it.
                emission.rateOverTimeMultiplier *= emissionMultiplier;

                ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (dies && renderer)
                {
                    // A copy per instance.
                    foreach (Material material in renderer.materials)
                    {
                        TintMaterial(material);
                    }
                }
            }

            // Added after tinting, so its Awake records the tinted colours as full strength and
            // immediately applies zero alpha.
            AuroraFader fader = aurora.AddComponent<AuroraFader>();
            // Played only once the fader exists, so the first rendered frame is already at zero
            // strength.
            foreach (var ps in aurora.GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.Play(false);
            }
            instances[key] = fader;
        }

        /// <summary>The death colour at the source's brightness, alpha kept.</summary>
        private static Color Tint(Color color)
        {
            // The brightest channel stands for brightness: (0.5, 0.2, 0.8, 0.4) gives 0.8 and
            // becomes (0.8, 0.128, 0.08, 0.4).
            float luminance = Mathf.Max(color.r, color.g, color.b);
            return new Color(DeathColor.r * luminance, DeathColor.g * luminance, DeathColor.b * luminance, color.a);
        }

        private static void TintMaterial(Material material)
        {
            if (!material)
            {
                return;
            }

            // Every colour the shader offers goes through the same transform.
            Shader shader = material.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color)
                {
                    continue;
                }
                int id = shader.GetPropertyNameId(i);
                material.SetColor(id, Tint(material.GetColor(id)));
            }

            // Only a texture actually assigned to _RemapTex is recoloured; if no copy can be made,
            // the original ramp stays.
            if (material.HasProperty("_RemapTex") && material.GetTexture("_RemapTex") is Texture remap && remap)
            {
                Texture2D recoloured = DeathRamp(remap);
                if (recoloured)
                {
                    material.SetTexture("_RemapTex", recoloured);
                }
            }
        }

        /// <summary>
        /// Keyed by the source ramp. A failed recolour is stored as null, so it returns null again
        /// without another attempt.
        /// </summary>
        private static readonly Dictionary<Texture, Texture2D> deathRamps = new Dictionary<Texture, Texture2D>();

        /// <summary>The same ramp, recoloured once per texture rather than once per rebuilt aurora.</summary>
        private static Texture2D DeathRamp(Texture original)
        {
            if (deathRamps.TryGetValue(original, out Texture2D cached))
            {
                return cached;
            }

            Texture2D result = null;
            try
            {
                // The source may not be readable on the CPU, so it is drawn into a temporary
                // render target and read back from there.
                RenderTexture readable = RenderTexture.GetTemporary(original.width, original.height, 0, RenderTextureFormat.ARGB32);
                // The active target is restored afterwards, so later rendering doesn't draw into
                // the temporary one.
                RenderTexture previous = RenderTexture.active;
                Graphics.Blit(original, readable);

                RenderTexture.active = readable;
                result = new Texture2D(original.width, original.height, TextureFormat.RGBA32, false)
                {
                    name = original.name + "_WhereToDieRed",
                    wrapMode = original.wrapMode,
                    filterMode = original.filterMode,
                };
                // ReadPixels copies from RenderTexture.active, which is why readable was made
                // active just above.
                result.ReadPixels(new Rect(0, 0, original.width, original.height), 0, 0);
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(readable);

                Color[] pixels = result.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    pixels[i] = Tint(pixels[i]);
                }
                result.SetPixels(pixels);
                // Uploads the tinted pixels to the GPU; without it the shader would still sample
                // the untinted copy.
                result.Apply();

                // Shared by every aurora from now on; let nothing reclaim it.
                UnityEngine.Object.DontDestroyOnLoad(result);
            }
            catch (Exception e)
            {
                WhereToDiePlugin.Log.LogWarning("Could not recolour the aurora ramp " + original.name + ": " + e.Message);
                result = null;
            }

            deathRamps[original] = result;
            return result;
        }
    }

    /// <summary>Fades an aurora in on arrival and out on removal.</summary>
    internal class AuroraFader : MonoBehaviour
    {
        /// <summary>
        /// A full fade either way takes this long: fade moves 1/1.5 per second, so 0 to 1 takes 1.5
        /// s.
        /// </summary>
        private const float FadeDuration = 1.5f;

        /// <summary>
        /// For each material copy, a colour property id and the colour it had when Awake ran, used
        /// as the full-strength value.
        /// </summary>
        private readonly List<(Material, int, Color)> colors = new List<(Material, int, Color)>();
        /// <summary>
        /// Starts at 0 with target 1, so each new aurora fades in.
        /// </summary>
        private float fade;
        private float target = 1f;

        private void Awake()
        {
            // Every material, duplicated per renderer: the prefab's are shared, and fading them
            // would fade the hallowing shrine's own.
            foreach (var renderer in GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                foreach (Material material in renderer.materials)
                {
                    if (!material)
                    {
                        continue;
                    }
                    Shader shader = material.shader;
                    for (int i = 0; i < shader.GetPropertyCount(); i++)
                    {
                        if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color)
                        {
                            continue;
                        }
                        int id = shader.GetPropertyNameId(i);
                        // Captures the material's current colour, including any tint Spawn applied
                        // before adding this component.
                        colors.Add((material, id, material.GetColor(id)));
                    }
                }
            }

            // Applied at once, so the aurora starts invisible instead of flashing at full
            // strength.
            Apply();
        }

        /// <summary>
        /// Stops emission without clearing, so live particles finish while the colours fade; Update
        /// destroys the object once fade reaches 0.
        /// </summary>
        internal void FadeOutAndDestroy()
        {
            target = 0f;
            foreach (var particle in GetComponentsInChildren<ParticleSystem>(true))
            {
                particle.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        private void Update()
        {
            fade = Mathf.MoveTowards(fade, target, Time.deltaTime / FadeDuration);
            Apply();
            // Never true while fading in, since target is then 1.
            if (target <= 0f && fade <= 0f)
            {
                Destroy(gameObject);
            }
        }

        private void Apply()
        {
            // SmoothStep eases both ends: fade 0.5 gives alpha 0.5, and fade 0.25 gives 0.15625.
            float alpha = Mathf.SmoothStep(0f, 1f, fade);

            foreach (var (material, id, rgba) in colors)
            {
                // Skips materials destroyed since Awake.
                if (material)
                {
                    // Every channel is scaled, alpha included, so at fade 1 the material is back
                    // at its recorded colour.
                    material.SetColor(id, rgba * alpha);
                }
            }
        }
    }
}
