/*
 * A linked limb that can also act as an owner node, with a fixed anchor of (1, 1, 1) and pivot of
 * (-1, -1, -1).
 */
using Core;
using Limbs;
using UnityEngine;

namespace Pose.Sync {
    internal class FixedLimb : LinkedLimb, IExtendedControlNode, IControlNode {
        public Vector3 Anchor() => Vector3.one;
        public Vector3 Pivot() => -Vector3.one;

        public FixedLimb(PoseController controller, string uid) : base(controller, uid) { }
    }
}
