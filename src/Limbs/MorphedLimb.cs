/*
 * Parameter store with one weight and a table of named offset vectors. Each named position is the
 * weight times its offset, so a weight of 0 yields zero vectors. SetValue calls a hook that
 * subclasses may override.
 */
using System.Collections.Generic;
using Core;
using UnityEngine;

namespace Limbs {
    internal abstract class MorphedLimb : IParamStore {
        private float currentValue;
        protected readonly IDictionary<string, Vector3> offsets;
        private readonly string label;

        protected MorphedLimb(string label, IDictionary<string, Vector3> offsets) {
            this.label = label;
            this.offsets = offsets;
        }

        public abstract bool IsVisible();

        public abstract float DefaultValue();

        public string Label() => label;

        public float Value() => currentValue;

        public void SetValue(float value) {
            // The value is stored before the hook runs, so an override reads the new value.
            currentValue = value;
            OnWeightChanged();
        }

        public IEnumerable<string> OptionNames() => offsets.Keys;

        public IEnumerable<KeyValuePair<string, Vector3>> NamedPositions() => offsets;

        /// <summary>
        /// Value 0.5 with offset (0, 2, 0) gives (0, 1, 0); a name missing from the table throws
        /// KeyNotFoundException.
        /// </summary>
        public Vector3 GetPosition(string name) => Value() * offsets[name];

        protected virtual void OnWeightChanged() { }

        public virtual void Show() { }

        public virtual void Hide() { }
    }
}
