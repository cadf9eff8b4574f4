/*
 * A limb link whose position is the import world position of the controller's loaded DAZ bone with
 * the same uid.
 */
using Limbs;
using UnityEngine;

namespace Pose.Sync
{
    internal class BonePosition : LimbLink
    {
        private readonly AtomPoseController controller;

        public override Vector3 Position()
        {
            return this.controller.GetBones()[this.Uid()].importWorldPosition;
        }

        internal BonePosition(AtomPoseController controller, string name) : base(controller, name)
        {
            this.controller = controller;
        }
    }
}
