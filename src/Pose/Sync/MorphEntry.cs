/*
 * Wraps one DAZ morph as a parameter whose options are bones and whose offsets are the summed
 * multipliers of its bone-center formulas. The entry keeps its own value. Show copies the morph's
 * value in and Hide copies the entry's value out, and each does so only when the entry is enabled.
 */
using System.Linq;
using App.Text;
using Core;
using Limbs;
using UnityEngine;

namespace Pose.Sync
{
    internal class MorphEntry : MorphedLimb
    {
        private readonly DAZMorph morph;

        /// <summary>
        /// Set when the entry's own value becomes nonzero; it is seeded from the morph and taken
        /// from the morph again on Show.
        /// </summary>
        private bool active;

        public override float DefaultValue()
        {
            return this.morph.morphValue;
        }

        /// <summary>
        /// Counts as visible when either the entry's flag or the DAZ morph itself is active.
        /// </summary>
        public override bool IsVisible()
        {
            return this.active || this.morph.active;
        }

        /// <summary>
        /// When false, Hide and Show do nothing, so the entry never reads or writes the DAZ morph
        /// after construction.
        /// </summary>
        private bool enabled = true;

        private MorphEntry(DAZMorph morph, System.Collections.Generic.IDictionary<string, Vector3> offsets) : base(morph.uid, offsets)
        {
            this.morph = morph;
            this.active = morph.active;
            base.SetValue(morph.morphValue);
        }

        internal static IParamStore Create(DAZMorph morph, bool enabled)
        {
            return new MorphEntry(morph, BuildOffsets(morph)) { enabled = enabled };
        }

        internal static IParamStore CreateDefault(DAZMorph morph)
        {
            return Create(morph, true);
        }

        internal static bool HasBoneTarget(DAZMorphFormula formula)
        {
            DAZMorphFormulaTargetType targetType = formula.targetType;
            
            return targetType == DAZMorphFormulaTargetType.BoneCenterX || targetType == DAZMorphFormulaTargetType.BoneCenterY ||
                   targetType == DAZMorphFormulaTargetType.BoneCenterZ;
        }

        /// <summary>
        /// A morph qualifies only if it flags bone modifications and has at least one BoneCenter X,
        /// Y or Z formula.
        /// </summary>
        internal static bool HasBoneFormulas(DAZMorph morph)
        {
            return morph.hasBoneModificationFormulas && morph.formulas.Any(HasBoneTarget);
        }

        /// <summary>
        /// Adds the multiplier to the axis the formula names; other target types are logged and
        /// leave the offset unchanged, though BuildOffsets filters them out first.
        /// </summary>
        private static Vector3 AddFormula(Vector3 offset, DAZMorphFormula formula)
        {
            switch (formula.targetType)
            {
                case DAZMorphFormulaTargetType.BoneCenterX:
                    offset.x += formula.multiplier;
                    break;
                
                case DAZMorphFormulaTargetType.BoneCenterY:
                    offset.y += formula.multiplier;
                    break;
                
                case DAZMorphFormulaTargetType.BoneCenterZ:
                    offset.z += formula.multiplier;
                    break;
                
                default:
                    SuperController.LogMessage(string.Format(StringResources.GetString176(), formula.targetType));
                    break;
            }

            return offset;
        }

        private static Vector3 SumFormulas(System.Collections.Generic.IEnumerable<DAZMorphFormula> formulas)
        {
            return formulas.Aggregate(Vector3.zero, AddFormula);
        }

        private static System.Collections.Generic.IDictionary<string, Vector3> BuildOffsets(DAZMorph morph)
        {
            // Groups bone-center formulas by target bone and sums each group. For example, X 0.2,
            // Y 0.1 and X 0.3 on one bone give (0.5, 0.1, 0).
            return morph.formulas.Where(HasBoneTarget).GroupBy(formula => formula.target).ToDictionary(group => group.Key, SumFormulas);
        }

        protected override void OnWeightChanged()
        {
            this.active = this.Value() != 0.0;
        }

        public override void Hide()
        {
            if (this.enabled)
                this.morph.morphValue = this.Value();
        }

        public override void Show()
        {
            if (!this.enabled)
                return;

            // Reloads the value through base.SetValue, then takes active from the morph rather
            // than from the value.
            base.SetValue(this.morph.morphValue);
            this.active = this.morph.active;
        }
    }
}
