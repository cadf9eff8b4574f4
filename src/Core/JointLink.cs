/*
 * Pairs a link from each tree and holds the next level of the pairing: a JointChain for the nodes
 * the links end at, and one BoneConstraint for each pair of child links.
 */
using System.Collections.Generic;

namespace Core
{
    internal class JointLink
    {
        private readonly PairLink source;
        private readonly PairLink target;
        private readonly JointChain m_Chain;

        private readonly IList<BoneConstraint> m_Links =
            new List<BoneConstraint>();

        private float m_Score;
        internal JointLink(PairLink a, PairLink b)
        {
            source = a;
            target = b;
            m_Chain = new JointChain(a.GetSecond(), b.GetSecond());
            var enumerator = a.GetSecond().Children().GetEnumerator();
            var otherEnumerator = b.GetSecond().Children().GetEnumerator();
            // The chain built above has already thrown if the end nodes' child counts differ, so
            // both enumerators step through lists of equal length here.
            while (enumerator.MoveNext() && otherEnumerator.MoveNext())
            {
                // Each bend joins the incoming link with one outgoing child link, so the
                // constraint compares the bend at the end node in both trees.
                var upstreamAngle = new BonePair(a, enumerator.Current);
                var downstreamAngle = new BonePair(b, otherEnumerator.Current);
                GetLinks().Add(new BoneConstraint(upstreamAngle, downstreamAngle));
            }
        }

        internal PairLink GetFirstJoint()
        {
            return source;
        }

        internal PairLink GetSecondJoint()
        {
            return target;
        }

        internal IList<BoneConstraint> GetLinks()
        {
            return m_Links;
        }

        internal JointChain GetChain()
        {
            return m_Chain;
        }

        internal float GetScore()
        {
            return m_Score;
        }

        internal void SetScore(float f)
        {
            m_Score = f;
        }

        internal bool IsLengthScored()
        {
            return GetSecondJoint().IsEnabled();
        }
    }
}
