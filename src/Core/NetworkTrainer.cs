/*
 * Builds a three-layer tanh network and trains it. Sensor closures read values from a PairWalker
 * model, and actuator closures write morph values. The constructor fixes the order of sensors and
 * actuators. CreateNetworks then lays out the input, hidden and output neurons. The epoch loop
 * hill-climbs one connection at a time, keeping a change only when it lowers the mean agent
 * weight. Weights and frozen flags go to and from JSON in one fixed connection order, so a saved
 * file only fits a network with the same layout. Most mutating operations go through RunLocked,
 * which holds syncRoot and the locked flag for the whole operation. The TrainTowards coroutine
 * also sets locked, which blocks those operations while it runs.
 */
using App.Text;
using Limbs;
using MVR.FileManagementSecure;
using Pose.Sync;
using SimpleJSON;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityThreading;

namespace Core
{
    internal class NetworkTrainer : IDisposable
    {
        internal const string BodyNetDirectory = "Saves/PluginData/BRAMETO/BodyNet";
        internal const string NetworksDirectory = "Saves/PluginData/BRAMETO/BodyNet/Networks";
        internal const string DefaultNetworksDirectory = "Saves/PluginData/BRAMETO/BodyNet/Networks/Default";
        internal const string CustomNetworksDirectory = "Saves/PluginData/BRAMETO/BodyNet/Networks/Custom";
        internal const string TrainingDataDirectory = "Saves/PluginData/BRAMETO/BodyNet/TrainingData";

        internal const string UserDefaultsPath = CustomNetworksDirectory + "/UserDefaults.json";

        internal const string DefaultsPath = DefaultNetworksDirectory + "/Defaults.json";
        /// <summary>
        /// Pruning below this many saved epochs only logs a warning; Prune still runs the pruning
        /// afterwards.
        /// </summary>
        private const int MinimumEpochs = 30;
        /// <summary>
        /// An inner neuron whose mean value across agents has an absolute size below 0.002 is
        /// frozen. Below 0.004 it is kept but logged with a separate message.
        /// </summary>
        private const float PruneThreshold = 0.002f;

        /// <summary>
        /// Runs validation and progress callbacks outside the training thread under string keys.
        /// RunLearningStep blocks on one of these scheduled calls.
        /// </summary>
        private readonly KeyedTaskDispatcher dispatcher = new KeyedTaskDispatcher();
        /// <summary>
        /// Monitor shared by TrainingLock, CreateNetworks, ResetModel, LoadDefaultNetwork and
        /// SaveNetworkTo. Monitor locks are reentrant, so code already inside RunLocked can reach
        /// CreateNetworks or ResetModel on the same thread without blocking.
        /// </summary>
        private readonly object syncRoot = new object();
        private readonly ICollection<ValueSlot> sensors = new List<ValueSlot>();
        private readonly ICollection<WeightAdjusterAdapter> actuators = new List<WeightAdjusterAdapter>();
        private readonly ICollection<Neuron> inputLayer = new List<Neuron>();
        private readonly ICollection<Neuron> hiddenLayer = new List<Neuron>();
        private readonly ICollection<Neuron> outputLayer = new List<Neuron>();
        private readonly ICollection<ValueTable> agents = new List<ValueTable>();
        /// <summary>
        /// Written to and read from saved state. It grows only for passes that finish while
        /// training is still active.
        /// </summary>
        private int epochCount;
        /// <summary>
        /// Mean of GetWeight over all agents, or 0 with no agents. Training treats a lower value as
        /// better.
        /// </summary>
        private float averageFitness;
        private readonly BRAMETO.BodyNet.BodyNet plugin;
        private readonly PairWalker model;
        /// <summary>
        /// Set by TrainingLock and by the TrainTowards coroutine, and cleared by OnError.
        /// TrainOnData and ValidateOnData refuse to start while it is set.
        /// </summary>
        private bool locked;
        /// <summary>
        /// Loop condition of RunEpochs, checked before each weight. Clearing it stops training
        /// after the current weight.
        /// </summary>
        private bool active;
        private bool learningEnabled = true;
        /// <summary>
        /// The step for a weight is this rate times the weight's limit. With rate 0.025, a limit of
        /// 1 gives a step of 0.025 and a limit of 0.1 gives 0.0025.
        /// </summary>
        private float learningRate = 0.025f;

        /// <summary>
        /// Input then hidden neurons, in the order used for both weights and frozen flags in saved
        /// state.
        /// </summary>
        private IEnumerable<Neuron> InnerNeurons() { return inputLayer.Concat(hiddenLayer); }

        private IEnumerable<Neuron> AllNeurons() { return InnerNeurons().Concat(outputLayer); }

