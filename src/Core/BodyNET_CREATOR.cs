using System.Collections.Generic;
using System.Linq;
using App.Text;
using Core;
using Limbs;
using SimpleJSON;
using UnityEngine;

namespace Core
{
    /// <summary>
    /// A computed value keyed by a fixed index; the value itself lives in a ValueTable, so one slot
    /// can hold different values per table.
    /// </summary>
    internal class ValueSlot
    {
        private static int count;
        private readonly System.Func<PairWalker, float> compute;
        private int index;

        internal int GetIndex()
        {
            return index;
        }

        private void SetIndex(int value)
        {
            index = value;
        }

        internal ValueSlot(System.Func<PairWalker, float> compute)
        {
            this.compute = compute;
            // Indexes come from a static counter shared by all instances, so slot n is the n-th
            // ValueSlot created since the last ResetCount and is an index into ValueTable's slot
            // array.
            SetIndex(count++);
        }

        /// <summary>
        /// Resetting while older slots or tables are still in use lets new slots reuse their
        /// indexes and read or overwrite the same array cells.
        /// </summary>
        internal static void ResetCount()
        {
            count = 0;
        }

        internal static int GetCount()
        {
            return count;
        }

        public float GetValue(ValueTable kvPair)
        {
            return kvPair.GetSlot(this);
        }

        /// <summary>
        /// Recomputes from the table's owner and stores the result in that table only; other tables
        /// keep their old value.
        /// </summary>
        public void Refresh(ValueTable kvPair)
        {
            kvPair.SetSlot(this, compute(kvPair.GetOwner()));
        }
    }

    /// <summary>
    /// Per-owner storage for slot results and neuron key values, addressed by ValueSlot index and
    /// Neuron id.
    /// </summary>
    internal class ValueTable
    {
        private readonly float[] slotValues;
        private readonly float[] keyValues;
        private readonly PairWalker owner;

        internal PairWalker GetOwner()
        {
            return owner;
        }

        internal ValueTable(PairWalker owner)
        {
            this.owner = owner;
            // Both arrays are sized once from the counters at construction, so every ValueSlot and
            // Neuron must be created before any ValueTable; one created later has an index past
            // the end and its Get or Set throws IndexOutOfRangeException.
            slotValues = new float[ValueSlot.GetCount()];
            keyValues = new float[Neuron.IdCounter()];
        }

        internal void SetSlot(ValueSlot slot, float value)
        {
            slotValues[slot.GetIndex()] = value;
        }

        internal float GetSlot(ValueSlot slot)
        {
            return slotValues[slot.GetIndex()];
        }

        internal void SetKey(Neuron neuron, float value)
        {
            keyValues[neuron.Id()] = value;
        }

