using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace WhereToDie
{
    /// <summary>
    /// Where Reincarnation works right now. The host builds the markers every
    /// frame from the live sacrifice zones and sends them through ZoneNetwork;
    /// every client, the host included, keeps the ones it last received.
    /// </summary>
    internal static class ZoneTracker
    {
        /// <summary>How long a normal stage counts as one big zone.</summary>
        private const float StageWideSeconds = 30f;

        internal static List<ZoneMarker> Markers { get; private set; } = new List<ZoneMarker>();

        internal static event Action onMarkersChanged;

        private static List<ZoneMarker> sent = new List<ZoneMarker>();
        private static float stageWideUntil = float.NegativeInfinity;

        internal static void Init()
        {
            Stage.onServerStageBegin += OnServerStageBegin;
            RoR2Application.onUpdate += Update;
        }

        static void OnServerStageBegin(Stage stage)
        {
            var scene = SceneCatalog.GetSceneDefForCurrentScene();
            stageWideUntil = scene && scene.sceneType == SceneType.Stage ? Time.time + StageWideSeconds : float.NegativeInfinity;
        }

        static void Update()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            var markers = Run.instance ? BuildMarkers() : new List<ZoneMarker>();
            if (markers.SequenceEqual(sent))
            {
                return;
            }

            sent = markers;
            ZoneNetwork.Send(markers);
            WhereToDiePlugin.Log.LogInfo($"Sent {markers.Count} Reincarnation zone(s). {PageFixes.StatusText()}");
        }

        /// <summary>In the order the game asks the zones in; the stage-wide marker last.</summary>
        static List<ZoneMarker> BuildMarkers()
        {
            // The ritual leads to the Soulbound Threshold, and from there on to
            // Terminal Lucidity; it kills while that way is closed.
            bool dies = PageFixes.CurrentSceneName() != PageFixes.ThresholdScene && PageFixes.HarvesterDefeated();

            var markers = new List<ZoneMarker>();
            foreach (var zone in CursedBookSacrificeZone.instanceList)
            {
                if (!zone || !zone.enabled)
                {
                    continue;
                }

                // Zones of another shape get no marker.
                switch (zone.GetComponent<IZone>())
                {
                    case CustomZone custom:
                        markers.Add(new ZoneMarker { Position = custom.Center, Radius = custom.radius, Dies = dies });
                        break;
                    case SphereZone sphere:
                        markers.Add(new ZoneMarker { Position = sphere.transform.position, Radius = sphere.radius, Dies = dies });
                        break;
                }
            }

            if (Time.time < stageWideUntil)
            {
                markers.Add(new ZoneMarker { Position = Vector3.zero, Radius = 0f, Dies = dies, StageWide = true });
            }
            return markers;
        }

        /// <summary>What the host sent, on every client.</summary>
        internal static void Receive(List<ZoneMarker> markers)
        {
            Markers = markers;
            onMarkersChanged?.Invoke();
        }

        /// <summary>Whether the ritual kills at this position; null where Reincarnation doesn't work.</summary>
        internal static bool? DiesAt(Vector3 position)
        {
            foreach (var marker in Markers)
            {
                if (marker.StageWide || (position - marker.Position).sqrMagnitude <= marker.Radius * marker.Radius)
                {
                    return marker.Dies;
                }
            }
            return null;
        }
    }
}