        /// <summary>
        /// Output neurons are never included here; callers append outputLayer separately, so output
        /// neurons always train and are never pruned.
        /// </summary>
        private IEnumerable<Neuron> ActiveNeurons() { return InnerNeurons().Where(neuron => !neuron.IsFrozen()); }
        internal IEnumerable<PairWalker> GetAgentBodies() { return agents.Select(agent => agent.GetOwner()); }
        internal bool IsLocked() { return locked; }
        private void SetLocked(bool value) { locked = value; }
        internal bool IsActive() { return active; }
        internal void SetActive(bool value) { active = value; }
        internal bool IsLearningEnabled() { return learningEnabled; }
        internal void SetLearningEnabled(bool value) { learningEnabled = value; }
        internal float GetLearningRate() { return learningRate; }
        internal void SetLearningRate(float value) { learningRate = value; }

        /// <summary>
        /// Sensor and actuator order fixed here becomes the input and output order of the network
        /// built later, and so the layout saved files must match.
        /// </summary>
        internal NetworkTrainer(BRAMETO.BodyNet.BodyNet plugin, PairWalker model, MorphSet morphs)
        {
            // Dispose removes this handler again.
            ErrorGuard.errorHandlers += OnError;

            this.plugin = plugin;
            this.model = model;

            ValueSlot.ResetCount();

            // These three sensors are always added, so sensors.Count is at least 3 and the scale
            // division in CreateNetworks never divides by zero.
            AddSensor(body => body.GetLink().GetOffset().x);
            AddSensor(body => body.GetLink().GetOffset().y);
            AddSensor(body => body.GetLink().GetOffset().z);

            for (var index = 0; index < model.GetEntries().Count; index++)
            {
                // A C# for-loop variable is shared by all iterations. Without this copy, every
                // closure would read the final index, one past the last entry.
                var partIndex = index;
                var part = model.GetEntries()[partIndex];

                if (part.IsLengthScored()) { AddSensor(body => body.GetEntries()[partIndex].GetScore()); }
                if (part.GetChain().IsPositionScored())
                {
                    AddSensor(body => body.GetEntries()[partIndex].GetChain().GetOffset().x);
                    AddSensor(body => body.GetEntries()[partIndex].GetChain().GetOffset().y);
                    AddSensor(body => body.GetEntries()[partIndex].GetChain().GetOffset().z);
                }

                for (var muscleIndex = 0; muscleIndex < part.GetLinks().Count; muscleIndex++)
                {
                    // Same per-iteration copy as partIndex, for the inner loop.
                    var currentMuscle = muscleIndex;
                    if (part.GetLinks()[currentMuscle].IsAngleScored()) { AddSensor(body => body.GetEntries()[partIndex].GetLinks()[currentMuscle].GetStrength()); }
                }
            }

            // One actuator per morph weight entry, in that order. An unknown morph still gets a
            // no-op actuator, so the output layer keeps one neuron per entry.
            foreach (var morph in morphs.GetWeights())
            {
                var name = morph.Key;
                var scale = morph.Value;

                if (!morphs.HasMorph(morph.Key))
                {
                    SuperController.LogError(StringResources.GetString21() + name + StringResources.GetString22());
                    AddActuator((body, value) => { });
                    continue;
                }

                // The neuron's output is multiplied by the morph's scale. For example, an output
                // of 0.5 with scale 2 sets the morph to 1.
                AddActuator((body, value) => body.GetSecondBody().SetValueByName(name, value * scale));
            }

            FileManagerSecure.CreateDirectory(StringResources.GetString29());
            FileManagerSecure.CreateDirectory(StringResources.GetString30());
            // Moves every file matched by the filter into the target folder. The true argument
            // lets the move overwrite a file of the same name.
            foreach (var file in FileManagerSecure.GetFiles(StringResources.GetString31(), StringResources.GetString32())) { FileManagerSecure.MoveFile(file, StringResources.GetString33() + FileManagerSecure.GetFileName(file), true); }

            var context = plugin.BuildMatchResult();
            // Shared networks are imported first. Those from the context's own location are
            // imported only when the context has no group, and a same-named file from there
            // replaces the shared one.
            if (context.IsValid())
            {
                ImportNetworks(ModelFactory.GetDefaultResourcePath());
                if (!context.HasGroup()) { ImportNetworks(context.GetName()); }
            }
        }

        /// <summary>
        /// Copies each file from a fixed subfolder of the given directory into the networks folder.
        /// Any existing target is deleted first so the copy replaces it. A null directory or a
        /// missing subfolder imports nothing.
        /// </summary>
        private void ImportNetworks(string directory)
        {
            if (directory == null) { return; }

            var source = directory + StringResources.GetString34();
            if (!FileManagerSecure.DirectoryExists(source)) { return; }

            foreach (var file in FileManagerSecure.GetFiles(source))
            {
                var target = StringResources.GetString35() + FileManagerSecure.GetFileName(file);
                if (FileManagerSecure.FileExists(target)) { FileManagerSecure.DeleteFile(target); }

                FileManagerSecure.CopyFile(file, target);
            }
        }