        internal float GetKey(Neuron neuron)
        {
            return keyValues[neuron.Id()];
        }
    }
}
namespace Limbs
{
    internal class ValueWriter : IChangeHandler
    {
        public void Apply(ValueTable table, Neuron neuron, float value)
        {
            table.SetKey(neuron, value);
        }
    }
}
namespace Pose.Sync
{
    internal class PoseController : LimbBase
    {
        [System.Runtime.CompilerServices.SpecialName]
        public override Quaternion Rotation()
        {
            return Quaternion.identity;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public override Vector3 Offset()
        {
            return Vector3.zero;
        }

        private readonly System.Collections.Generic.IDictionary<string, MorphTarget> targets = new System.Collections.Generic.Dictionary<string, MorphTarget>();
        private readonly System.Collections.Generic.IDictionary<string, IParamStore> morphs = new System.Collections.Generic.Dictionary<string, IParamStore>();

        private readonly System.Collections.Generic.IDictionary<string, System.Collections.Generic.HashSet<string>> boneMorphs = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>();

        private PoseController(System.Collections.Generic.IList<MorphTarget> targetList, System.Collections.Generic.IList<IParamStore> morphList)
        {
            this.SetDriver(new MorphAdjuster(this));
            
            foreach (MorphTarget target in targetList)
                this.targets.Add(target.GetName(), target);

            // IsNew checks labels already added, so when two morphs share a label the first in the
            // list wins and later ones are skipped instead of making Add throw; entries from the
            // extra list therefore never replace parsed presets.
            foreach (IParamStore morph in morphList.Where(IsNew))
            {
                this.morphs.Add(morph.Label(), morph);

                // Builds the reverse index from each bone name to the labels of the morphs that
                // name it; a HashSet keeps each label once per bone.
                foreach (string bone in morph.OptionNames())
                    if (this.boneMorphs.ContainsKey(bone))
                        this.boneMorphs[bone].Add(morph.Label());
                    else
                        this.boneMorphs.Add(bone, new System.Collections.Generic.HashSet<string>() { morph.Label() });
            }
        }

        public override void Flush()
        {
        }

        public override void Validate()
        {
        }

        public override System.Collections.Generic.IEnumerable<IParamStore> FindControls(string bone)
        {
            if (!this.boneMorphs.ContainsKey(bone))
                throw new System.ArgumentException(StringResources.GetString162() + bone);

            // The lookup runs lazily, so a bone-to-label entry with no matching morph only throws
            // when the result is enumerated, not when FindControls returns.
            return this.boneMorphs[bone].Select(label =>
            {
                if (!this.morphs.ContainsKey(label))
                    throw new System.InvalidOperationException(StringResources.GetString206() + bone + StringResources.GetString207() + label);

                return this.morphs[label];
            }).Cast<IParamStore>();
        }

        public override float ReadValue(string name)
        {
            // Throws KeyNotFoundException for an unknown name, unlike SetValueByName, which logs
            // and ignores it.
            return this.morphs[name].Value();
        }

        public override void Apply()
        {
        }

        public override void SetValueByName(string name, float value)
        {
            if(!this.morphs.ContainsKey(name))
            {
                SuperController.LogMessage(StringResources.GetString163() + name + StringResources.GetString164());
                return;
            }
            this.morphs[name].SetValue(value);
        }

        internal MorphTarget GetBone(string name)
        {
            return this.targets[name];
        }

        /// <summary>
        /// Copies every morph value to the target before Validate and Refresh, so both see the
        /// complete set rather than a partly updated one.
        /// </summary>
        internal void Accept(ISceneObject target)
        {
            foreach (System.Collections.Generic.KeyValuePair<string, IParamStore> kvPair in this.morphs)
                target.SetValueByName(kvPair.Key, kvPair.Value.Value());

            target.Validate();
            target.Refresh();
        }

        /// <summary>
        /// Builds two three-link chains, one hung from Root and one from Right, and returns the
        /// last link of the Right chain.
        /// </summary>
        private static LinkedLimb BuildChain(PoseController controller, string prefix, bool active)
        {
            LinkedLimb link1 = new LinkedLimb(controller, prefix + StringResources.GetString165());
            link1.SetActive(active);
            
            LinkedLimb link2 = new LinkedLimb(controller, prefix + StringResources.GetString166());
            link2.SetActive(active);
            // The second link is locked only when the chain is active; an inactive chain leaves
            // every link unlocked.
            link2.SetLocked(active);
            
            LinkedLimb link3 = new LinkedLimb(controller, prefix + StringResources.GetString167());
            link3.SetActive(active);
            
            LinkedLimb link4 = new LinkedLimb(controller, prefix + StringResources.GetString168());
            link4.SetActive(active);
            
            LinkedLimb link5 = new LinkedLimb(controller, prefix + StringResources.GetString169());
            link5.SetActive(active);
            
            LinkedLimb link6 = new LinkedLimb(controller, prefix + StringResources.GetString170());
            link6.SetActive(active);
            
            controller.Root().AttachTo(link1, active);
            link1.AttachTo(link2, active);
            link2.AttachTo(link3, active);
            
            controller.Right().AttachTo(link4, active);
            link4.AttachTo(link5, active);
            link5.AttachTo(link6, active);
            
            return link6;
        }

        internal static PoseController Create(JSONClass json)
        {
            return CreateWith(json, System.Linq.Enumerable.Empty<IParamStore>());
        }

        /// <summary>
        /// Parsed presets come before extra in the list, so a label present in both keeps the
        /// parsed preset.
        /// </summary>
        internal static PoseController CreateWith(JSONClass json, System.Collections.Generic.IEnumerable<IParamStore> extra)
        {
            System.Collections.Generic.List<MorphTarget> targetList = Enumerable.ToList(json[StringResources.GetString171()].AsArray.Childs.Select(MorphTarget.Parse));
            System.Collections.Generic.List<IParamStore> morphList = Enumerable.ToList(json[StringResources.GetString172()]
                    .AsArray.Childs.Select(MorphPreset.Parse).Concat(extra));
            PoseController controller = new PoseController(targetList, morphList);
            
            // Width is optional in the JSON; when absent the controller keeps the width it started
            // with.
            if (json.HasKey(StringResources.GetString173()))
                controller.SetWidth(json[StringResources.GetString173()].AsFloat);
            
            controller.SetOwner(new FixedLimb(controller, StringResources.GetString66()));
            
            controller.SetLinkA(new LinkedLimb(controller, StringResources.GetString67()));
            
            controller.SetLinkB(new LinkedLimb(controller, StringResources.GetString68()));
            
            controller.SetLinkC(new LinkedLimb(controller, StringResources.GetString69()));
            
            ((IControlNode)controller.Owner()).AttachTo(controller.Root(), true);
            
            controller.Root().AttachTo(controller.Left(), true);
            
            controller.Left().AttachTo(controller.Right(), true);

            controller.SetLinkD(BuildChain(controller, StringResources.GetString174(), false));
            
            controller.SetLinkE(BuildChain(controller, StringResources.GetString175(), true));
            
            // Refresh runs last so it sees the whole linked structure.
            controller.Refresh();
            
            return controller;
        }

        private bool IsNew(IParamStore morph)
        {
            return !this.morphs.ContainsKey(morph.Label());
        }
    }
}
namespace Pose.Sync
{
    internal class MorphEntry : MorphedLimb
    {
        private readonly DAZMorph morph;

