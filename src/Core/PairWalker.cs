/*
 * Pairs two scene objects and builds a joint chain between their owner nodes. At construction the
 * chain's nested segments are flattened into one list. Apply computes an error over this walker
 * and stores it as the weight, which is 0 until Apply runs.
 */
using System.Collections.Generic;
using System.Linq;

namespace Core {
    internal class PairWalker {
        private readonly ISceneObject first, second;
        private readonly JointChain link;
        private readonly IList<JointLink> entries;

        private float weight;

        internal PairWalker(ISceneObject firstBody, ISceneObject secondBody) {
            first = firstBody;
            second = secondBody;
            link = new JointChain(firstBody.Owner(), secondBody.Owner());
            // The list is built once, so segments added to the chain later are not included.
            entries = EnumerateEntries(GetLink()).ToList();
        }

        internal ISceneObject GetFirstBody() => first;
        internal ISceneObject GetSecondBody() => second;
        internal JointChain GetLink() => link;

        internal IList<JointLink> GetEntries() => entries;

        internal float GetWeight() => weight;
        internal void SetWeight(float value) => weight = value;

        /// <summary>
        /// Walks the chain depth-first and yields each segment before its nested segments, so
        /// segments A (holding B) and C come out as A, B, C.
        /// </summary>
        private static IEnumerable<JointLink> EnumerateEntries(JointChain source) {
            foreach (var part in source.GetSegments()) {
                yield return part;
                foreach (var child in EnumerateEntries(part.GetChain()))
                    yield return child;
            }
        }

        internal void Apply() => SetWeight(ErrorCalculator.ComputeError(this));
    }
}