        /// <summary>
        /// Clears only the flag. A TrainingLock that is still open releases the monitor itself when
        /// it is disposed.
        /// </summary>
        private void OnError(Exception exception) { SetLocked(false); }

        /// <summary>
        /// Reads weights in the order SaveNetworkTo writes them: input, then hidden, then output
        /// neurons, each neuron's connections in list order. Connections set before a count
        /// mismatch is found keep their new values.
        /// </summary>
        private bool LoadState(JSONClass state) { return ErrorGuard.SafeInvokeResult(() =>
        {
            // A state without an epoch count starts from 0.
            epochCount = state.HasKey(StringResources.GetString83()) ? state[StringResources.GetString83()].AsInt : 0;

            var weights = state[StringResources.GetString84()].AsArray.Childs.Cast<JSONData>().Select(node => node.AsFloat).GetEnumerator();
            foreach (var neuron in AllNeurons())
                foreach (var connection in neuron.Connections())
                {
                    // The file has fewer weights than the network has connections.
                    if (!weights.MoveNext()) { return false; }

                    connection.SetAmount(weights.Current);
                }

            // The file has more weights than the network has connections.
            if (weights.MoveNext()) { return false; }

            // Frozen flags are optional. TakeWhile stops when the flags run out, so a shorter
            // array leaves the remaining inner neurons as they were, and extra flags are ignored.
            if (state.HasKey(StringResources.GetString85()))
                using (var frozen = state[StringResources.GetString85()].AsArray.Childs.Cast<JSONData>().Select(node => node.AsBool).GetEnumerator())
                    foreach (var neuron in InnerNeurons().TakeWhile(candidate => frozen.MoveNext()))
                        neuron.SetFrozen(frozen.Current);

            return true;
        }); }

        /// <summary>
        /// Returns false and logs when the path is empty, the file is missing, or the weight count
        /// does not match the current network.
        /// </summary>
        internal bool LoadNetwork(string path) { return ErrorGuard.SafeInvokeResult(() =>
        {
            if (string.IsNullOrEmpty(path) || !FileManagerSecure.FileExists(path))
            {
                SuperController.LogMessage(StringResources.GetString86() + path + StringResources.GetString87());

                return false;
            }

            if (!LoadState(SuperController.singleton.LoadJSON(path).AsObject))
            {
                SuperController.LogMessage(StringResources.GetString88() + FileManagerSecure.GetFileName(path));

                return false;
            }

            SuperController.LogMessage(StringResources.GetString89() + FileManagerSecure.GetFileName(path) + StringResources.GetString90());

            return true;
        }); }

        internal bool LoadDefaultNetwork(bool useUserDefaults) { return ErrorGuard.SafeInvokeResult(() =>
        {
            // Refused while a training run holds the lock, like the requests RunLocked drops:
            // waiting for it here on the main thread would stall the run's own main-thread steps.
            if (!System.Threading.Monitor.TryEnter(syncRoot)) { return false; }

            try
            {
                // User defaults are tried first when requested. If that file is missing or fails
                // to load, the built-in defaults file is loaded instead.
                if (useUserDefaults && FileManagerSecure.FileExists(StringResources.GetString38()))
                {
                    if (LoadNetwork(StringResources.GetString38())) { return true; }

                    SuperController.LogError(StringResources.GetString92());
                }

                return LoadNetwork(StringResources.GetString91());
            }
            finally { System.Threading.Monitor.Exit(syncRoot); }
        }); }

        /// <summary>
        /// The chosen path goes to OnNetworkFileSelected, which loads only when the training lock
        /// can be taken.
        /// </summary>
        internal void ShowLoadDialog()
        {
            SuperController.singleton.ShowMainHUD(true, false);
            SuperController.singleton.GetMediaPathDialog(path => OnNetworkFileSelected(path), StringResources.GetString36(), StringResources.GetString37(), true, true, false, null, false, null, true, false);
        }

        /// <summary>
        /// Writes connection weights and inner-neuron frozen flags in the same order LoadState
        /// reads them back.
        /// </summary>
        internal void SaveNetworkTo(string path) { ErrorGuard.SafeInvoke(() =>
        {
            if (string.IsNullOrEmpty(path)) { return; }

            // Dropped while a training run holds the lock, as in LoadDefaultNetwork.
            if (!System.Threading.Monitor.TryEnter(syncRoot)) { return; }

            try
            {
                var weights = new JSONArray();
                var frozen = new JSONArray();
                foreach (var connection in AllNeurons().SelectMany(neuron => neuron.Connections()))
                    weights.Add(new JSONData(connection.Amount()));

                foreach (var neuron in InnerNeurons()) { frozen.Add(new JSONData(neuron.IsFrozen())); }

                var state = new JSONClass { [StringResources.GetString83()] = new JSONData(epochCount), [StringResources.GetString84()] = weights, [StringResources.GetString85()] = frozen };

                // The suffix is appended only when the path does not already end with the
                // file-format string, so a typed name without an extension still gets one.
                SuperController.singleton.SaveJSON(state, path.EndsWith(StringResources.GetString36()) ? path : path + StringResources.GetString93());
                SuperController.LogMessage(StringResources.GetString94());
            }
            finally { System.Threading.Monitor.Exit(syncRoot); }
        }); }
        internal void SaveDefaultNetwork() { SaveNetworkTo(StringResources.GetString38()); }

