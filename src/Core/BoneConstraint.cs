/*
 * Couples the bend at a joint in the first tree with the matching bend in the second tree, and
 * stores the strength that ErrorCalculator assigns from their angle difference.
 */
namespace Core
{
    internal class BoneConstraint
    {
        private readonly BonePair source;
        private readonly BonePair target;
        private float m_Strength;

        internal BoneConstraint(BonePair a
            , BonePair b)
        {
            source = a;
            target = b;
        }

        internal BonePair GetFirstBone()
        {
            return source;
        }

        internal BonePair GetSecondBone()
        {
            return target;
        }

        internal float GetStrength()
        {
            return m_Strength;
        }

        internal void SetStrength(float f)
        {
            m_Strength = f;
        }

        /// <summary>
        /// True when the node that the second bend turns at is locked.
        /// </summary>
        internal bool IsAngleScored()
        {
            return GetSecondBone().GetFirstJoint().GetSecond().IsLocked();
        }
    }
}
