/*
 * Exercises ZoneTracker through the Host harness: each test starts a run on a named stage, places
 * zone objects, steps the simulation, then checks the Markers list, what DiesAt returns for given
 * points, and which onMarkersChanged events fire. The tests share static tracker and server state,
 * so the last one puts the server back in its finally block.
 */
using RoR2;
using RoR2.Networking;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace WhereToDie.Tests
{
    public class ZoneTests
    {
        [Fact]
        public void Host_turns_the_zones_and_the_first_30_seconds_of_a_stage_into_markers()
        {
            Host.NewRun("golemplains");
            Host.Zone<SphereZone>(new Vector3(10f, 0f, 0f)).radius = 5f;
            Host.Zone<BoxCollider>(Vector3.zero);
            // A disabled sacrifice zone, like the bare BoxCollider above, yields no marker in the
            // assertion below.
            Host.Zone<SphereZone>(Vector3.one).GetComponent<CursedBookSacrificeZone>().SetDisabled(true);
            var custom = Host.Zone<CustomZone>(new Vector3(0f, 20f, 0f));
            custom.radius = 8f;
            Host.Step();

            // The stage-wide entry, with zero position and radius, comes after the two enabled
            // zones, which keep their placement order.
            Assert.Equal(new[] { (new Vector3(10f, 0f, 0f), 5f, false), (new Vector3(0f, 20f, 0f), 8f, false), (Vector3.zero, 0f, true) },
                ZoneTracker.Markers.Select(m => (m.Position, m.Radius, m.StageWide)));
            Assert.False(ZoneTracker.DiesAt(new Vector3(500f, 0f, 0f)));

            // After the step carrying 30f the stage-wide marker is gone, so a point outside both
            // zones gets null instead of false.
            Host.Step(1, 30f);
            Assert.Equal(2, ZoneTracker.Markers.Count);
            Assert.Null(ZoneTracker.DiesAt(new Vector3(500f, 0f, 0f)));
        }

        [Fact]
        public void Dies_follows_the_Harvester_and_the_Threshold()
        {
            Host.NewRun("voidraid");
            Host.Zone<SphereZone>(Vector3.zero).radius = 5f;
            Host.Step();
            // With radius 5, distances 0 and 4 fall inside and give false, while 6 is outside
            // every marker and gives null.
            Assert.Equal(new bool?[] { false, false, null }, new[] { Vector3.zero, new Vector3(4f, 0f, 0f), new Vector3(6f, 0f, 0f) }.Select(ZoneTracker.DiesAt));

            // Setting the reaper flag turns points inside the zone to true on the next step.
            DLC4ProgressionController.instance.NetworkreaperBossDefeated = true;
            Host.Step();
            Assert.True(ZoneTracker.DiesAt(Vector3.zero));

            Host.Go("champrush");
            Host.Zone<SphereZone>(Vector3.zero).radius = 5f;
            Host.Step();
            Assert.False(ZoneTracker.DiesAt(Vector3.zero));

            // Destroying the only zone empties Markers, so DiesAt falls back to null.
            Object.Destroy(CursedBookSacrificeZone.instanceList[0].gameObject);
            Host.Step();
            Assert.Empty(ZoneTracker.Markers);
            Assert.Null(ZoneTracker.DiesAt(Vector3.zero));
        }

        [Fact]
        public void Every_started_client_receives_the_markers_and_nothing_is_sent_off_the_host()
        {
            Host.NewRun("voidraid");
            Host.Step();
            var client = NetworkManagerSystem.StartClient();
            var received = new List<List<ZoneMarker>>();
            void Record() => received.Add(ZoneTracker.Markers);
            ZoneTracker.onMarkersChanged += Record;
            try
            {
                Host.Zone<SphereZone>(new Vector3(1f, 2f, 3f)).radius = 4f;
                Host.Step();
                // One zone change raises two events here, each handing out a separate list with
                // the same single marker.
                Assert.Equal(2, received.Count);
                Assert.NotSame(received[0], received[1]);
                Assert.All(received, markers => Assert.Equal(new[] { new ZoneMarker { Position = new Vector3(1f, 2f, 3f), Radius = 4f } }, markers));

                // With the server shut down, a new zone raises no further events.
                NetworkServer.Shutdown();
                Host.Zone<SphereZone>(Vector3.zero).radius = 1f;
                Host.Step();
                Assert.Equal(2, received.Count);
            }
            finally
            {
                ZoneTracker.onMarkersChanged -= Record;
                client.Shutdown();
                // Listening again on 7777 brings the server back up for the tests that follow.
                NetworkServer.Listen(7777);
            }
        }
    }
}