        /// <summary>
        /// Assigns every browser setting this dialog relies on, so it does not depend on how the
        /// shared file browser was last set up. The chosen path is passed to the callback.
        /// </summary>
        private void ShowFileBrowser(string title, string defaultPath, Action<string> callback)
        {
            SuperController.singleton.ShowMainHUD(true, false);

            var browser = SuperController.singleton.fileBrowserUI;
            browser.SetTitle(title);
            browser.fileRemovePrefix = null;
            browser.hideExtension = false;
            browser.keepOpen = false;
            browser.fileFormat = StringResources.GetString36();
            browser.defaultPath = defaultPath;
            browser.showDirs = true;
            browser.shortCuts = null;
            browser.browseVarFilesAsDirectories = false;
            browser.SetTextEntry(true);
            browser.Show(path => callback(path), true);
            browser.ActivateFileNameField();
        }

        internal void ShowSaveDialog() { ErrorGuard.SafeInvoke(OpenSaveBrowser); }

        private void OpenSaveBrowser()
        {
            ShowFileBrowser(StringResources.GetString39(), StringResources.GetString30(), SaveNetworkTo);
        }

        /// <summary>
        /// Saves the given JSON through the file browser. This is not done under the training lock,
        /// so state can be saved while training runs.
        /// </summary>
        internal void SaveNetworkState(JSONClass state)
        {
            ErrorGuard.SafeInvoke(() =>
            {
                FileManagerSecure.CreateDirectory(StringResources.GetString95());

                ShowFileBrowser(StringResources.GetString96(), StringResources.GetString95(), path =>
                {
                    if (!string.IsNullOrEmpty(path))
                        SuperController.singleton.SaveJSON(state, path.EndsWith(StringResources.GetString36()) ? path : path + StringResources.GetString93());
                });
            });
        }

        /// <summary>
        /// Pairs the model's first body with a pose built from the saved state to form a new agent.
        /// Under RunLocked, the agent is not added when the lock is busy.
        /// </summary>
        private void AddAgent(JSONClass state, IEnumerable<IParamStore> parameters) { RunLocked(() =>
        {
            var pose = PoseController.CreateWith(state, parameters);
            var body = new PairWalker(model.GetFirstBody(), pose);

            agents.Add(new ValueTable(body));
        }); }

        /// <summary>
        /// Silently does nothing for an empty path or a missing file.
        /// </summary>
        private void AddAgentFromFile(string path, IEnumerable<IParamStore> parameters) { ErrorGuard.SafeInvoke(() =>
        {
            if (!string.IsNullOrEmpty(path) && FileManagerSecure.FileExists(path)) { AddAgent(SuperController.singleton.LoadJSON(path).AsObject, parameters); }
        }); }

        /// <summary>
        /// Each call appends one network input; call order is input order.
        /// </summary>
        internal void AddSensor(Func<PairWalker, float> sensor) { sensors.Add(new ValueSlot(sensor)); }
        internal void AddActuator(Action<PairWalker, float> actuator) { actuators.Add(new WeightAdjusterAdapter(actuator)); }

        internal void BuildNetworks() { ErrorGuard.SafeInvoke(CreateNetworks); }

