/*
 * Base for a limb-like scene object with an owner node, five named control nodes, a list of links
 * and a morph adjuster. Subclasses set the nodes through the protected setters and supply
 * rotation, offset, control lookup and value access. Links are added to Items by LimbLink.AttachTo
 * on nodes whose parent is this object. Refresh recomputes morphed positions for the owner and the
 * far end of each link. Height needs the owner, top and bottom set and measures from their morphed
 * positions, so it should follow Refresh.
 */
using System.Collections.Generic;
using App.Text;
using Core;
using UnityEngine;

namespace Limbs {
    internal abstract class LimbBase : ISceneObject {
        /// <summary>
        /// The set is static, so one set of names is shared by every subclass and instance.
        /// </summary>
        protected static readonly HashSet<string> knownNames = new HashSet<string> {
            StringResources.GetString66(),
            StringResources.GetString67(),
            StringResources.GetString68(),
            StringResources.GetString69(),
            StringResources.GetString70(),
            StringResources.GetString71(),
            StringResources.GetString72(),
            StringResources.GetString73(),
            StringResources.GetString74(),
            StringResources.GetString75(),
            StringResources.GetString76(),
            StringResources.GetString77(),
            StringResources.GetString78(),
            StringResources.GetString79(),
            StringResources.GetString80(),
            StringResources.GetString81()
        };

        private IExtendedControlNode owner;
        private IControlNode root, left, right, top, bottom;
        /// <summary>
        /// Width starts at 1 until a subclass or caller sets it.
        /// </summary>
        private float width = 1f;
        
        private readonly IList<PairLink> items = new List<PairLink>();

        private MorphAdjuster group;

        public abstract Quaternion Rotation();
        public abstract Vector3 Offset();

        public abstract void Flush();
        public abstract void Validate();

        public abstract IEnumerable<IParamStore> FindControls(string uid);

        public abstract float ReadValue(string name);

        public abstract void Apply();

        public abstract void SetValueByName(string name, float value);

        public IExtendedControlNode Owner() => owner;
        protected void SetOwner(IExtendedControlNode node) => owner = node;

        public IControlNode Root() => root;
        protected void SetRoot(IControlNode node) => root = node;

        public IControlNode Left() => left;
        protected void SetLeft(IControlNode node) => left = node;

        public IControlNode Right() => right;
        protected void SetRight(IControlNode node) => right = node;

        public IControlNode Top() => top;
        protected void SetTop(IControlNode node) => top = node;

        public IControlNode Bottom() => bottom;
        protected void SetBottom(IControlNode node) => bottom = node;

        public virtual float Width() => width;

        public virtual void SetWidth(float value) => width = value;

        /// <summary>
        /// Measures anchor and pivot heights relative to the top-bottom midpoint and returns pivot
        /// / (pivot - anchor); equal heights divide by zero and give an infinite or NaN float
        /// rather than an exception.
        /// </summary>
        public float Height() {
            var middle = Vector3.Lerp(Top().MorphedPosition(), Bottom().MorphedPosition(), .5f);
            var anchorOffset = Vector3.Dot(Owner().Anchor() - middle, Vector3.up);
            var pivotOffset = Vector3.Dot(Owner().Pivot() - middle, Vector3.up);
            // For a FixedLimb owner (anchor y 1, pivot y -1) with midpoint height m, this gives (1
            // + m) / 2, so m = 0 gives 0.5; MorphAdjuster.Adjust uses this value as the current
            // height.
            return pivotOffset / (pivotOffset - anchorOffset);
        }

        public IList<PairLink> Items() => items;

        public MorphAdjuster Group() => group;
        protected void SetGroup(MorphAdjuster adjuster) => group = adjuster;

        /// <summary>
        /// Resets the owner before the far end of each link so linked nodes use the owner's updated
        /// morphed position.
        /// </summary>
        public void Refresh() {
            Owner().Reset();
            // Nodes that are only the first end of a link, other than the owner, keep their
            // earlier morphed position here.
            foreach (var link in Items()) link.GetSecond().Reset();
        }
    }
}
