/*
 * Describes a bend as two links and measures the angle between them from morphed positions.
 */
using UnityEngine;

namespace Core
{
    internal class BonePair
    {
        private readonly PairLink m_UpstreamNode;
        private readonly PairLink m_DownstreamNode;

        internal BonePair(PairLink a
            , PairLink b)
        {
            m_UpstreamNode = a;
            m_DownstreamNode = b;
        }

        internal PairLink GetFirstJoint()
        {
            return m_UpstreamNode;
        }

        internal PairLink GetSecondJoint()
        {
            return m_DownstreamNode;
        }

        /// <summary>
        /// Each link becomes a vector from its first node to its second; Vector3.Angle gives the
        /// unsigned angle in degrees, from 0 to 180, so links pointing the same way give 0 and
        /// perpendicular links give 90.
        /// </summary>
        internal float GetAngle()
        {
            return Vector3.Angle(GetFirstJoint().GetSecond().MorphedPosition() - GetFirstJoint().GetFirst().MorphedPosition(), GetSecondJoint().GetSecond().MorphedPosition() - GetSecondJoint().GetFirst().MorphedPosition());
        }
    }
}
