/*
 * Scores how far the second tree of a paired skeleton is from the first by walking JointChains
 * recursively. Each level stores its position offset, and each JointLink stores its length score
 * and the strengths of its scored angle constraints before its child chain is scored. Offsets and
 * length scores are written for every part, scored or not, and SkeletonDrawer reads them for
 * coloring.
 */
using System.Linq;
using UnityEngine;

namespace Core
{
    internal static class ErrorCalculator
    {
        private static float ComputeChainError(JointChain path)
        {
            var pull = 0f;
            path.SetOffset(PositionDelta.CalculatePositionDelta(path.GetFirstChain(), path.GetSecondChain()));
            if (path.IsPositionScored())
            {
                // An offset magnitude of 0.5 adds 1.5² − 1 = 1.25; the minus one makes a zero
                // offset add nothing.
                pull += Mathf.Pow(1f + path.GetOffset().magnitude, 2f)
                        - 1f;
            }
            foreach (var branch in path.GetSegments())
            {
                branch.SetScore(LengthDelta.CalculateLengthDelta(branch.GetFirstJoint(), branch.GetSecondJoint()));
                // Only constraints whose IsAngleScored is true get a fresh strength and add to the
                // error. The others keep whatever strength they last had.
                foreach (var segment in branch.GetLinks().Where(p => p.IsAngleScored()))
                {
                    segment.SetStrength(AngleDelta.CalculateAngleDelta(segment.GetFirstBone(), segment.GetSecondBone()));
                    // A strength of 0.5 adds (0.5 × 2)² = 1.
                    pull += Mathf.Pow(segment.GetStrength() * 2f, 2f);
                }

                if (branch.IsLengthScored())
                {
                    pull += Mathf.Pow(1f + Mathf.Abs(branch.GetScore()), 2f)
                            - 1f;
                }

                pull += ComputeChainError(branch.GetChain());
            }

            return pull;
        }

        internal static float ComputeError(PairWalker cache)
        {
            // The summed error is scaled by 10 and then squared, so a sum of 0.1 gives 1 and a sum
            // of 0.2 gives 4.
            return Mathf.Pow(ComputeChainError(cache.GetLink()) * 10f, 2f);
        }
    }
}
