/*
 * Binds the pose model to a live character atom. It indexes the character's known-name bones by
 * id, wraps each morph that has a bone-center formula as an entry, and builds a bone-to-label
 * index so controls can be found per bone. Create builds the limb tree from BonePosition links
 * that read those bones, so the constructor calls Apply to load the maps before any link exists.
 * Flush and Validate copy values between entries and the character's morphs. SaveState writes a
 * JSON snapshot whose keys match what PoseController.CreateWith reads.
 */
using System.Linq;
using App.Text;
using Core;
using Limbs;
using SimpleJSON;
using UnityEngine;

namespace Pose.Sync
{
    internal class AtomPoseController : LimbBase
    {
        private readonly Atom atom;
        /// <summary>
        /// Holds the weights that GetMorphsFromBank resolves into morphs; the same set is also
        /// handed to MorphAdjuster.
        /// </summary>
        private readonly MorphSet morphSet;

        /// <summary>
        /// Returns the live id-to-bone map, not a copy; BonePosition and CapsuleFollower look up
        /// their own uid in it.
        /// </summary>
        internal System.Collections.Generic.IDictionary<string, DAZBone> GetBones()
        {
            return this.bones;
        }

        /// <summary>
        /// Places the pose in the world at the atom's main controller, whereas PoseController uses
        /// the origin and no rotation.
        /// </summary>
        public override Vector3 Offset()
        {
            return this.GetAtom().mainController.transform.position;
        }

        public override Quaternion Rotation()
        {
            return this.GetAtom().mainController.transform.rotation;
        }

        public override float Width()
        {
            return base.Width();
        }

        /// <summary>
        /// Stores the width, mirrors it into the atom's storable parameter and rebuilds the limbs;
        /// with no atom, only the stored value changes.
        /// </summary>
        public override void SetWidth(float width)
        {
            base.SetWidth(width);

            if (this.GetAtom() == null)
                return;

            this.GetAtom().GetStorableByID(StringResources.GetString177())
                .SetFloatParamValue(StringResources.GetString178(), width);

            this.Refresh();
        }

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
            this.SetGroup(new MorphAdjuster(this, atom, morphSet));

            // Reads the atom's current width through base.SetWidth rather than the override. The
            // override would write the same value back to the atom and call Refresh before any
            // limbs are attached.
            base.SetWidth(this.GetAtom().GetStorableByID(StringResources.GetString177())
                .GetFloatParamValue(StringResources.GetString178()));

            // Loads the bone and morph maps now, because the links that Create adds read bone
            // positions from them.
            this.Apply();
        }

        private bool TryLoad()
        {
            try
            {
                // All three maps are rebuilt from scratch on each call, so entries from an earlier
                // load do not linger.
                this.bones.Clear();
                this.morphs.Clear();
                this.boneMorphs.Clear();
                DAZCharacterSelector selector = this.GetAtom().GetComponentInChildren<DAZCharacterSelector>();
                System.Collections.Generic.List<DAZMorph> allMorphs = selector.morphsControlUI.GetMorphs();

                // Bones are filtered by name but keyed by id, which is the key links use through
                // Uid.
                foreach (DAZBone bone in selector.rootBones.dazBones.Where(item => LimbBase.knownNames.Contains(item.name)))
                    this.bones.Add(bone.id, bone);

                foreach (IParamStore morph in allMorphs.Where(MorphEntry.HasBoneFormulas).Select(MorphEntry.CreateDefault))
                    this.morphs.Add(morph.Label(), morph);

                // Inverts each morph's bone list into bone-to-label sets. For example, morph A on
                // bones x and y plus morph B on y give x mapped to {A} and y mapped to {A, B}.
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

        /// <summary>
        /// Builds two chains of three links, one hanging from Root and one from Right, and returns
        /// the last link of the Right-side chain. The second link is locked only when the chain is
        /// active.
        /// </summary>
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

        /// <summary>
        /// Returns null for a null atom. Owner, Root, Left and Right are attached in that order.
        /// The chain built inactive becomes Top and the active one becomes Bottom, and Refresh runs
        /// only after everything is attached.
        /// </summary>
        internal static AtomPoseController Create(Atom atom, MorphSet morphSet)
        {
            if (atom == null)
                return null;

            AtomPoseController controller = new AtomPoseController(atom, morphSet);
            
            controller.SetOwner(new CapsuleFollower(controller, StringResources.GetString66()));
            
            controller.SetRoot(new BonePosition(controller, StringResources.GetString67()));
            
            controller.SetLeft(new BonePosition(controller, StringResources.GetString68()));
            
            controller.SetRight(new BonePosition(controller, StringResources.GetString69()));
            
            controller.Owner().AttachTo(controller.Root(), true);
            
            controller.Root().AttachTo(controller.Left(), true);
            
            controller.Left().AttachTo(controller.Right(), true);

            controller.SetTop(BuildChain(controller, StringResources.GetString174(), false));
            
            controller.SetBottom(BuildChain(controller, StringResources.GetString175(), true));
            
            controller.Refresh();
            
            return controller;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a bone that no loaded morph targets; the selection is
        /// lazy, so labels are resolved only when the result is enumerated.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<IParamStore> FindControls(string bone)
        {
            return this.boneMorphs[bone].Select(this.GetMorph);
        }

        /// <summary>
        /// Unknown names read as 0, and SetValueByName ignores them, whereas PoseController throws
        /// or logs in these cases.
        /// </summary>
        public override float ReadValue(string name)
        {
            return this.morphs.ContainsKey(name) ? this.morphs[name].Value() : 0;
        }

        public override void SetValueByName(string name, float value)
        {
            if (this.morphs.ContainsKey(name))
                this.morphs[name].SetValue(value);
        }

        /// <summary>
        /// Pulls each entry's value from its DAZ morph through MorphEntry.Show; entries created
        /// disabled keep their own value.
        /// </summary>
        public override void Flush()
        {
            foreach (IParamStore morph in this.morphs.Select(pair => pair.Value))
                morph.Show();
        }

        /// <summary>
        /// Pushes the values of visible entries into their DAZ morphs through Hide, so invisible
        /// entries never overwrite the character.
        /// </summary>
        public override void Validate()
        {
            foreach (IParamStore morph in this.morphs.Select(pair => pair.Value).Where(item => item.IsVisible()))
                morph.Hide();
        }

        public SimpleJSON.JSONClass SaveState()
        {
            return ErrorGuard.SafeInvokeResult<SimpleJSON.JSONClass>(this.BuildState);
        }

        /// <summary>
        /// Treats each weight key of the morph set as a morph uid in the atom's bank, logging and
        /// dropping uids the bank lacks. Entries are created disabled, so Show and Hide leave the
        /// character untouched. ToList runs the lookups and the logging once, when this method is
        /// called.
        /// </summary>
        internal System.Collections.Generic.IEnumerable<IParamStore> GetMorphsFromBank()
        {
            DAZMorphBank bank = MorphSet.GetMorphBank(this.GetAtom());
            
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

        /// <summary>
        /// Snapshot contents: the width; each loaded bone's id with its import world position; and,
        /// for each visible morph, its label, the DAZ morph's current value and its offsets limited
        /// to known bone names.
        /// </summary>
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
            
            return new JSONClass()
            {
                [StringResources.GetString173()] = new JSONData(this.Width()),
                [StringResources.GetString171()] = boneArray,
                [StringResources.GetString172()] = morphArray
            };
        }
    }
}
