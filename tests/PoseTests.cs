/*
 * Exercises the pose layer on a person built by Scene. AtomPoseController reads and writes the
 * live morph bank, while a PoseController rebuilt from its SaveState and morph list must show the
 * same bones and controls. Current is the shared entry point: it adds a person and plugin, lets a
 * test edit the morph bank, then creates the controller. The last test covers JSONNode.MergeInto,
 * which merges objects key by key and arrays index by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;
using BRAMETO.BodyNet;
using Core;
using Pose.Sync;
using SimpleJSON;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PoseTests
    {
        /// <summary>A person's pose controller, after the given change to its morph bank.</summary>
        internal static AtomPoseController Current(Scene scene, out BodyNet bodyNet, Action<List<DAZMorph>> editMorphs = null)
        {
            var person = scene.AddPerson(StringResources.GetString202());
            bodyNet = scene.AddPlugin(person);
            // The edit runs after the person exists but before Create, so the controller sees the
            // edited bank.
            editMorphs?.Invoke(MorphSet.GetMorphBank(person).morphs);
            return AtomPoseController.Create(person, MorphSet.Create(bodyNet));
        }

        [Fact]
        public void MorphWritesAreClampedToTheRangeTimesTheScaleAndAMissingMorphReadsZeroAndRefusesWrites()
        {
            var current = Current(new Scene(), out _, morphs => morphs.RemoveAll(m => m.uid == Scene.SecondaryMorph));
            var primary = Scene.GetMorph(current.GetAtom(), Scene.PrimaryMorph);
            var adjuster = current.Group();

            // With scale 2, a write of 5 lands at 2 and a write of -5 at -2, so the clamp is a
            // range of -1 to 1 times the scale.
            adjuster.GetPrimary().SetScale(2f);
            adjuster.GetPrimary().SetValue(5f);
            Assert.Equal(2f, primary.morphValue);
            adjuster.GetPrimary().SetValue(-5f);
            Assert.Equal(-2f, primary.morphValue);

            // The secondary morph was removed from the bank, so reading it gives 0 and writing it
            // throws.
            Assert.Equal(0f, adjuster.GetSecondary().GetValue());
            Assert.Throws<InvalidOperationException>(() => adjuster.GetSecondary().SetValue(0.5f));
        }

        [Fact]
        public void UnknownBonesThrowEachTheirOwnWayAndAnUnknownMorphIsLoggedAndIgnored()
        {
            var current = Current(new Scene(), out _);
            var pose = PoseController.CreateWith(current.SaveState(), current.GetMorphsFromBank());
            var unknown = StringResources.GetString1();

            // The same unknown bone throws ArgumentException from the rebuilt controller and
            // KeyNotFoundException from the live one.
            Assert.Throws<ArgumentException>(() => pose.FindControls(unknown));
            Assert.Throws<KeyNotFoundException>(() => current.FindControls(unknown));
            // Setting a value by an unknown name must not throw; it only logs a message built
            // around that name.
            pose.SetValueByName(unknown, 1f);

            Assert.Contains(Scene.Name(163) + unknown + Scene.Name(164), SuperController.Messages);
        }

        [Fact]
        public void ASavedPoseLoadsBackWithTheSameBonesAndMorphOffsetsSummedPerAxis()
        {
            var bone = Scene.BoneIds[0];
            // Two BoneCenterX formulas on one bone sum to 0.25 + 0.5 = 0.75 and Y stays 0.125,
            // while the second bone gets Z = 1; the expected vectors come from the multipliers,
            // not from morphValue.
            var summed = new DAZMorph
            {
                uid = StringResources.GetString1(), active = true, morphValue = 0.5f, hasBoneModificationFormulas = true,
                formulas = new[] { (bone, DAZMorphFormulaTargetType.BoneCenterX, 0.25f), (bone, DAZMorphFormulaTargetType.BoneCenterX, 0.5f),
                        (bone, DAZMorphFormulaTargetType.BoneCenterY, 0.125f), (Scene.BoneIds[1], DAZMorphFormulaTargetType.BoneCenterZ, 1f) }
                    .Select(f => new DAZMorphFormula { target = f.Item1, targetType = f.Item2, multiplier = f.Item3 }).ToList()
            };
            var current = Current(new Scene(), out _, morphs => morphs.Add(summed));

            var pose = PoseController.CreateWith(current.SaveState(), current.GetMorphsFromBank());

            // Every bone's offset in the rebuilt pose must equal the import position Scene gave
            // it.
            Assert.All(Scene.BoneIds, id => Assert.Equal(current.GetBones()[id].importWorldPosition, pose.GetBone(id).GetOffset()));
            foreach (var id in Scene.BoneIds.Take(4))
            {
                Assert.Equal(Shown(current, id), Shown(pose, id));
            }

            Assert.Equal(new Dictionary<string, Vector3> { [bone] = new Vector3(0.75f, 0.125f, 0f), [Scene.BoneIds[1]] = new Vector3(0f, 0f, 1f) },
                pose.FindControls(bone).Single(control => control.Label() == summed.uid).NamedPositions());
        }

        [Fact]
        public void MergingPutsObjectsAndArraysIntoANode()
        {
            var node = JSONNode.Parse("{\"a\":0,\"o\":{\"x\":0,\"z\":5},\"l\":[9,{\"y\":0,\"w\":1},7],\"k\":4}");

            // An object source returns true; a plain value returns false and leaves the node as
            // the first merge left it.
            Assert.True(JSONNode.Parse("{\"a\":1,\"o\":{\"x\":2},\"l\":[1,{\"y\":3}],\"n\":{\"q\":[6]}}").MergeInto(node));
            Assert.False(new JSONData(1).MergeInto(node));

            // Shared keys are overwritten, nested objects keep their other keys (z and w), array
            // slots past the source's length stay (7), and new keys such as n are added.
            Assert.Equal(JSONNode.Parse("{\"a\":1,\"o\":{\"x\":2,\"z\":5},\"l\":[1,{\"y\":3,\"w\":1},7],\"k\":4,\"n\":{\"q\":[6]}}").ToString(), node.ToString());
        }

        /// <summary>
        /// Sorted by label, so the comparison does not depend on the order controls are found in.
        /// </summary>
        private static IEnumerable<(string, Vector3)> Shown(Limbs.LimbBase pose, string bone) =>
            pose.FindControls(bone).Where(control => control.IsVisible()).Select(control => (control.Label(), control.GetPosition(bone))).OrderBy(c => c.Item1);
    }
}
