/*
 * Drives a primary and a secondary morph so that a body's measured height moves toward a requested
 * length. MorphDriver wraps one morph and clamps every write to its range times a scale factor.
 * Adjust reads the current height from the body and turns the relative error into a step. It moves
 * the primary morph against that step and moves the secondary morph by half of the primary's
 * requested change. Repeated calls close in on the target one step at a time.
 */
using App.Text;
using UnityEngine;

namespace Core {
    internal class MorphAdjuster {
        /// <summary>
        /// Reading a driver with a null morph gives 0, but writing to it throws, so a missing morph
        /// only shows up once Adjust writes.
        /// </summary>
        internal class MorphDriver {
            private readonly DAZMorph morph;
            private readonly float min, max;

            private float scale = 1f;
            internal MorphDriver(DAZMorph morph, float min, float max) {
                this.morph = morph;
                this.min = min;
                this.max = max;
            }

            internal float GetValue() => morph?.morphValue ?? 0f;

            internal void SetValue(float value) {
                if (morph == null) throw new System.InvalidOperationException(StringResources.GetString82());

                // Both bounds scale together, so with min -0.5, max 1 and scale 2 a write is
                // clamped to [-1, 2].
                morph.morphValue = Mathf.Clamp(value, min * GetScale(), max * GetScale());
            }

            internal float GetScale() => scale;
            internal void SetScale(float value) => scale = value;
        }

        private MorphDriver primary, secondary;

        private readonly ISceneObject body;

        internal MorphDriver GetPrimary() => primary;
        private void SetPrimary(MorphDriver driver) => primary = driver;

        internal MorphDriver GetSecondary() => secondary;
        private void SetSecondary(MorphDriver driver) => secondary = driver;

        internal ISceneObject GetBody() => body;

        internal MorphAdjuster(ISceneObject body) {
            this.body = body;
        }

        internal MorphAdjuster(ISceneObject body, DAZMorph primaryMorph, DAZMorph secondaryMorph) : this(body) {
            // The primary morph may move either way by up to 1, and the secondary morph may go
            // down only to -0.5.
            SetPrimary(new MorphDriver(primaryMorph, -1f, 1f));
            SetSecondary(new MorphDriver(secondaryMorph, -.5f, 1f));
        }

        /// <summary>
        /// The morph uids come from the set's prefix and suffix; a lookup that finds nothing leaves
        /// a driver whose morph is null.
        /// </summary>
        internal MorphAdjuster(ISceneObject body, Atom atom, MorphSet morphs) :
            this(body, morphs.FindMorph(atom, morphs.GetPrefix()), morphs.FindMorph(atom, morphs.GetSuffix())) { }

        internal void Adjust(float length) {
            // With no body there is no height to measure, so the morphs stay as they are.
            if (GetBody() == null) return;

            var current = GetBody().Height();
            var delta = length - current;
            // The step is the relative error plus a fixed 0.01 in the error's direction; for
            // height 2 and length 2.5 this gives 0.25 + 0.01 = 0.26.
            var step = Mathf.Sign(delta) * .01f + delta / current;

            SuperController.LogMessage(string.Format(StringResources.GetString23(), current, step));

            var previous = GetPrimary().GetValue();
            var target = GetPrimary().GetValue() - step;
            GetPrimary().SetValue(target);
            // The secondary morph follows the requested primary change, not the clamped one;
            // previous 0.3 and step 0.26 give target 0.04, so the secondary morph changes by
            // -0.13.
            GetSecondary().SetValue(GetSecondary().GetValue() + (target - previous) / 2f);
        }
    }
}
