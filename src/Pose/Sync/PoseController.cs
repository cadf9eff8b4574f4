/*
 * Holds a pose read from JSON with no live character behind it. Bone targets come from the bone
 * array, and parameters come from the morph array plus any extras, with a bone-to-label index for
 * finding controls. The JSON keys match those AtomPoseController.SaveState writes. The limb tree
 * mirrors the atom controller's, built from LinkedLimb links under a FixedLimb owner and placed at
 * the origin with no rotation. Accept copies every parameter value into another scene object, so a
 * stored pose can be applied to a character.
 */
using System.Linq;
using App.Text;
using Core;
using Limbs;
using SimpleJSON;
using UnityEngine;

namespace Pose.Sync
{
    internal class PoseController : LimbBase
    {
        public override Quaternion Rotation()
        {
            return Quaternion.identity;
        }

        public override Vector3 Offset()
        {
            return Vector3.zero;
        }

        private readonly System.Collections.Generic.IDictionary<string, MorphTarget> targets = new System.Collections.Generic.Dictionary<string, MorphTarget>();
        private readonly System.Collections.Generic.IDictionary<string, IParamStore> morphs = new System.Collections.Generic.Dictionary<string, IParamStore>();

        private readonly System.Collections.Generic.IDictionary<string, System.Collections.Generic.HashSet<string>> boneMorphs = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>();

        private PoseController(System.Collections.Generic.IList<MorphTarget> targetList, System.Collections.Generic.IList<IParamStore> morphList)
        {
            this.SetGroup(new MorphAdjuster(this));
            
            // Bone names must be unique, because Add throws on a repeated name.
            foreach (MorphTarget target in targetList)
                this.targets.Add(target.GetName(), target);

            // IsNew checks the map while the lazy Where runs, so among morphs that share a label
            // only the first is kept. JSON morphs come before extras, so an extra with the same
            // label as a JSON morph is dropped.
            foreach (IParamStore morph in morphList.Where(IsNew))
            {
                this.morphs.Add(morph.Label(), morph);

                foreach (string bone in morph.OptionNames())
                    if (this.boneMorphs.ContainsKey(bone))
                        this.boneMorphs[bone].Add(morph.Label());
                    else
                        this.boneMorphs.Add(bone, new System.Collections.Generic.HashSet<string>() { morph.Label() });
            }
        }

        /// <summary>
        /// There is no character to sync, so Flush, Validate and Apply do nothing here.
        /// </summary>
        public override void Flush()
        {
        }

        public override void Validate()
        {
        }

        public override System.Collections.Generic.IEnumerable<IParamStore> FindControls(string bone)
        {
            // Unknown bones throw ArgumentException at once; the label check inside the selection
            // runs only when the result is enumerated.
            if (!this.boneMorphs.ContainsKey(bone))
                throw new System.ArgumentException(StringResources.GetString162() + bone);

            return this.boneMorphs[bone].Select(label =>
            {
                if (!this.morphs.ContainsKey(label))
                    throw new System.InvalidOperationException(StringResources.GetString206() + bone + StringResources.GetString207() + label);

                return this.morphs[label];
            });
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown name, unlike SetValueByName, which logs and
        /// returns.
        /// </summary>
        public override float ReadValue(string name)
        {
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

        /// <summary>
        /// Throws KeyNotFoundException for a name that was not in the bone array.
        /// </summary>
        internal MorphTarget GetBone(string name)
        {
            return this.targets[name];
        }

        /// <summary>
        /// Sets every value by label first, then calls Validate and Refresh once. With an
        /// AtomPoseController target, labels it does not know are skipped, and Validate writes the
        /// visible entries into the character.
        /// </summary>
        internal void Accept(ISceneObject target)
        {
            foreach (System.Collections.Generic.KeyValuePair<string, IParamStore> kvPair in this.morphs)
                target.SetValueByName(kvPair.Key, kvPair.Value.Value());

            target.Validate();
            target.Refresh();
        }

        /// <summary>
        /// Same shape as AtomPoseController.BuildChain, but with LinkedLimb links: three-link
        /// chains from Root and from Right, the second link locked when active, and the last link
        /// returned.
        /// </summary>
        private static LinkedLimb BuildChain(PoseController controller, string prefix, bool active)
        {
            LinkedLimb link1 = new LinkedLimb(controller, prefix + StringResources.GetString165());
            link1.SetActive(active);
            
            LinkedLimb link2 = new LinkedLimb(controller, prefix + StringResources.GetString166());
            link2.SetActive(active);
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
            // Parses a pose with no extra parameters.
            return CreateWith(json, System.Linq.Enumerable.Empty<IParamStore>());
        }

        internal static PoseController CreateWith(JSONClass json, System.Collections.Generic.IEnumerable<IParamStore> extra)
        {
            // Each bone entry parses to a MorphTarget and each morph entry to a MorphPreset;
            // extras are appended after the parsed morphs.
            System.Collections.Generic.List<MorphTarget> targetList = Enumerable.ToList(json[StringResources.GetString171()].AsArray.Childs.Select(MorphTarget.Parse));
            System.Collections.Generic.List<IParamStore> morphList = Enumerable.ToList(json[StringResources.GetString172()]
                    .AsArray.Childs.Select(MorphPreset.Parse).Concat(extra));
            PoseController controller = new PoseController(targetList, morphList);
            
            // Width is set only when the JSON has the width key.
            if (json.HasKey(StringResources.GetString173()))
                controller.SetWidth(json[StringResources.GetString173()].AsFloat);
            
            // The wiring order matches AtomPoseController.Create, with a FixedLimb owner and
            // Refresh last.
            controller.SetOwner(new FixedLimb(controller, StringResources.GetString66()));
            
            controller.SetRoot(new LinkedLimb(controller, StringResources.GetString67()));
            
            controller.SetLeft(new LinkedLimb(controller, StringResources.GetString68()));
            
            controller.SetRight(new LinkedLimb(controller, StringResources.GetString69()));
            
            controller.Owner().AttachTo(controller.Root(), true);
            
            controller.Root().AttachTo(controller.Left(), true);
            
            controller.Left().AttachTo(controller.Right(), true);

            controller.SetTop(BuildChain(controller, StringResources.GetString174(), false));
            
            controller.SetBottom(BuildChain(controller, StringResources.GetString175(), true));
            
            controller.Refresh();
            
            return controller;
        }

        private bool IsNew(IParamStore morph)
        {
            return !this.morphs.ContainsKey(morph.Label());
        }
    }
}