        private bool active;

        [System.Runtime.CompilerServices.SpecialName]
        public override float DefaultValue()
        {
            return this.morph.morphValue;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public override bool IsVisible()
        {
            // Stays visible while either this entry's own flag or the underlying morph is active,
            // so a morph set to zero here still shows if the morph itself is active.
            return this.active || this.morph.active;
        }

        private bool enabled = true;

        /// <summary>
        /// The starting value is taken from the morph's current value, so a new entry starts in
        /// step with the morph.
        /// </summary>
        private MorphEntry(DAZMorph morph, System.Collections.Generic.IDictionary<string, Vector3> offsets) : base(morph.uid, offsets)
        {
            this.morph = morph;
            this.active = morph.active;
            base.SetValue(morph.morphValue);
        }

        internal static IParamStore Create(DAZMorph morph, bool enabled)
        {
            // A disabled entry still tracks its own value but never writes it back in Hide and
            // never reloads it in Show.
            return new MorphEntry(morph, BuildOffsets(morph)) { enabled = enabled };
        }

        internal static IParamStore CreateDefault(DAZMorph morph)
        {
            return Create(morph, true);
        }

        /// <summary>
        /// Only bone-centre X, Y and Z formulas count; other formula types add no offset.
        /// </summary>
        internal static bool HasBoneTarget(DAZMorphFormula formula)
        {
            DAZMorphFormulaTargetType targetType = formula.targetType;
            
            return targetType == DAZMorphFormulaTargetType.BoneCenterX || targetType == DAZMorphFormulaTargetType.BoneCenterY ||
                   targetType == DAZMorphFormulaTargetType.BoneCenterZ;
        }

        internal static bool HasBoneFormulas(DAZMorph morph)
        {
            // Morphs without bone modification formulas are dropped early, without looking at
            // their formulas.
            return morph.hasBoneModificationFormulas && morph.formulas.Any(HasBoneTarget);
        }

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
                    // This branch only logs, because BuildOffsets filters with HasBoneTarget
                    // first.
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
            // Formulas on the same bone are summed per axis; for example X multipliers 0.2 and 0.1
            // on one bone give an offset of (0.3, 0, 0).
            return morph.formulas.Where(HasBoneTarget).GroupBy(formula => formula.target).ToDictionary(group => group.Key, SumFormulas);
        }

        /// <summary>
        /// Marks the entry active for any value other than exactly zero, which also makes IsVisible
        /// true.
        /// </summary>
        protected override void OnWeightChanged()
        {
            this.active = this.Value() != 0.0;
        }

        /// <summary>
        /// Writes the entry's value into the morph; Validate calls this only for visible entries.
        /// </summary>
        public override void Hide()
        {
            if (this.enabled)
                this.morph.morphValue = this.Value();
        }

        public override void Show()
        {
            if (!this.enabled)
                return;

            base.SetValue(this.morph.morphValue);
            // Takes the active flag from the morph again, discarding the one set by
            // OnWeightChanged.
            this.active = this.morph.active;
        }
    }

    /// <summary>
    /// Derives Pivot and Anchor from named capsule colliders and gives them in the bone's local
    /// frame, shifted by Scale.
    /// </summary>
    internal class CapsuleFollower : BonePosition, IExtendedControlNode, IControlNode
    {
        private readonly AtomPoseController controller;
        private readonly System.Collections.Generic.Dictionary<string, UnityEngine.CapsuleCollider> colliders;

