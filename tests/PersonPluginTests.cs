/*
 * Each test builds a person with a BodyNet plugin in a fresh Scene, then calls Start so that Setup
 * runs and Scene.Drive ties the plugin's per-frame passes to engine frames. From there the test
 * acts through storables, button clicks, preset events and lifecycle calls. Results are read from
 * the plugin's Controls list, storable values, morph values, SuperController's message log, the
 * scene's sibling-call counter and the line drawer. SaveNetwork builds and saves a network with
 * NetworkTrainer from the person's current pose, so the plugin loads a real file.
 * Engine.RunFramesUntil steps frames until work spread over frames reaches a visible point.
 */
using System.IO;
using System.Linq;
using BRAMETO.BodyNet;
using Core;
using Limbs;
using MeshVR;
using Pose.Sync;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The person jobs of PersonPlugin, each driven as FeatureHost and a user would, behind the
    /// purchase check: Setup on a stand-in person, then the plugin's buttons, storables and
    /// lifecycle calls while stand-in frames run.
    /// </summary>
    public class PersonPluginTests
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the Scene's fresh current folder
        /// exists before the person is added, and every relative path a test writes lands in that
        /// folder.
        /// </summary>
        private readonly Scene scene = new Scene();
        private readonly Atom person;
        private readonly BodyNet bodyNet;
        /// <summary>
        /// xUnit builds the class anew for each Fact, so every test gets its own plugin and scene.
        /// </summary>
        private readonly PersonPlugin plugin = new PersonPlugin();

        public PersonPluginTests()
        {
            person = scene.AddPerson(Scene.Name(202));
            bodyNet = scene.AddPlugin(person);
        }

        private static string N(int index) => Scene.Name(index);

        /// <summary>
        /// Looked up on each access from the storable that Scene.AddPerson registers, which has a
        /// default of 1 and a range of 0.5 to 2.
        /// </summary>
        private JSONStorableFloat AtomScale => person.GetStorableByID(N(177)).GetFloatJSONParam(N(178));

        /// <summary>
        /// Snapshot in WeightMorphs order, so two snapshots compare element by element with
        /// Assert.Equal.
        /// </summary>
        private float[] Weights() => Scene.WeightMorphs.Select(m => Scene.GetMorph(person, m).morphValue).ToArray();

        private void Start()
        {
            // From here on, every engine frame calls the plugin's OnUpdate on Update and its
            // OnLateUpdate on FixedUpdate, through the component that Drive attaches.
            Assert.True(plugin.Setup(bodyNet));
            Scene.Drive(bodyNet, plugin);
        }

        /// <summary>
        /// A network saved by NetworkTrainer itself, for the person as it stands, in the browse
        /// folder; gives its path relative to the current folder.
        /// </summary>
        private string SaveNetwork()
        {
            // Built from the person as it stands, so any morph edits made before the call shape
            // the saved network.
            var morphs = MorphSet.Create(bodyNet);
            var pose = AtomPoseController.Create(person, morphs);
            // Each call rebuilds a PoseController from a new SaveState, so the PairWalker gets two
            // separately created controllers.
            PoseController Copy() => PoseController.CreateWith(pose.SaveState(), pose.GetMorphsFromBank());
            using (var trainer = new NetworkTrainer(bodyNet, new PairWalker(Copy(), Copy()), morphs))
            {
                trainer.BuildNetworks();
                // The folder must exist before SaveNetworkTo writes into it, and the relative path
                // resolves under the test's current folder.
                Directory.CreateDirectory(N(37));
                var path = N(37) + "/net" + N(36);
                trainer.SaveNetworkTo(path);
                Assert.True(File.Exists(path));
                // The relative path is returned, and a path of this form is accepted by the
                // plugin's browse check, as BrowseKeepsOnlyPathsUnderTheBrowseFolder shows.
                return path;
            }
        }

        /// <summary>Sets the network through the plugin's storable, as a user or a preset would.</summary>
        private void UseNetwork() => bodyNet.GetStringJSONParam(N(190)).val = SaveNetwork();

        [Fact]
        public void SetupMakesTheControlsAndLoadsTheDefaultPreset()
        {
            // Written before Start so that Setup finds and loads it: a float of 7 and a true bool,
            // read back from the storables with the same names.
            File.WriteAllText(N(118), new JSONClass { [N(186)] = new JSONData(7f), [N(183)] = new JSONData(true) }.ToString());
            Start();

            // Four toggles, four sliders and four buttons; SingleOrDefault also fails if two
            // controls share a label.
            Assert.All(new[] { 182, 183, 184, 185 }, n => Assert.NotNull(Scene.Control<UIDynamicToggle>(bodyNet, N(n))));
            Assert.All(new[] { 186, 187, 188, 189 }, n => Assert.NotNull(Scene.Control<UIDynamicSlider>(bodyNet, N(n))));
            Assert.All(new[] { 124, 125, 126, 127 }, n => Assert.NotNull(Scene.Control<UIDynamicButton>(bodyNet, N(n))));
            // The one control without a label carries a Text whose text equals the text field's
            // label.
            Assert.Equal(N(191), Scene.Control<UIDynamic>(bodyNet, null).GetComponent<Text>().text);
            Assert.NotNull(Scene.Control<UIDynamicTextField>(bodyNet, N(191)));
            // Fourteen controls in all: the twelve above, the unlabelled header and the text
            // field.
            Assert.Equal(14, bodyNet.Controls.Count);
            Assert.Equal(7f, bodyNet.GetFloatJSONParam(N(186)).val);
            Assert.True(bodyNet.GetBoolJSONParam(N(183)).val);
            Assert.Contains(N(119) + N(118), SuperController.Messages);
        }

        [Fact]
        public void RunAppliesTheNetworkCallsTheSiblingAndAdjustsTheHeight()
        {
            Start();
            var primary = Scene.GetMorph(person, Scene.PrimaryMorph);
            var secondary = Scene.GetMorph(person, Scene.SecondaryMorph);
            // An active primary morph at 0.5 gives the run a non-zero input, and the final check
            // needs it to move off 0.5.
            primary.morphValue = 0.5f;
            primary.active = true;
            // Past the network's reach (its output times 0.5), so the run moves the top bone and
            // with it the height by more than the adjuster's tolerance.
            var top = Scene.GetMorph(person, Scene.WeightMorphs[6]);
            top.morphValue = 3f;
            top.active = true;
            // Baseline showing that the failing run leaves every weight morph unchanged and the
            // later run changes them.
            var before = Weights();

            // No network file: the run stops at the load, logging the not-found message, and
            // live apply, with no walker left, soon draws nothing in a frame.
            bodyNet.GetBoolJSONParam(N(183)).val = true;
            // Invokes the action by name, as a trigger or preset would, instead of through its
            // button, before any network is chosen.
            bodyNet.CallAction(N(125));
            Assert.True(Engine.RunFramesUntil(() => SuperController.Messages.Contains(N(86) + N(91) + N(87))));
            // Each probe clears the drawn list and runs a single frame, so the count reflects only
            // that frame; without the clear, earlier drawings would keep the count above zero.
            Assert.True(Engine.RunFramesUntil(() => { DrawUtils.LineDrawer.ClearDrawn(); Engine.RunFrame(); return DrawUtils.LineDrawer.Drawn.Count == 0; }));
            Assert.Equal(before, Weights());
            Assert.Equal(0, scene.SiblingCalls);

            // The dialog answer is set first, so the browse click picks up the saved network and
            // the next click starts the run.
            SuperController.singleton.DialogAnswer = SaveNetwork();
            Scene.Click(bodyNet, N(124));
            Scene.Click(bodyNet, N(125));
            Assert.True(Engine.RunFramesUntil(() => scene.SiblingCalls > 0 && SuperController.Messages.Contains(N(105))));
            // Exactly one call, so a successful run calls the sibling once rather than every
            // frame.
            Assert.Equal(1, scene.SiblingCalls);
            // Weight morphs, the primary and the secondary all change, which shows the run wrote
            // its result back to the person.
            Assert.NotEqual(before, Weights());
            Assert.NotEqual(0.5f, primary.morphValue);
            Assert.NotEqual(0f, secondary.morphValue);
        }

        [Fact]
        public void BrowseKeepsOnlyPathsUnderTheBrowseFolder()
        {
            Start();
            var path = bodyNet.GetStringJSONParam(N(190));

            // An absolute path inside the browse folder is stored relative to the current folder;
            // separators are normalised so the check holds on both Windows and Unix.
            SuperController.singleton.DialogAnswer = Path.Combine(Directory.GetCurrentDirectory(), N(37), "a" + N(36));
            Scene.Click(bodyNet, N(124));
            Assert.Equal(N(37) + "/a" + N(36), path.val.Replace('\\', '/'));

            // A temp-folder path lies outside the browse folder, so the stored value must keep the
            // earlier path rather than be replaced or cleared.
            SuperController.singleton.DialogAnswer = Path.Combine(Path.GetTempPath(), "b" + N(36));
            Scene.Click(bodyNet, N(124));
            Assert.Equal(N(37) + "/a" + N(36), path.val.Replace('\\', '/'));
        }

        [Fact]
        public void SavePresetButtonsWriteTheDefaultAndFollowTheSceneInfo()
        {
            Start();
            // A float, a bool and the network string are set away from their defaults, so the
            // reload below can tell them apart from defaults.
            bodyNet.GetFloatJSONParam(N(186)).val = 9f;
            bodyNet.GetBoolJSONParam(N(184)).val = true;
            bodyNet.GetStringJSONParam(N(190)).val = "n" + N(36);
            Scene.Click(bodyNet, N(127));
            Assert.True(File.Exists(N(118)));

            // A second plugin on the same person must pick up all three values from the file the
            // button just wrote.
            var other = scene.AddPlugin(person);
            Assert.True(new PersonPlugin().Setup(other));
            Assert.Equal(9f, other.GetFloatJSONParam(N(186)).val);
            Assert.True(other.GetBoolJSONParam(N(184)).val);
            Assert.Equal("n" + N(36), other.GetStringJSONParam(N(190)).val);

            // No scene id: the scene-save button is dimmed; once the saved scene matches, it is lit.
            var save = Scene.Control<UIDynamicButton>(bodyNet, N(126));
            Assert.False(save.button.enabled);
            // Dimmed means the red channel is scaled to 1/1.5, compared to four decimal places;
            // lit brings it back to 1.
            Assert.Equal(1f / 1.5f, save.buttonColor.r, 4);
            // The host saving a scene under Saves is reproduced by setting the loaded name and
            // then firing the saved handlers.
            SuperController.singleton.LoadedSceneName = "Saves/" + N(120) + ".json";
            SuperController.singleton.onSceneSavedHandlers();
            Assert.True(save.button.enabled);
            Assert.Equal(1f, save.buttonColor.r, 4);
            // The pattern has no id group, so there is still no per-scene file to write.
            Scene.Click(bodyNet, N(126));
            Assert.False(File.Exists(N(122) + N(93)));
        }

        [Fact]
        public void PresetLoadAutoRunsAtTheCapturedWidth()
        {
            Start();
            UseNetwork();
            // The width is set to 1.4 first; the preset event must reset it to 1 at once, before
            // any frame runs.
            AtomScale.val = 1.4f;
            bodyNet.GetBoolJSONParam(N(184)).val = true;

            // The post-load event is the host's signal that a preset has loaded; with the bool set
            // above, it starts an automatic run.
            person.GetStorableByID(N(106)).GetComponent<PresetManager>().postLoadEvent.Invoke();
            Assert.Equal(1f, AtomScale.val);
            // A morph arriving after the first count makes it wait for one more agreeing count.
            MorphSet.GetMorphBank(person).morphs.Add(new DAZMorph { uid = "late" });
            Assert.True(Engine.RunFramesUntil(() => scene.SiblingCalls > 0));
            Assert.Contains(N(116), SuperController.Messages);
            // Three of this message: one count taken before the late morph, then two afterwards
            // that must agree.
            Assert.Equal(3, SuperController.Messages.Count(m => m == N(115)));
        }

        [Fact]
        public void ApplyResultToggleRemovesAndRestoresTheScaleSliders()
        {
            Start();
            var apply = bodyNet.GetBoolJSONParam(N(182));
            // Turning the bool off removes both sliders from Controls rather than hiding them, and
            // turning it on again recreates them.
            apply.val = false;
            Assert.Null(Scene.Control<UIDynamicSlider>(bodyNet, N(188)));
            Assert.Null(Scene.Control<UIDynamicSlider>(bodyNet, N(189)));
            apply.val = true;
            Assert.NotNull(Scene.Control<UIDynamicSlider>(bodyNet, N(188)));
            Assert.NotNull(Scene.Control<UIDynamicSlider>(bodyNet, N(189)));
        }

        [Fact]
        public void LiveApplyDrawsTheWalkerDuringARun()
        {
            Start();
            UseNetwork();
            bodyNet.GetBoolJSONParam(N(183)).val = true;
            Scene.Click(bodyNet, N(125));
            Assert.True(Engine.RunFramesUntil(() => scene.SiblingCalls > 0));
            // At least one mesh with lines, drawn while the run's walker exists; this is the
            // opposite of the first part of the run test, where no walker was left.
            Assert.Contains(DrawUtils.LineDrawer.Drawn, mesh => mesh.Lines > 0);
        }

        [Fact]
        public void SceneSavedShowsTheNewSceneInInfo()
        {
            Start();
            // The backslashes in the host's scene name must appear as forward slashes in the info
            // text, after the four fixed strings.
            SuperController.singleton.LoadedSceneName = @"Saves\scene\Other.json";
            SuperController.singleton.onSceneSavedHandlers();
            var info = Scene.Control<UIDynamicTextField>(bodyNet, N(191)).GetComponent<Text>();
            Assert.Equal(N(111) + N(112) + N(113) + N(114) + "Saves/scene/Other.json", info.text);
        }

        [Fact]
        public void DisabledPluginDoesNotAutoRunUntilEnabledAgain()
        {
            Start();
            UseNetwork();
            bodyNet.GetBoolJSONParam(N(184)).val = true;
            // The second preset manager that AddPerson registers; its post-load event leads to an
            // automatic run as well.
            var presets = person.GetStorableByID(N(107)).GetComponent<PresetManager>();
            AtomScale.val = 1.4f;

            // The component flag and OnDisable are both set, matching a disable by the host; the
            // event must then neither start a run nor reset the width, even after 30 frames.
            bodyNet.enabled = false;
            plugin.OnDisable();
            presets.postLoadEvent.Invoke();
            Engine.RunFrames(30);
            Assert.DoesNotContain(N(117), SuperController.Messages);
            Assert.Equal(1.4f, AtomScale.val);

            bodyNet.enabled = true;
            // After re-enabling, the same event resets the width at once and leads to exactly one
            // start message and a sibling call.
            plugin.OnEnable();
            presets.postLoadEvent.Invoke();
            Assert.Equal(1f, AtomScale.val);
            Assert.True(Engine.RunFramesUntil(() => scene.SiblingCalls > 0));
            Assert.Single(SuperController.Messages, N(117));
        }

        [Fact]
        public void DestroyRemovesEveryControlAndStopsARunningTraining()
        {
            Start();
            UseNetwork();
            // The run starts with this slider at 10, and the wait below stops at a message logged
            // while training is under way, so OnDestroy arrives mid-run.
            bodyNet.GetFloatJSONParam(N(187)).val = 10f;
            Scene.Click(bodyNet, N(125));
            Assert.True(Engine.RunFramesUntil(() => SuperController.Messages.Contains(N(99))));
            Assert.NotEmpty(bodyNet.Controls);
            // OnDestroy must empty Controls at once, without waiting for a frame.
            plugin.OnDestroy();
            Assert.Empty(bodyNet.Controls);

            // The run ends within the epoch it was in, and its end starts no result run and calls no
            // sibling.
            Assert.True(Engine.RunFramesUntil(() => DrawUtils.LineDrawer.Drawn.Count > 0));
            Engine.RunFrames(10);
            // Zero or one, since the epoch's end message may or may not be logged before the run
            // stops.
            Assert.InRange(SuperController.Messages.Count(m => m == N(102)), 0, 1);
            Assert.DoesNotContain(N(104), SuperController.Messages);
            Assert.Equal(0, scene.SiblingCalls);
        }
    }
}
