/*
 * A root link that, beyond its bone's import position, reports a pivot and an anchor. Both are
 * measured from five named capsule colliders on the atom, which are collected once when the
 * follower is built.
 */
using System.Linq;
using App.Text;
using Core;
using Limbs;
using UnityEngine;

namespace Pose.Sync
{
    /// <summary>
    /// Derives Pivot and Anchor from named capsule colliders and gives them in the bone's local
    /// frame, shifted by MorphedPosition.
    /// </summary>
    internal class CapsuleFollower : BonePosition, IExtendedControlNode, IControlNode
    {
        private readonly AtomPoseController controller;
        private readonly System.Collections.Generic.Dictionary<string, UnityEngine.CapsuleCollider> colliders;

        private Vector3 GetBonePosition()
        {
            return this.controller.GetBones()[this.Uid()].transform.position;
        }

        private Quaternion GetBoneRotation()
        {
            return this.controller.GetBones()[this.Uid()].transform.rotation;
        }

        /// <summary>
        /// Center of the pivot collider, pushed out by its radius along the bone's up axis.
        /// </summary>
        private Vector3 GetPivotPoint()
        {
            UnityEngine.CapsuleCollider collider = this.colliders[StringResources.GetString208()];
            return collider.transform.position + collider.radius * this.controller.GetBones()[this.Uid()].transform.up;
        }

        /// <summary>
        /// Midpoint of two span points, each computed from its own pair of colliders.
        /// </summary>
        private Vector3 GetAnchorPoint()
        {
            Vector3 otherRoot = this.GetSpanPoint(this.colliders[StringResources.GetString209()], this.colliders[StringResources.GetString210()]);
            Vector3 tip = this.GetSpanPoint(this.colliders[StringResources.GetString211()], this.colliders[StringResources.GetString212()]);
            return Vector3.Lerp(otherRoot, tip, 0.5f);
        }

        private static bool IsTracked(AutoCollider collider)
        {
            string name = collider.name;
            
            return name == StringResources.GetString208() || name == StringResources.GetString209() || name == StringResources.GetString210()
                   || name == StringResources.GetString211() || name == StringResources.GetString212();
        }

        /// <summary>
        /// Starts at the first capsule's position, steps back half its height along its own up
        /// axis, then steps forward the second capsule's full height along the second's up axis.
        /// For example, heights 0.2 and 0.3 give -0.1 and then +0.3 units.
        /// </summary>
        private Vector3 GetSpanPoint(UnityEngine.CapsuleCollider first, UnityEngine.CapsuleCollider second)
        {
            return first.transform.position - first.transform.up.normalized * first.height / 2
                   + second.transform.up.normalized * second.height;
        }

        public Vector3 Pivot()
        {
            // The inverse rotation turns the world offset from the bone into bone-local space
            // before MorphedPosition is added.
            return Quaternion.Inverse(this.GetBoneRotation()) * (this.GetPivotPoint() - this.GetBonePosition()) + this.MorphedPosition();
        }

        public Vector3 Anchor()
        {
            // Applies the same bone-local conversion as Pivot, this time to the anchor point.
            return Quaternion.Inverse(this.GetBoneRotation()) * (this.GetAnchorPoint() - this.GetBonePosition()) + this.MorphedPosition();
        }

        internal CapsuleFollower(AtomPoseController controller, string name) : base(controller, name)
        {
            this.controller = controller;

            // Includes inactive colliders. Each tracked name must occur once or ToDictionary
            // throws, and each hard collider must be a CapsuleCollider for the cast to succeed.
            this.colliders = this.controller.GetAtom().GetComponentsInChildren<AutoCollider>(true).Where(IsTracked)
                .ToDictionary(collider => collider.name, collider => (UnityEngine.CapsuleCollider)collider.hardCollider);
        }
    }
}
