/*
 * Base control node that belongs to a scene object. Subclasses supply its base position, and the
 * node caches a morphed position that Reset recomputes. AttachTo records a link from this node to
 * a child both in this node's children and in the parent's Items. That second record lets the
 * parent's Refresh reset the child.
 */
using System.Collections.Generic;
using System.Linq;
using Core;
using UnityEngine;

namespace Limbs {
    internal abstract class LimbLink : IControlNode {
        private readonly ISceneObject parent;
        private readonly IList<PairLink> children = new List<PairLink>();
        /// <summary>
        /// The morphed position stays at the zero vector until Reset is first called.
        /// </summary>
        private Vector3 morphedPosition;

        /// <summary>
        /// Nodes start active and unlocked.
        /// </summary>
        private bool active = true, locked;
        private readonly string uid;

        public LimbLink(ISceneObject parent, string uid) {
            this.parent = parent;
            this.uid = uid;
        }

        /// <summary>
        /// Nothing checks for an existing link, so attaching the same child twice adds two links in
        /// both lists.
        /// </summary>
        public void AttachTo(IControlNode child, bool enabled = true) {
            var link = new PairLink(this, child);
            link.SetEnabled(enabled);
            Children().Add(link);
            Parent().Items().Add(link);
        }

        /// <summary>
        /// The morphed position is the base position plus the offset of every visible control found
        /// under this uid; with no visible controls it equals the position.
        /// </summary>
        public void Reset() =>
            SetMorphedPosition(Parent().FindControls(Uid()).Where(e => e.IsVisible()).Aggregate(Position(), (sum, e) => sum + e.GetPosition(Uid())));

        public abstract Vector3 Position();

        public ISceneObject Parent() => parent;

        public IList<PairLink> Children() => children;

        public Vector3 MorphedPosition() => morphedPosition;

        private void SetMorphedPosition(Vector3 value) => morphedPosition = value;

        public bool IsActive() => active;
        public void SetActive(bool value) => active = value;

        public bool IsLocked() => locked;
        public void SetLocked(bool value) => locked = value;

        public string Uid() => uid;
    }
}
