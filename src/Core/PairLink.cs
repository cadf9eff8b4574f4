/*
 * Joins two control nodes with an on/off flag; the distance uses the morphed positions the nodes
 * hold, so it only reflects morph changes after those nodes are Reset.
 */
namespace Core {
    internal class PairLink {
        private readonly IControlNode first, second;
        /// <summary>
        /// Links start enabled; LimbLink.AttachTo can create them disabled.
        /// </summary>
        private bool enabled = true;

        internal PairLink(IControlNode first, IControlNode second) {
            this.first = first;
            this.second = second;
        }

        internal IControlNode GetFirst() => first;

        internal IControlNode GetSecond() => second;

        /// <summary>
        /// Straight-line distance between the two nodes' morphed positions.
        /// </summary>
        internal float GetDistance() => (GetFirst().MorphedPosition() - GetSecond().MorphedPosition()).magnitude;

        internal bool IsEnabled() => enabled;
        internal void SetEnabled(bool value) => enabled = value;
    }
}