        /// <summary>
        /// Creates one input neuron per sensor, each fed by every sensor. It creates an equal
        /// number of hidden neurons, each fed by every input neuron, and one output neuron per
        /// actuator, fed by every hidden neuron. For example, 9 sensors and 4 actuators give 81 +
        /// 81 + 36 = 198 connections. Layers are appended to, so RebuildLayers clears them first.
        /// </summary>
        private void CreateNetworks()
        {
            lock (syncRoot)
            {
                var random = new System.Random();

                // Weights are drawn uniformly from plus or minus these scales. With 9 sensors and
                // 4 actuators, inputScale is √(3/9) ≈ 0.577 and outputScale is √(6/13) ≈ 0.679.
                var inputScale = Mathf.Sqrt(3f / sensors.Count);
                var outputScale = Mathf.Sqrt(6f / (sensors.Count + actuators.Count));

                Neuron.ResetIdCounter();

                // Output neurons exist before the hidden loop so each new hidden neuron can be
                // wired into all of them right away.
                foreach (var actuator in actuators) { outputLayer.Add(new Neuron(Neuron.Tanh, actuator)); }

                foreach (var index in Enumerable.Range(0, sensors.Count))
                {
                    var neuron = new Neuron(Neuron.Tanh, new ValueWriter());
                    foreach (var sensor in sensors) { neuron.Connections().Add(ConnectionFactory.Create(sensor, (float) (random.NextDouble() * 2 - 1) * inputScale)); }

                    inputLayer.Add(neuron);
                }

                foreach (var index in Enumerable.Range(0, inputLayer.Count))
                {
                    var neuron = new Neuron(Neuron.Tanh, new ValueWriter());
                    foreach (var input in inputLayer) { neuron.Connections().Add(ConnectionFactory.Create(input, (float) (random.NextDouble() * 2 - 1) * inputScale)); }
                    hiddenLayer.Add(neuron);

                    foreach (var output in outputLayer) { output.Connections().Add(ConnectionFactory.Create(neuron, (float) (random.NextDouble() * 2 - 1) * outputScale)); }
                }

                // Guarantees at least one agent, the live model, for training and pruning.
                if (agents.Count == 0) { agents.Add(new ValueTable(model)); }
            }
        }

        /// <summary>
        /// With no agents it does nothing. With one agent the action runs inline on the calling
        /// thread. With more, each agent's action is dispatched and all are awaited, so actions for
        /// different agents may run at the same time.
        /// </summary>
        private void ForEachAgent(Action<ValueTable> action)
        {
            var count = agents.Count;
            switch (count)
            {
                case 0: break;

                case 1:
                    action(agents.First());
                    break;

                default:
                    TaskExtension.WaitAll(agents.Select(agent => ThreadDispatch.Dispatch(() => action(agent))));
                    break;
            }
        }

        /// <summary>
        /// Frozen inner neurons are skipped. All stops at the first neuron whose Propagate returns
        /// false.
        /// </summary>
        private bool PropagateAgent(ValueTable agent) { return ActiveNeurons().Concat(outputLayer).All(neuron => neuron.Propagate(agent)); }
        /// <summary>
        /// ApplyToBody passes 0, so every actuator output is zeroed on the agent's body before it
        /// is refreshed and applied.
        /// </summary>
        private void ApplyActuators(ValueTable agent)
        {
            foreach (var actuator in actuators) { actuator.ApplyToBody(agent.GetOwner()); }

            FinalizeAgent(agent);
        }
        private void ApplyAllActuators() { ForEachAgent(agent => ApplyActuators(agent)); }
        private void RefreshSensors(ValueTable agent)
        {
            foreach (var sensor in sensors) { sensor.Refresh(agent); }
        }
        private void RefreshAllSensors() { ForEachAgent(agent => RefreshSensors(agent)); }
        private void FinalizeAgent(ValueTable agent)
        {
            agent.GetOwner().GetSecondBody().Refresh();
            agent.GetOwner().Apply();
        }
        private void StepAgent(ValueTable agent)
        {
            PropagateAgent(agent);
            FinalizeAgent(agent);
        }
        /// <summary>
        /// The second body's height after the reset becomes the target for the learning step.
        /// </summary>
        private void StepFromReset()
        {
            RunLearningStep(ResetModel());
        }

        private void EvaluateAgents()
        {
            ForEachAgent(agent => StepAgent(agent));
            UpdateFitness();
        }
        private void UpdateFitness() { averageFitness = agents.Count > 0 ? agents.Average(agent => agent.GetOwner().GetWeight()) : 0; }

        /// <summary>
        /// Sets the weight to original plus or minus rate times limit, re-evaluates, and reports
        /// whether fitness fell below previousFitness. For example, original 0.3, rate 0.025 and
        /// limit 0.4 try 0.31. The weight is left at the tried value either way.
        /// </summary>
        private bool TryAdjust(IFloatSource weight, float original, float previousFitness, int direction)
        {
            weight.SetAmount(original + direction * GetLearningRate() * weight.Limit());
            EvaluateAgents();

            return previousFitness > averageFitness;
        }

        private bool TryIncrease(IFloatSource weight, float original, float previousFitness) { return TryAdjust(weight, original, previousFitness, 1); }
        private bool TryDecrease(IFloatSource weight, float original, float previousFitness) { return TryAdjust(weight, original, previousFitness, -1); }

        /// <summary>
        /// Flushes and refreshes both bodies of the live model only, and returns the second body's
        /// height afterwards.
        /// </summary>
        private float ResetModel()
        {
            lock (syncRoot)
            {
                model.GetFirstBody().Flush();
                model.GetSecondBody().Flush();

                model.GetFirstBody().Refresh();
                model.GetSecondBody().Refresh();

                return model.GetSecondBody().Height();
            }
        }

