/*
 * Control node whose base position is read once, at construction, from the controller's bone
 * offset for its uid, so later bone changes are not seen.
 */
using Limbs;
using Core;
using SimpleJSON;
using UnityEngine;

namespace Pose.Sync {
    internal class LinkedLimb : LimbLink {
        private readonly Vector3 position;

        public LinkedLimb(PoseController controller, string uid) : base(controller, uid) {
            position = controller.GetBone(uid).GetOffset();
        }

        public override Vector3 Position() => position;
    }
}
