/*
 * Returns the first node's morphed position minus the second's, times four; nodes 0.1 apart on x
 * give 0.4.
 */
using UnityEngine;

namespace Core
{
    internal static class PositionDelta
    {
        internal static Vector3 CalculatePositionDelta(IControlNode currentOffset
            , IControlNode nextOffset)
        {
            return (currentOffset.MorphedPosition() - nextOffset.MorphedPosition()) * 4f;
        }
    }
}