        /// <summary>
        /// The lock object behind RunLocked. It waits at most 1000 ms for the monitor. It also
        /// refuses when the locked flag is already set, for example by the TrainTowards coroutine.
        /// </summary>
        private class TrainingLock : IDisposable
        {
            /// <summary>
            /// Per-thread flag. A nested RunLocked on the same thread sees it, runs its action, and
            /// leaves release to the outer lock.
            /// </summary>
            [ThreadStatic] private static bool held;
            private readonly NetworkTrainer owner;
            private readonly bool acquired;

            /// <summary>
            /// True both for the instance that took the lock and for nested instances on the same
            /// thread.
            /// </summary>
            public bool IsHeld() { return acquired || held; }

            private TrainingLock(NetworkTrainer owner)
            {
                this.owner = owner;

                // Any of these leaves acquired false: already held on this thread, flag set
                // elsewhere, or monitor not free within one second.
                if (held || this.owner.IsLocked() || !System.Threading.Monitor.TryEnter(this.owner.syncRoot, 1000)) { return; }

                this.owner.SetLocked(true);

                held = acquired = true;
            }

            public void Dispose()
            {
                // Only the instance that entered the monitor may exit it; a nested or refused
                // instance does nothing here.
                if (!acquired) { return; }

                held = false;
                owner.SetLocked(false);

                System.Threading.Monitor.Exit(owner.syncRoot);
            }

            public static TrainingLock Acquire(NetworkTrainer owner) => new TrainingLock(owner);
        }

