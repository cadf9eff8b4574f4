using System.Collections.Generic;

namespace Core {
    /// <summary>
    /// Holds two scene objects, the link between their owners and a flattened list of every body
    /// part reachable through that link.
    /// </summary>
    internal class PairWalker {
        private readonly ISceneObject first, second;
        private readonly d link;
        private readonly IList<BodyPart> entries;

        private float weight;

        internal PairWalker(ISceneObject firstBody, ISceneObject secondBody) {
            first = firstBody;
            second = secondBody;
            link = new d(firstBody.Owner(), secondBody.Owner());
            // Materialised once here, so parts added to the link later do not appear in the
            // entries.
            entries = EnumerateEntries(GetLink()).ToList();
        }

        internal ISceneObject GetFirstBody() => first;
        internal ISceneObject GetSecondBody() => second;
        internal d GetLink() => link;

        internal IList<BodyPart> GetEntries() => entries;

        internal float GetWeight() => weight;
        internal void SetWeight(float value) => weight = value;

        /// <summary>
        /// Depth-first pre-order: each part comes before its own children, recursing through nested
        /// parts.
        /// </summary>
        private static IEnumerable<BodyPart> EnumerateEntries(d source) {
            foreach (var part in source.b()) {
                yield return part;
                foreach (var child in EnumerateEntries(part.b()))
                    yield return child;
            }
        }

        internal void Apply() => SetWeight(E.A(this));
    }
}