        [System.Runtime.CompilerServices.SpecialName]
        private Vector3 GetBonePosition()
        {
            return this.controller.GetBones()[this.Uid()].transform.position;
        }

        [System.Runtime.CompilerServices.SpecialName]
        private Quaternion GetBoneRotation()
        {
            return this.controller.GetBones()[this.Uid()].transform.rotation;
        }

        [System.Runtime.CompilerServices.SpecialName]
        private Vector3 GetPivotPoint()
        {
            UnityEngine.CapsuleCollider collider = this.colliders[StringResources.GetString208()];
            // The pivot sits one radius along the bone's up axis from the capsule centre.
            return collider.transform.position + collider.radius * this.controller.GetBones()[this.Uid()].transform.up;
        }

        [System.Runtime.CompilerServices.SpecialName]
        private Vector3 GetAnchorPoint()
        {
            Vector3 otherRoot = this.GetSpanPoint(this.colliders[StringResources.GetString209()], this.colliders[StringResources.GetString210()]);
            Vector3 tip = this.GetSpanPoint(this.colliders[StringResources.GetString211()], this.colliders[StringResources.GetString212()]);
            // The anchor is the midpoint of the two span points.
            return Vector3.Lerp(otherRoot, tip, 0.5f);
        }

        private static bool IsTracked(AutoCollider collider)
        {
            string name = collider.name;
            
            return name == StringResources.GetString208() || name == StringResources.GetString209() || name == StringResources.GetString210()
                   || name == StringResources.GetString211() || name == StringResources.GetString212();
        }

        private Vector3 GetSpanPoint(UnityEngine.CapsuleCollider first, UnityEngine.CapsuleCollider second)
        {
            // Goes back half the first capsule's height from its centre, then forward the full
            // height of the second along its own up axis.
            return first.transform.position - first.transform.up.normalized * first.height / 2
                   + second.transform.up.normalized * second.height;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public Vector3 Pivot()
        {
            // The inverse rotation turns the world offset from the bone into bone-local space
            // before Scale is added.
            return Quaternion.Inverse(this.GetBoneRotation()) * (this.GetPivotPoint() - this.GetBonePosition()) + this.Scale();
        }

        [System.Runtime.CompilerServices.SpecialName]
        public Vector3 Anchor()
        {
            return Quaternion.Inverse(this.GetBoneRotation()) * (this.GetAnchorPoint() - this.GetBonePosition()) + this.Scale();
        }

        internal CapsuleFollower(AtomPoseController controller, string name) : base(controller, name)
        {
            this.controller = controller;

            // Only the five named colliders are kept, and each hard collider is cast to
            // CapsuleCollider, so a non-capsule hard collider throws InvalidCastException here;
            // two with the same name make ToDictionary throw.
            this.colliders = this.controller.GetAtom().GetComponentsInChildren<AutoCollider>(true).Where(IsTracked)
                .ToDictionary(collider => collider.name, collider => (UnityEngine.CapsuleCollider)collider.hardCollider);
        }
    }

    internal class BonePosition : LimbLink
    {
        private readonly AtomPoseController controller;

        [System.Runtime.CompilerServices.SpecialName]
        public override Vector3 Position()
        {
            // Uses the bone's imported world position rather than its live transform, unlike
            // CapsuleFollower.
            return this.controller.GetBones()[this.Uid()].importWorldPosition;
        }

        internal BonePosition(AtomPoseController controller, string name) : base(controller, name)
        {
            this.controller = controller;
        }
    }

    internal class AtomPoseController : LimbBase
    {
        private readonly Atom atom;
        private readonly MorphSet morphSet;