        /// <summary>
        /// Returns false without running the action when the lock cannot be obtained. Callers that
        /// ignore the result drop the request silently.
        /// </summary>
        private bool RunLocked(Action action)
        {
            using (var trainingLock = TrainingLock.Acquire(this))
            {
                if (trainingLock.IsHeld())
                {
                    action();
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Wraps an actuator closure. Apply receives a neuron's output value for an agent's body,
        /// while ApplyToBody drives the actuator with 0.
        /// </summary>
        private class WeightAdjusterAdapter : IChangeHandler
        {
            private readonly Action<PairWalker, float> action;

            internal WeightAdjusterAdapter(Action<PairWalker, float> action) { this.action = action; }
            internal void ApplyToBody(PairWalker body) { action(body, 0); }
            public void Apply(ValueTable table, Neuron neuron, float value) { action(table.GetOwner(), value); }
        }

        /// <summary>
        /// Sets the locked flag so RunLocked refuses while the coroutine runs, then waits three
        /// physics steps. Each attempt adjusts the body's group toward the target and waits three
        /// more steps. It makes at most 100 attempts.
        /// </summary>
        private IEnumerator TrainTowards(ISceneObject body, float target)
        {
            SetLocked(true);
            yield return new WaitForFixedUpdate();

            yield return new WaitForFixedUpdate();

            yield return new WaitForFixedUpdate();

            SuperController.LogMessage(string.Format(StringResources.GetString104(), target, body.Height()));

            // Compares heights truncated to hundredths. A height of 1.678 and a target of 1.6712
            // both give 167, so the loop stops.
            for (var attempts = 100; attempts > 0 && (int) (body.Height() * 100) != (int) (target * 100); attempts--)
            {
                ErrorGuard.SafeInvoke(() => body.Group().Adjust(target));
                yield return new WaitForFixedUpdate();
                yield return new WaitForFixedUpdate();
                yield return new WaitForFixedUpdate();
            }

            SuperController.LogMessage(string.Format(StringResources.GetString105(), body.Height()));

            SetLocked(false);
        }

        internal void StartTraining(ISceneObject body, float target) { plugin.StartCoroutine(TrainTowards(body, target)); }

        /// <summary>
        /// Runs one forward step for every agent, logs the mean fitness, and blocks until the
        /// scheduled validation of the second body completes. Only when that step ran and learning
        /// is enabled is the TrainTowards coroutine scheduled toward the target.
        /// </summary>
        private void RunLearningStep(float target)
        {
            ErrorGuard.SafeInvoke(() =>
            {
                var completed = RunLocked(() =>
                {
                    ForEachAgent(agent =>
                    {
                        ApplyActuators(agent);
                        RefreshSensors(agent);
                        PropagateAgent(agent);
                        FinalizeAgent(agent);
                    });
                    UpdateFitness();

                    SuperController.LogMessage(string.Format(StringResources.GetString97(), averageFitness));
                    dispatcher.ScheduleKeyed(StringResources.GetString98(), model.GetSecondBody().Validate).Wait();
                });

                if (IsLearningEnabled() && completed) { dispatcher.Schedule(() => plugin.StartCoroutine(TrainTowards(model.GetSecondBody(), target))); }
            });
        }

        private void RunLearning() { ErrorGuard.SafeInvoke(StepFromReset); }

        /// <summary>
        /// Tries plus one step, then minus one step, each measured against the fitness from before
        /// either try. Success grows the limit by 10%, capped at 1, for example 0.5 to 0.55.
        /// Failure restores the weight and halves the limit with a floor of 0.1, for example 0.15
        /// to 0.1. It then re-evaluates so averageFitness matches the restored weight.
        /// </summary>
        private bool OptimizeWeight(IFloatSource weight)
        {
            var previousFitness = averageFitness;
            var original = weight.Amount();

            if (TryIncrease(weight, original, previousFitness) || TryDecrease(weight, original, previousFitness))
            {
                weight.SetLimit(Mathf.Clamp(weight.Limit() * 1.1f, 0.1f, 1));

                return true;
            }

            weight.SetAmount(original);
            weight.SetLimit(Mathf.Clamp(weight.Limit() * 0.5f, 0.1f, 1));
            EvaluateAgents();

            return false;
        }

        /// <summary>
        /// A negative epoch count never reaches 0 when decremented, so training runs until
        /// DeactivateTraining. With epochs = 3, three passes run but epochCount rises by 2:
        /// training is already inactive when the last pass ends.
        /// </summary>
        private void RunEpochs(int epochs, Action<float> progress) =>
            ErrorGuard.SafeInvoke(() =>
            {
                RunLocked(() =>
                {
                    SetActive(true);

                    // Height from before training, used at the end as the target for
                    // RunLearningStep.
                    var baseline = ResetModel();

                    ForEachAgent(agent =>
                    {
                        ApplyActuators(agent);
                        RefreshSensors(agent);
                        PropagateAgent(agent);
                        FinalizeAgent(agent);
                    });
                    UpdateFitness();
                    SuperController.LogMessage(StringResources.GetString99());

                    var epoch = 1;
                    // The weight list is taken once. Neurons frozen during the run stay in it
                    // until the next run.
                    var weights = ActiveNeurons().Concat(outputLayer).SelectMany(neuron => neuron.Connections()).ToList();
                    while (IsActive())
                    {
                        var index = 0;
                        foreach (var weight in weights)
                        {
                            if (!IsActive()) { break; }

                            OptimizeWeight(weight);

                            index++;
                            // Every 100 weights, validation and a progress update are scheduled
                            // under their keys and a progress line is logged.
                            if (index % 100 == 0)
                            {
                                dispatcher.ScheduleKeyed(StringResources.GetString98(), model.GetSecondBody().Validate);
                                // Copied so the scheduled update reports this step, not the
                                // counter as it stands when the update runs.
                                var fraction = index / (float) weights.Count;
                                dispatcher.ScheduleKeyed(StringResources.GetString100(), () => progress(fraction));

                                SuperController.LogMessage(string.Format(StringResources.GetString101(), epoch, index, weights.Count, averageFitness));
                            }
                        }

                        epochs--;
                        if (epochs == 0) { SetActive(false); }

                        if (IsActive()) { epochCount = epochCount + 1; }

                        SuperController.LogMessage(string.Format(StringResources.GetString102(), epoch++, averageFitness));

                        // Called directly on the training thread, unlike the scheduled progress
                        // updates inside the pass.
                        progress(0);
                    }

                    // RunLocked is reentrant on this thread, so this nested learning step runs
                    // even though this run still holds the lock.
                    RunLearningStep(baseline);
                    SuperController.LogMessage(StringResources.GetString103());
                });
            });

        /// <summary>
        /// Refused while locked. The chosen file is added as a new agent, which happens only if the
        /// training lock is free at that point.
        /// </summary>
        internal void TrainOnData(IEnumerable<IParamStore> parameters) =>
            ErrorGuard.SafeInvoke(() =>
            {
                if (IsLocked()) { return; }

                SuperController.singleton.ShowMainHUD(true, false);
                SuperController.singleton.GetMediaPathDialog(path => AddAgentFromFile(path, parameters), StringResources.GetString36(), StringResources.GetString95(), true, true, false, null, false, null, true, false);
            });

        /// <summary>
        /// Adds every file in the training-data folder as an agent, one lock attempt per file.
        /// </summary>
        internal void ValidateOnData(IEnumerable<IParamStore> parameters) =>
            ErrorGuard.SafeInvoke(() =>
            {
                if (IsLocked()) { return; }

                if (FileManagerSecure.DirectoryExists(StringResources.GetString95()))
                    foreach (var file in FileManagerSecure.GetFiles(StringResources.GetString95()))
                        AddAgentFromFile(file, parameters);
            });
        /// <summary>
        /// Drops all added agents and keeps only the live model.
        /// </summary>
        internal void ResetPopulation() => RunLocked(() =>
        {
            agents.Clear();
            agents.Add(new ValueTable(model));
        });
        internal void Retrain() => ErrorGuard.SafeInvoke(RetrainLocked);
        private void RetrainLocked() => RunLocked(ResetWeights);

        /// <summary>
        /// Resets only the step limits of trainable connections to 1; weight values are unchanged.
        /// </summary>
        private void ResetWeights()
        {
            foreach (var weight in ActiveNeurons().Concat(outputLayer).SelectMany(neuron => neuron.Connections())) { weight.SetLimit(1); }

            model.GetFirstBody().Apply();
            model.GetSecondBody().Apply();

            ResetModel();
            ForEachAgent(agent => agent.GetOwner().Apply());
        }

        internal void ResetSearch() => RunLocked(ResetAgentBodies);
        internal void PruneNetwork() => ErrorGuard.SafeInvoke(Prune);
        private void ResetAgentBodies()
        {
            ResetModel();
            ForEachAgent(agent => agent.GetOwner().Apply());
        }
        internal void UnfreezeNetwork() => ErrorGuard.SafeInvoke(UnfreezeLocked);
        internal void ClearNetwork() => ErrorGuard.SafeInvoke(ClearNetworkLocked);
        /// <summary>
        /// Drives one step on every agent, then freezes each active inner neuron whose mean value
        /// across agents is small. The mean is taken before the absolute value, so 0.001 and -0.003
        /// average to -0.001, giving 0.001, which is frozen. With no agents, Average throws.
        /// </summary>
        private void PruneNeurons()
        {
            ApplyAllActuators();
            RefreshAllSensors();
            EvaluateAgents();

            var pruned = 0;
            foreach (var neuron in ActiveNeurons())
            {
                var influence = Mathf.Abs(agents.Average(agent => agent.GetKey(neuron)));
                if (influence < PruneThreshold)
                {
                    SuperController.LogMessage(string.Format(StringResources.GetString42(), influence));

                    neuron.SetFrozen(true);
                    pruned++;

                    continue;
                }

                if (influence < PruneThreshold * 2)
                    SuperController.LogMessage(string.Format(StringResources.GetString43(), influence));
                else
                    SuperController.LogMessage(string.Format(StringResources.GetString44(), influence));
            }

            // Logs the count frozen by this call, the total frozen inner neurons, and the total
            // neuron count.
            SuperController.LogMessage(string.Format(StringResources.GetString45(), pruned, InnerNeurons().Count(neuron => neuron.IsFrozen()), AllNeurons().Count()));
        }
        private void UnfreezeNeurons() { foreach (var neuron in InnerNeurons()) { neuron.SetFrozen(false); } }
        /// <summary>
        /// Below MinimumEpochs this only logs a warning; pruning still runs.
        /// </summary>
        private void Prune()
        {
            SuperController.LogMessage(string.Format(StringResources.GetString40(), epochCount));
            if (epochCount < MinimumEpochs) { SuperController.LogMessage(string.Format(StringResources.GetString41(), MinimumEpochs)); }

            RunLocked(PruneNeurons);
        }
        private void UnfreezeLocked() => RunLocked(UnfreezeNeurons);
        /// <summary>
        /// Resets the saved epoch count and replaces all layers with fresh random weights. Agents
        /// are kept. BuildNetworks re-enters syncRoot on this thread without blocking.
        /// </summary>
        private void RebuildLayers()
        {
            SuperController.LogMessage(StringResources.GetString46());

            epochCount = 0;

            inputLayer.Clear();
            hiddenLayer.Clear();
            outputLayer.Clear();

            BuildNetworks();

            SuperController.LogMessage(StringResources.GetString47());
        }

        private void ClearNetworkLocked() => RunLocked(RebuildLayers);
        /// <summary>
        /// Stops RunEpochs at its next per-weight check.
        /// </summary>
        internal void DeactivateTraining() => SetActive(false);

        internal Task PruneNetworkAsync() { return ThreadDispatch.Dispatch(PruneNetwork); }
        internal Task UnfreezeNetworkAsync() { return ThreadDispatch.Dispatch(UnfreezeNetwork); }
        internal Task RunLearningAsync() { return ThreadDispatch.Dispatch(RunLearning); }
        /// <summary>
        /// Passes -1, so the run continues until DeactivateTraining is called.
        /// </summary>
        internal Task RunEpochsAsync(Action<float> progress) { return RunEpochsAsync(-1, progress); }
        internal Task RunEpochsAsync(int epochs, Action<float> progress) { return ThreadDispatch.Dispatch(() => RunEpochs(epochs, progress)); }
        internal Task RunEpochsAsync(int epochs) { return RunEpochsAsync(epochs, value => { }); }
        internal Task RetrainAsync() { return ThreadDispatch.Dispatch(Retrain); }

        /// <summary>
        /// Only unhooks the error handler; the trainer's layers and agents are left as they are.
        /// </summary>
        public void Dispose() { ErrorGuard.errorHandlers -= OnError; }

        /// <summary>
        /// Unlike LoadDefaultNetwork, this loads under the training lock and is dropped silently
        /// when the lock is busy.
        /// </summary>
        private void OnNetworkFileSelected(string path) => RunLocked(() => LoadNetwork(path));
    }
}
