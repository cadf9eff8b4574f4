using System.Linq;
using App.Text;
using Core;
using Limbs;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Tests
{
    public class SmokeTests
    {
        private readonly ITestOutputHelper output;
        public SmokeTests(ITestOutputHelper output) { this.output = output; }

        [Fact]
        public void PersonSetup()
        {
            var scene = new Scene();
            var person = scene.AddPerson(StringResources.GetString202());
            var bodyNet = scene.AddPlugin(person);
            var feature = new PersonPlugin();
            var ok = feature.Setup(bodyNet);
            output.WriteLine(string.Join("\n", SuperController.Messages));
            output.WriteLine(string.Join("\n", SuperController.Errors));
            Assert.True(ok);
        }

        [Fact]
        public void PersonRun()
        {
            var scene = new Scene();
            var person = scene.AddPerson(StringResources.GetString202());
            var bodyNet = scene.AddPlugin(person);
            var feature = new PersonPlugin();
            Assert.True(feature.Setup(bodyNet));
            Scene.Drive(bodyNet, feature);
            // network file from the trainer's own save
            var morphs = MorphSet.Create(bodyNet);
            var atomPose = Pose.Sync.AtomPoseController.Create(person, morphs);
            var a = Pose.Sync.PoseController.CreateWith(atomPose.SaveState(), atomPose.GetMorphsFromBank());
            var b = Pose.Sync.PoseController.CreateWith(atomPose.SaveState(), atomPose.GetMorphsFromBank());
            var trainer = new NetworkTrainer(bodyNet, new PairWalker(a, b), morphs);
            trainer.BuildNetworks();
            System.IO.Directory.CreateDirectory(StringResources.GetString37());
            var path = StringResources.GetString37() + "/net" + StringResources.GetString36();
            trainer.SaveNetworkTo(path);
            trainer.Dispose();
            Assert.True(System.IO.File.Exists(path));
            SuperController.singleton.DialogAnswer = path;
            Scene.Click(bodyNet, StringResources.GetString124());
            Assert.Equal(path, bodyNet.GetStringJSONParam(StringResources.GetString190()).val);
            var primary = Scene.GetMorph(person, Scene.PrimaryMorph);
            primary.morphValue = 0.5f; primary.active = true;
            var before = Scene.WeightMorphs.Select(m => Scene.GetMorph(person, m).morphValue).ToArray();
            Scene.Click(bodyNet, StringResources.GetString125());
            var done = Engine.RunFramesUntil(() => scene.SiblingCalls > 0, 3000);
            output.WriteLine(string.Join("\n", SuperController.Messages.Take(60)));
            output.WriteLine(string.Join("\n", SuperController.Errors));
            var after = Scene.WeightMorphs.Select(m => Scene.GetMorph(person, m).morphValue).ToArray();
            output.WriteLine(string.Join(",", before) + " -> " + string.Join(",", after));
            output.WriteLine("drawn " + DrawUtils.LineDrawer.Drawn.Count);
            Assert.True(done);
        }

        [Fact]
        public void LinkSetup()
        {
            var scene = new Scene();
            scene.AddPerson(StringResources.GetString202());
            scene.AddPerson(StringResources.GetString203());
            var atom = SuperController.singleton.CreateAtom(StringResources.GetString128(), "x");
            var bodyNet = scene.AddPlugin(atom);
            var feature = new LinkControlFeature();
            var ok = feature.Setup(bodyNet);
            output.WriteLine(string.Join("\n", SuperController.Messages));
            output.WriteLine(string.Join("\n", SuperController.Errors));
            Assert.True(ok);
        }
    }
}