        [System.Runtime.CompilerServices.SpecialName]
        internal System.Collections.Generic.IDictionary<string, DAZBone> GetBones()
        {
            return this.bones;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public override Vector3 Offset()
        {
            return this.GetAtom().mainController.transform.position;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public override Quaternion Rotation()
        {
            return this.GetAtom().mainController.transform.rotation;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public override float Width()
        {
            return base.Width();
        }

        [System.Runtime.CompilerServices.SpecialName]
        public override void SetWidth(float width)
        {
            base.SetWidth(width);

            // Without an atom only the stored width changes and nothing is pushed to the scene or
            // refreshed.
            if (this.GetAtom() == null)
                return;

            this.GetAtom().GetStorableByID(StringResources.GetString177())
                .SetFloatParamValue(StringResources.GetString178(), width);

            this.Refresh();
        }

        [System.Runtime.CompilerServices.SpecialName]
        internal Atom GetAtom()
        {
            return this.atom;
        }

        private readonly System.Collections.Generic.IDictionary<string, DAZBone> bones =
            new System.Collections.Generic.Dictionary<string, DAZBone>();

        private readonly System.Collections.Generic.IDictionary<string, IParamStore> morphs =
            new System.Collections.Generic.Dictionary<string, IParamStore>();

        private readonly System.Collections.Generic.IDictionary<string, System.Collections.Generic.HashSet<string>> boneMorphs 
            = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>();

        internal AtomPoseController(Atom atom, MorphSet morphSet)
        {
            this.atom = atom;
            this.morphSet = morphSet;
            this.SetDriver(new MorphAdjuster(this, atom, morphSet));

            // The base setter is used so construction does not write back to the atom or Refresh
            // before the links exist.
            base.SetWidth(this.GetAtom().GetStorableByID(StringResources.GetString177())
                .GetFloatParamValue(StringResources.GetString178()));

            this.Apply();
        }

        private bool TryLoad()
        {
            // Clears all three maps first so a retry after a partial failure starts empty and
            // never hits a duplicate-key Add.
            try
            {
                this.bones.Clear();
                this.morphs.Clear();
                this.boneMorphs.Clear();
                DAZCharacterSelector selector = this.GetAtom().GetComponentInChildren<DAZCharacterSelector>();
                System.Collections.Generic.List<DAZMorph> allMorphs = selector.morphsControlUI.GetMorphs();

                // Only bones whose names are in knownNames are stored, so bone lookups by other
                // ids fail.
                foreach (DAZBone bone in selector.rootBones.dazBones.Where(item => LimbBase.knownNames.Contains(item.name)))
                    this.bones.Add(bone.id, bone);

                // Only morphs with bone formulas become entries, all enabled.
                foreach (IParamStore morph in allMorphs.Where(MorphEntry.HasBoneFormulas).Select(MorphEntry.CreateDefault))
                    this.morphs.Add(morph.Label(), morph);

                foreach (IParamStore morph in this.morphs.Select(pair => pair.Value))
                foreach (string bone in morph.OptionNames())
                    if (this.boneMorphs.ContainsKey(bone))
                        this.boneMorphs[bone].Add(morph.Label());
                    else
                        this.boneMorphs.Add(bone, new System.Collections.Generic.HashSet<string>() { morph.Label() });

                return true;
            }
            catch (System.InvalidOperationException)
            {
                return false;
            }
        }

        public override void Apply()
        {
            // Loads once. If the character panel is still loading, TryLoad gives up and the maps
            // stay as far as they got until a later Apply loads them again.
            this.TryLoad();
        }

        private static BonePosition BuildChain(AtomPoseController controller, string prefix, bool active)
        {
            BonePosition link1 = new BonePosition(controller, prefix + StringResources.GetString165());
            link1.SetActive(active);
            
            BonePosition link2 = new BonePosition(controller, prefix + StringResources.GetString166());
            
            link2.SetActive(active);
            link2.SetLocked(active);
            
            BonePosition link3 = new BonePosition(controller, prefix + StringResources.GetString167());
            
            link3.SetActive(active);
            
            BonePosition link4 = new BonePosition(controller, prefix + StringResources.GetString168());
            
            link4.SetActive(active);
            
            BonePosition link5 = new BonePosition(controller, prefix + StringResources.GetString169());
            
            link5.SetActive(active);
            
            BonePosition link6 = new BonePosition(controller, prefix + StringResources.GetString170());
            
            link6.SetActive(active);

            controller.Root().AttachTo(link1, active);
            
            link1.AttachTo(link2, active);
            
            link2.AttachTo(link3, active);
            
            controller.Right().AttachTo(link4, active);
            
            link4.AttachTo(link5, active);
            
            link5.AttachTo(link6, active);
            
            return link6;
        }

        internal static AtomPoseController Create(Atom atom, MorphSet morphSet)
        {
            // A null atom gives a null controller rather than an exception.
            if (atom == null)
                return null;

            AtomPoseController controller = new AtomPoseController(atom, morphSet);
            
            controller.SetOwner(new CapsuleFollower(controller, StringResources.GetString66()));
            
            controller.SetLinkA(new BonePosition(controller, StringResources.GetString67()));
            
            controller.SetLinkB(new BonePosition(controller, StringResources.GetString68()));
            
            controller.SetLinkC(new BonePosition(controller, StringResources.GetString69()));
            
            ((IControlNode)controller.Owner()).AttachTo(controller.Root(), true);
            
            controller.Root().AttachTo(controller.Left(), true);
            
            controller.Left().AttachTo(controller.Right(), true);

            controller.SetLinkD(BuildChain(controller, StringResources.GetString174(), false));
            
            controller.SetLinkE(BuildChain(controller, StringResources.GetString175(), true));
            
            controller.Refresh();
            
            return controller;
        }

        public override System.Collections.Generic.IEnumerable<IParamStore> FindControls(string bone)
        {
            // Throws KeyNotFoundException for a bone no morph names, unlike PoseController, which
            // raises ArgumentException.
            return this.boneMorphs[bone].Select(this.GetMorph).Cast<IParamStore>();
        }

        public override float ReadValue(string name)
        {
            // An unknown name reads as 0 and SetValueByName ignores it, so callers cannot tell a
            // missing morph from a zero one.
            return this.morphs.ContainsKey(name) ? this.morphs[name].Value() : 0;
        }

        public override void SetValueByName(string name, float value)
        {
            if (this.morphs.ContainsKey(name))
                this.morphs[name].SetValue(value);
        }

        /// <summary>
        /// Reloads every entry from its morph; Validate pushes only visible entries back.
        /// </summary>
        public override void Flush()
        {
            foreach (IParamStore morph in this.morphs.Select(pair => pair.Value))
                morph.Show();
        }

        public override void Validate()
        {
            foreach (IParamStore morph in this.morphs.Select(pair => pair.Value).Where(item => item.IsVisible()))
                morph.Hide();
        }

        public SimpleJSON.JSONClass SaveState()
        {
            // BuildState runs through ErrorGuard.SafeInvokeResult, so a failure while building the
            // state does not reach the caller directly.
            return ErrorGuard.SafeInvokeResult<SimpleJSON.JSONClass>(this.BuildState);
        }

        internal System.Collections.Generic.IEnumerable<IParamStore> GetMorphsFromBank()
        {
            DAZMorphBank bank = MorphSet.GetMorphBank(this.GetAtom());
            
            // ToList runs the lookups right away, so missing uids are logged on this call and not
            // later; bank entries are created disabled so they never write to the character.
            return Enumerable.ToList(this.morphSet.GetWeights()
                .Select(pair =>
                {
                    DAZMorph morph = bank.GetMorphByUid(pair.Key);
                    if (morph == null)
                        SuperController.LogMessage(StringResources.GetString213() + pair.Key);
                    return morph;
                })
                .Where(morph => morph != null).Where(MorphEntry.HasBoneFormulas)
                .Select(morph => MorphEntry.Create(morph, false)));
        }

        private IParamStore GetMorph(string name)
        {
            return this.morphs[name];
        }

        private SimpleJSON.JSONClass BuildState()
        {
            JSONArray boneArray = new JSONArray();
            JSONArray morphArray = new JSONArray();

            foreach (System.Collections.Generic.KeyValuePair<string, DAZBone> bone in this.bones)
                boneArray.Add(new JSONClass()
                {
                    [StringResources.GetString25()] = bone.Key,
                    [StringResources.GetString24()] = JsonExtensions.ToJsonObject(bone.Value.importWorldPosition)
                });

            // Only visible morphs are saved, and within each only offsets on known bones, which
            // keeps the output in step with what Create reads back.
            foreach (IParamStore morph in this.morphs.Select(pair => pair.Value).Where(item => item.IsVisible()))
            {
                JSONArray offsets = new JSONArray();

                foreach (System.Collections.Generic.KeyValuePair<string, Vector3> position in morph.NamedPositions().Where(item => LimbBase.knownNames.Contains(item.Key)))
                    offsets.Add(new JSONClass()
                    {
                        [StringResources.GetString25()] = position.Key,
                        [StringResources.GetString24()] = JsonExtensions.ToJsonObject(position.Value)
                    });

                morphArray.Add(new JSONClass()
                {
                    [StringResources.GetString159()] = morph.Label(),
                    [StringResources.GetString161()] = new JSONData(morph.DefaultValue()),
                    [StringResources.GetString160()] = offsets
                });
            }
            
            // These keys match those CreateWith reads, so this output can be loaded again as a
            // PoseController.
            return new JSONClass()
            {
                [StringResources.GetString173()] = new JSONData(this.Width()),
                [StringResources.GetString171()] = boneArray,
                [StringResources.GetString172()] = morphArray
            };
        }
    }
}
