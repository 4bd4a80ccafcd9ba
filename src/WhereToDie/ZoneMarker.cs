using UnityEngine;

namespace WhereToDie
{
    /// <summary>
    /// A place where Reincarnation works, as the host sends it to every client.
    /// </summary>
    internal struct ZoneMarker
    {
        internal Vector3 Position;
        internal float Radius;

        /// <summary>The ritual kills here.</summary>
        internal bool Dies;

        /// <summary>Covers the whole stage: the first 30 seconds of a normal stage.</summary>
        internal bool StageWide;
    }
}
