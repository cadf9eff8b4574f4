using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Text;
using BRAMETO.BodyNet;
using Core;
using MeshVR;
using UnityEngine;

namespace Tests
{
    /// <summary>
    /// The host's part for a test: a fresh stand-in scene in a fresh current folder, person atoms
    /// built the way the plugin reads them, and a BodyNet added as the host adds a plugin.
    /// </summary>
    internal class Scene
    {
        internal static readonly string[] WeightMorphs = Enumerable.Range(8, 13).Select(Name).ToArray();
        internal static readonly string PrimaryMorph = StringResources.GetString6();
        internal static readonly string SecondaryMorph = StringResources.GetString7();

        /// <summary>
        /// The sixteen bone ids: the four the pose controllers name directly, then the two chains
        /// they build from a prefix and a part. With the hidden strings a chain id is not itself one
        /// of LimbBase's known names, so each bone carries a known name and the id the code looks up.
        /// </summary>
        internal static readonly string[] BoneIds = new[] { 66, 67, 68, 69 }.Select(Name)
            .Concat(new[] { 174, 175 }.SelectMany(prefix => Enumerable.Range(165, 6).Select(part => Name(prefix) + Name(part))))
            .ToArray();

        internal int SiblingCalls;

        internal Scene()
        {
            var folder = Path.Combine(Path.GetTempPath(), "bodynet-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            ErrorGuard.errorHandlers = null;
            ErrorGuard.fatalHandlers = null;
            ErrorGuard.CurrentInfo = null;
            SuperController.NewScene();
            DrawUtils.LineDrawer.ClearDrawn();
        }

        internal static string Name(int index) =>
            (string)typeof(StringResources).GetMethod(nameof(StringResources.GetString0).TrimEnd('0') + index,
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);

        internal Atom AddPerson(string uid)
        {
            var atom = SuperController.singleton.CreateAtom(StringResources.GetString157(), uid);
            var selector = Child<DAZCharacterSelector>(atom.transform, nameof(DAZCharacterSelector), Vector3.zero);
            selector.gender = DAZCharacterSelector.Gender.Female;
            var bank = Child<DAZMorphBank>(selector.transform, nameof(DAZMorphBank), Vector3.zero);
            selector.morphBank1 = selector.femaleMorphBank1 = bank;
            selector.morphsControlUI.morphBank = bank;

            // Each weight morph moves one bone sideways and another up, so between them every bone
            // is named; the two driven morphs move the chain ends up and down.
            for (var index = 0; index < WeightMorphs.Length; index++)
            {
                bank.morphs.Add(Morph(WeightMorphs[index], (BoneIds[index], DAZMorphFormulaTargetType.BoneCenterX, 0.01f * (index + 1)),
                    (BoneIds[index + 3], DAZMorphFormulaTargetType.BoneCenterY, 0.02f)));
            }

            bank.morphs.Add(Morph(PrimaryMorph, (BoneIds[0], DAZMorphFormulaTargetType.BoneCenterY, 0.1f),
                (BoneIds[9], DAZMorphFormulaTargetType.BoneCenterY, 0.2f)));
            bank.morphs.Add(Morph(SecondaryMorph, (BoneIds[1], DAZMorphFormulaTargetType.BoneCenterZ, 0.1f),
                (BoneIds[15], DAZMorphFormulaTargetType.BoneCenterY, -0.2f)));

            selector.rootBones = Child<DAZBones>(selector.transform, nameof(DAZBones), Vector3.zero);
            selector.rootBones.dazBones = BoneIds.Select((id, index) =>
            {
                var position = new Vector3(0.1f * (index % 4) - 0.15f, 1.2f - 0.1f * index, 0.05f * (index % 3));
                var bone = Child<DAZBone>(selector.rootBones.transform, Name(66 + index), position);
                bone.id = id;
                bone.importWorldPosition = position;
                return bone;
            }).ToArray();

            // The pivot below the first bone, the anchor above it.
            Capsule(atom, 208, new Vector3(0f, 0.5f, 0f));
            Capsule(atom, 209, new Vector3(-0.1f, 1.5f, 0f));
            Capsule(atom, 210, new Vector3(-0.1f, 1.5f, 0f));
            Capsule(atom, 211, new Vector3(0.1f, 1.5f, 0f));
            Capsule(atom, 212, new Vector3(0.1f, 1.5f, 0f));

            var scale = Child<JSONStorable>(atom.transform, StringResources.GetString177(), Vector3.zero);
            scale.storeId = StringResources.GetString177();
            scale.RegisterFloat(new JSONStorableFloat(StringResources.GetString178(), 1f, 0.5f, 2f));

            foreach (var id in new[] { StringResources.GetString106(), StringResources.GetString107() })
            {
                var presets = Child<JSONStorable>(atom.transform, id, Vector3.zero);
                presets.storeId = id;
                presets.gameObject.AddComponent<PresetManager>();
            }

            var sibling = Child<MVRScript>(atom.transform, StringResources.GetString179(), Vector3.zero);
            sibling.storeId = "plugin#1_" + StringResources.GetString179();
            sibling.RegisterAction(new JSONStorableAction(StringResources.GetString192(), () => SiblingCalls++));
            return atom;
        }

        internal BodyNet AddPlugin(Atom atom)
        {
            var manager = atom.gameObject.AddComponent<MVRPluginManager>();
            var bodyNet = atom.gameObject.AddComponent<BodyNet>();
            bodyNet.name = "plugin#0_" + nameof(BodyNet);
            bodyNet.manager = manager;
            return bodyNet;
        }

        /// <summary>
        /// Runs a set-up feature's per-frame passes from the engine's frames, as FeatureHost does.
        /// </summary>
        internal static void Drive(BodyNet bodyNet, PluginBase feature) =>
            bodyNet.gameObject.AddComponent<FeatureDriver>().feature = feature;

        internal static DAZMorph GetMorph(Atom atom, string uid) => MorphSet.GetMorphBank(atom).GetMorphByUid(uid);

        internal static T Control<T>(BodyNet bodyNet, string label) where T : UIDynamic =>
            bodyNet.Controls.OfType<T>().SingleOrDefault(c => c.label == label);

        internal static void Click(BodyNet bodyNet, string label) => Control<UIDynamicButton>(bodyNet, label).button.onClick.Invoke();

        private static DAZMorph Morph(string uid, params (string bone, DAZMorphFormulaTargetType type, float multiplier)[] formulas) =>
            new DAZMorph
            {
                uid = uid,
                hasBoneModificationFormulas = true,
                formulas = formulas.Select(f => new DAZMorphFormula { target = f.bone, targetType = f.type, multiplier = f.multiplier }).ToList()
            };

        private static void Capsule(Atom atom, int name, Vector3 position)
        {
            var collider = Child<AutoCollider>(atom.transform, Name(name), position);
            var capsule = Child<CapsuleCollider>(collider.transform, Name(name), position);
            capsule.height = 0.2f;
            capsule.radius = 0.1f;
            collider.hardCollider = capsule;
        }

        private static T Child<T>(Transform parent, string name, Vector3 position) where T : Component, new()
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent);
            child.transform.position = position;
            return child.AddComponent<T>();
        }

        private class FeatureDriver : MonoBehaviour
        {
            internal PluginBase feature;

            private void Update() => feature?.OnUpdate();

            private void FixedUpdate() => feature?.OnLateUpdate();
        }
    }
}
