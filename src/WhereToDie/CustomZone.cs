using RoR2;
using UnityEngine;

namespace WhereToDie
{
    /// <summary>
    /// A circular zone, for the places <c>CursedBookSacrificeZone</c> can't express:
    /// the Rocketship's roof, and the Planetarium's final arena.
    /// </summary>
    internal class CustomZone : MonoBehaviour, IZone
    {
        internal float radius;

        /// <summary>A point below this is outside, whatever the distance; above it only the horizontal distance counts.</summary>
        internal float floorY = float.NegativeInfinity;

        internal Vector3 Center => transform.position;

        /// <summary>
        /// With no floor the test is a sphere of radius. With a floor it is a column: for radius
        /// 10, a point 50 m up and 6 m across is inside.
        /// </summary>
        public bool IsInBounds(Vector3 position)
        {
            Vector3 offset = position - transform.position;
            if (!float.IsNegativeInfinity(floorY))
            {
                if (position.y < floorY)
                {
                    return false;
                }
                offset.y = 0f;
            }
            return offset.sqrMagnitude <= radius * radius;
        }
    }
}
