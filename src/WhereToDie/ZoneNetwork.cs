/*
 * Carries the host's marker list to all connections as one UNet message, and OnMarkers hands each
 * received list to ZoneTracker.Receive. The handler is registered from onStartClientGlobal, so
 * Init has to run before a client starts, or that client never gets the markers. Serialize writes
 * the count, then position, radius and the two flags for each marker, and Deserialize must read
 * them back in that same order.
 */
using RoR2.Networking;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace WhereToDie
{
    /// <summary>
    /// Carries the host's markers to every client in one message. The host is
    /// a client too, so its own markers arrive the same way.
    /// </summary>
    internal static class ZoneNetwork
    {
        /// <summary>Above UNet's own message types.</summary>
        private const short MarkersMessageType = 4817;

        internal static void Init()
        {
            NetworkManagerSystem.onStartClientGlobal += client => client.RegisterHandler(MarkersMessageType, OnMarkers);
        }

        internal static void Send(List<ZoneMarker> markers)
        {
            NetworkServer.SendToAll(MarkersMessageType, new MarkersMessage { markers = markers });
        }

        static void OnMarkers(NetworkMessage message)
        {
            ZoneTracker.Receive(message.ReadMessage<MarkersMessage>().markers);
        }

        class MarkersMessage : MessageBase
        {
            /// <summary>
            /// Starts empty so that Deserialize can append to it; a count of zero yields an empty
            /// list, and with that DiesAt returns null everywhere.
            /// </summary>
            internal List<ZoneMarker> markers = new List<ZoneMarker>();

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(markers.Count);
                foreach (var marker in markers)
                {
                    writer.Write(marker.Position);
                    writer.Write(marker.Radius);
                    writer.Write(marker.Dies);
                    writer.Write(marker.StageWide);
                }
            }

            public override void Deserialize(NetworkReader reader)
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    markers.Add(new ZoneMarker { Position = reader.ReadVector3(), Radius = reader.ReadSingle(), Dies = reader.ReadBoolean(), StageWide = reader.ReadBoolean() });
                }
            }
        }
    }
}
