using System;
using System.IO;
using System.Linq;
using BRAMETO.BodyNet;
using Core;
using DrawUtils;
using Limbs;
using SimpleJSON;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The trainer's jobs, begun behind the purchase check: a BodyNet on an atom of the trainer's
    /// type, the feature set up and driven as FeatureHost does, in a scene with the control and the
    /// source person (the source posed by its two driven morphs, so the pair differs).
    /// </summary>
    public class LinkControlFeatureTests
    {
        private readonly BodyNet bodyNet;
        private readonly LinkControlFeature feature = new LinkControlFeature();
        private readonly Atom control;
        private readonly Atom source;

        public LinkControlFeatureTests()
        {
            var scene = new Scene();
            control = scene.AddPerson(N(202));
            source = scene.AddPerson(N(203));
            foreach (var morph in new[] { Scene.PrimaryMorph, Scene.SecondaryMorph }.Select(uid => Scene.GetMorph(source, uid)))
            {
                morph.morphValue = 0.5f;
                morph.active = true;
            }

            bodyNet = scene.AddPlugin(SuperController.singleton.CreateAtom(N(128), N(128)));
            Assert.True(feature.Setup(bodyNet));
            Scene.Drive(bodyNet, feature);
        }

        private static string N(int index) => Scene.Name(index);

        private static int Logged(int index) => SuperController.Messages.Count(message => message == N(index));

        private static bool Wait(Func<bool> condition) => Engine.RunFramesUntil(condition, 20000);

        private static JSONClass Read(string path) => JSONNode.Parse(File.ReadAllText(path)).AsObject;

        private static float[] Weights(JSONClass network) => network[N(84)].AsArray.Childs.Select(node => node.AsFloat).ToArray();

        private static bool[] Frozen(JSONClass network) => network[N(85)].AsArray.Childs.Select(node => node.AsBool).ToArray();

        private void Flag(int name, bool value) => bodyNet.GetBoolJSONParam(N(name)).val = value;

        /// <summary>Clicks a button that opens a file dialog, answering it with the path.</summary>
        private void Answer(int button, string path)
        {
            SuperController.singleton.DialogAnswer = path;
            Scene.Click(bodyNet, N(button));
        }

        /// <summary>Saves the network through the save dialog and reads the file back.</summary>
        private JSONClass Save(string name)
        {
            Answer(129, name + N(36));
            return Read(name + N(36));
        }

        private static void Write(JSONClass network, int epochs, string path)
        {
            network[N(83)] = new JSONData(epochs);
            File.WriteAllText(path, network.ToString());
        }

        private static void StopLearningAfter(Action stop)
        {
            Assert.True(Wait(() => Logged(99) == 1));
            stop();
            Assert.True(Wait(() => Logged(103) == 1));
        }

        /// <summary>The six helper atoms, with the rigidbody the project atom links to on the hand atom.</summary>
        private static Atom[] AddHelperAtoms()
        {
            var atoms = Enumerable.Range(143, 6).Select(index => SuperController.singleton.CreateAtom(N(index), N(index))).ToArray();
            new GameObject(N(149)).AddComponent<Rigidbody>().transform.SetParent(atoms[1].transform);
            atoms[1].mainController.control.position = new Vector3(1f, 2f, 3f);
            return atoms;
        }

        /// <summary>The lines of the latest drawn mesh, once a redraw has been drawn.</summary>
        private static int Lines()
        {
            Engine.RunFrames(8);
            return LineDrawer.Drawn.Last().Lines;
        }

        [Fact]
        public void SetupMakesItsControlsAndStartsFromAClearedNetwork()
        {
            Assert.All(new[] { 186, 188, 189 }, name => Assert.NotNull(Scene.Control<UIDynamicSlider>(bodyNet, N(name))));
            Assert.All(new[] { 182, 194, 195, 196 }, name => Assert.NotNull(Scene.Control<UIDynamicToggle>(bodyNet, N(name))));
            Assert.All(Enumerable.Range(129, 6), name => Assert.NotNull(Scene.Control<UIDynamicButton>(bodyNet, N(name))));
            Assert.Equal(13, bodyNet.Controls.Count);
            Assert.All(new[] { 182, 194, 195, 196 }, name => Assert.NotNull(bodyNet.GetBoolJSONParam(N(name))));
            Assert.All(new[] { 100, 186, 188, 189 }, name => Assert.NotNull(bodyNet.GetFloatJSONParam(N(name))));
            Assert.All(new[] { 197, 198, 125, 129, 130, 131, 132, 199, 200, 201 }, name => Assert.NotNull(bodyNet.GetAction(N(name))));

            // No built-in default loads, so the network is cleared and built afresh.
            Assert.Equal(new[] { N(86) + N(91) + N(87), N(46), N(47) }, SuperController.Messages.Take(3));
            Assert.Equal(0, Save("fresh")[N(83)].AsInt);
        }

        [Fact]
        public void LearningRunsEpochsAtTheSetRateUntilStoppedAndRunLearningDoesOneStep()
        {
            bodyNet.GetFloatJSONParam(N(186)).val = 10f;
            var before = Weights(Save("before"));

            bodyNet.CallAction(N(197));
            Assert.True(Wait(() => bodyNet.GetFloatJSONParam(N(100)).val > 0f));
            // A network picked while learning runs is dropped, as the trainer drops any request then.
            Answer(130, "before" + N(36));
            Assert.DoesNotContain(SuperController.Messages, message => message.StartsWith(N(89)));
            // So are a save and a default load, rather than waiting for learning to end.
            Assert.True(System.Threading.Tasks.Task.Run(() => { Answer(129, "during" + N(36)); Scene.Click(bodyNet, N(132)); }).Wait(2000));
            Assert.False(File.Exists("during" + N(36)));
            StopLearningAfter(() => bodyNet.CallAction(N(198)));
            Assert.Equal(0f, bodyNet.GetFloatJSONParam(N(100)).val);

            // In the first epoch each weight moves once, by the rate (10 / 200), or not at all.
            var steps = Weights(Save("after")).Zip(before, (after, first) => Math.Abs(after - first)).Where(step => step > 1e-5f).ToArray();
            Assert.NotEmpty(steps);
            Assert.All(steps, step => Assert.Equal(0.05, step, 4));

            // The step that ends learning moves the control person towards the height; one more step follows.
            Assert.True(Wait(() => Logged(105) == 1));
            Assert.Equal(1, Logged(97));
            bodyNet.CallAction(N(125));
            Assert.True(Wait(() => Logged(97) == 2 && Logged(105) == 2));
        }

        [Fact]
        public void SaveAndLoadNetworkKeepWeightsAndEpochsAndRefuseAWrongWeightCount()
        {
            var saved = Save("saved");
            Write(saved, 7, "epochs" + N(36));
            bodyNet.CallAction(N(200));
            Assert.NotEqual(Weights(saved), Weights(Save("cleared")));

            Answer(130, "epochs" + N(36));
            var loaded = Save("loaded");
            Assert.Equal(Weights(saved), Weights(loaded));
            Assert.Equal(7, loaded[N(83)].AsInt);

            saved[N(84)].Add(new JSONData(0f));
            File.WriteAllText("long" + N(36), saved.ToString());
            Answer(130, "long" + N(36));
            Assert.Contains(N(88) + "long" + N(36), SuperController.Messages);
        }

        [Fact]
        public void DefaultNetworkButtonsAndRetrainDoWhatTheTrainerDoes()
        {
            var network = Save("network");
            Scene.Click(bodyNet, N(131));
            // The trainer's save adds the extension a path without it lacks.
            Assert.Equal(Weights(network), Weights(Read(N(38) + (N(38).EndsWith(N(36)) ? "" : N(93)))));

            Write(network, 7, N(38));
            Write(network, 9, N(91));
            foreach (var (run, epochs) in new (Action, int)[]
            {
                (() => Scene.Click(bodyNet, N(132)), 7), (() => Scene.Click(bodyNet, N(134)), 0), (() => Scene.Click(bodyNet, N(133)), 9),
                (() => bodyNet.CallAction(N(200)), 0), (() => bodyNet.CallAction(N(132)), 7), (() => bodyNet.CallAction(N(199)), 9)
            })
            {
                run();
                Assert.Equal(epochs, Save("epochs")[N(83)].AsInt);
            }

            // Retraining reloads the pair's bodies, so a morph added since shows in the source state.
            MorphSet.GetMorphBank(source).morphs.Add(new DAZMorph
            {
                uid = N(6) + N(7), active = true, morphValue = 1f, hasBoneModificationFormulas = true,
                formulas = { new DAZMorphFormula { target = Scene.BoneIds[0], targetType = DAZMorphFormulaTargetType.BoneCenterX, multiplier = 0.1f } }
            });
            Flag(196, true);
            Answer(138, "before" + N(36));
            bodyNet.CallAction(N(201));
            // The task has no part on the main thread to wait for, so it is given time to end.
            System.Threading.Thread.Sleep(300);
            Answer(138, "after" + N(36));
            Assert.DoesNotContain(N(6) + N(7), File.ReadAllText("before" + N(36)));
            Assert.Contains(N(6) + N(7), File.ReadAllText("after" + N(36)));
        }

        [Fact]
        public void HelpAddsTrainingButtonsAndPruningFreezesWhatUnfreezingFrees()
        {
            Flag(196, true);
            Assert.All(Enumerable.Range(136, 7), name => Assert.NotNull(Scene.Control<UIDynamicButton>(bodyNet, N(name))));

            // With the input layer weighted fully and the rest barely, only the hidden neurons have
            // too little influence, and they freeze.
            var network = Save("network");
            var inner = Frozen(network).Length / 2;
            var weights = new JSONArray();
            foreach (var index in Enumerable.Range(0, Weights(network).Length))
            {
                weights.Add(new JSONData(index < inner * inner ? 1f : 1e-5f));
            }

            network[N(84)] = weights;
            File.WriteAllText("inputs" + N(36), network.ToString());
            Answer(130, "inputs" + N(36));
            Scene.Click(bodyNet, N(136));
            Assert.Equal(Enumerable.Range(0, 2 * inner).Select(index => index >= inner), Frozen(Save("evolved")));
            Scene.Click(bodyNet, N(137));
            Assert.DoesNotContain(true, Frozen(Save("freed")));

            Flag(196, false);
            Assert.All(Enumerable.Range(136, 7), name => Assert.Null(Scene.Control<UIDynamicButton>(bodyNet, N(name))));
        }

        [Fact]
        public void TrainingDataButtonsSavePosesAddAgentsFromThemAndResetThePopulation()
        {
            AddHelperAtoms();
            Flag(196, true);
            var folder = N(95) + "/";
            Answer(138, folder + "source" + N(36));
            Answer(139, folder + "control" + N(36));
            Assert.Empty(Read(folder + "control" + N(36))[N(172)].AsArray.Childs);
            var pose = Read(folder + "source" + N(36));
            Assert.Equal(Scene.BoneIds.OrderBy(id => id), pose[N(171)].AsArray.Childs.Select(bone => bone[N(25)].Value).OrderBy(id => id));
            Assert.Equal(new[] { Scene.PrimaryMorph, Scene.SecondaryMorph }, pose[N(172)].AsArray.Childs.Select(morph => morph[N(159)].Value));

            // Each agent adds its pair to the drawing, so the lines count the agents.
            var one = Lines();
            Answer(140, folder + "source" + N(36));
            var perAgent = Lines() - one;
            Assert.True(perAgent > 0);
            Scene.Click(bodyNet, N(141));
            Assert.Equal(one + 3 * perAgent, Lines());
            Scene.Click(bodyNet, N(142));
            Assert.Equal(one, Lines());
            Assert.Empty(SuperController.Errors);
        }

        [Fact]
        public void DrawDrawsThePairsOnceTheAnchorIsFoundAndNothingWhenOff()
        {
            Engine.RunFrames(10);
            Assert.All(LineDrawer.Drawn, mesh => Assert.Equal(0, mesh.Lines));

            AddHelperAtoms();
            Assert.True(Wait(() => LineDrawer.Drawn.Last().Lines > 0));

            Flag(194, false);
            LineDrawer.ClearDrawn();
            Engine.RunFrames(10);
            Assert.Empty(LineDrawer.Drawn);
        }

        [Fact]
        public void AutoLinkLinksTheProjectAtomAndParentsTheFollowerToHandOrProject()
        {
            var atoms = AddHelperAtoms();
            var (project, hand, toggle, follower) = (atoms[0], atoms[1], atoms[2], atoms[3]);

            Flag(195, true);
            Assert.True(Wait(() => follower.parentAtom == hand));
            Assert.True(toggle.on);
            Assert.Equal(N(149), project.mainController.linkedRB.name);
            Assert.Equal(FreeControllerV3.SelectLinkState.Position, project.mainController.linkState);
            Assert.Equal(hand.mainController.control.position, follower.mainController.control.position);

            Flag(195, false);
            Assert.True(Wait(() => follower.parentAtom == project));
            Assert.False(toggle.on);
            Assert.Equal(project.mainController.control.position, follower.mainController.control.position);
        }

        [Fact]
        public void LinkEnabledSwitchesLearningAndTheTuningSlidersWhichScaleTheDrivenMorphs()
        {
            Flag(182, false);
            Assert.Null(Scene.Control<UIDynamicSlider>(bodyNet, N(188)));
            Assert.Null(Scene.Control<UIDynamicSlider>(bodyNet, N(189)));
            bodyNet.CallAction(N(197));
            StopLearningAfter(() => bodyNet.CallAction(N(198)));
            Engine.RunFrames(10);
            Assert.Equal(0, Logged(104));

            Flag(182, true);
            Assert.Single(bodyNet.Controls, c => c.label == N(188));
            Assert.Single(bodyNet.Controls, c => c.label == N(189));

            // A far height target keeps the control person's driven morphs moving up to their
            // ranges, which the speed and weight scale.
            bodyNet.GetFloatJSONParam(N(188)).val = 2f;
            bodyNet.GetFloatJSONParam(N(189)).val = 3f;
            var weightMorph = Scene.GetMorph(control, Scene.WeightMorphs[6]);
            weightMorph.morphValue = 10f;
            weightMorph.active = true;
            bodyNet.CallAction(N(125));
            Assert.True(Wait(() => Logged(105) == 1));
            Assert.Equal(2f, Scene.GetMorph(control, Scene.PrimaryMorph).morphValue);
            Assert.Equal(3f, Scene.GetMorph(control, Scene.SecondaryMorph).morphValue);
        }

        [Fact]
        public void DisableStopsLearningAndDestroyRemovesTheControlsAndDisposesTheTrainer()
        {
            Flag(196, true);
            bodyNet.CallAction(N(197));
            StopLearningAfter(() =>
            {
                bodyNet.enabled = false;
                feature.OnDisable();
            });
            Assert.True(Wait(() => Logged(105) == 1));

            feature.OnDestroy();
            Assert.Empty(bodyNet.Controls);
            Assert.DoesNotContain(ErrorGuard.errorHandlers.GetInvocationList(), handler => handler.Target is NetworkTrainer);
        }
    }
}
