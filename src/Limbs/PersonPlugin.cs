/*
 * Attaches a training workflow to a host atom of one accepted type. Setup registers stored
 * settings and actions, builds the controls, snapshots the atom's pose as the target, restores a
 * per-scene or default preset and subscribes to scene-save and preset-load events. A run is
 * started by button, by action, or automatically after a preset load. It goes through
 * ThreadDispatch into RunTraining, which pairs a fresh pose with the target in a PairWalker, waits
 * on the NetworkTrainer's task and schedules the result through the KeyedTaskDispatcher. While a
 * walker exists and live apply is on, each update draws its chain.
 */
namespace Limbs;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using MeshVR;
using MVR.FileManagementSecure;
using SimpleJSON;
using Core;
using Pose.Sync;
using App.Text;
using Task = UnityThreading.Task;

internal class PersonPlugin : PluginBase {
    internal const string PluginDataFolder = "Saves/PluginData/BRAMETO/BodyNet/PersonPlugin";

    /// <summary>
    /// Set only at the end of a successful Setup and cleared in DestroyCore; runs, browsing and
    /// drawing do nothing while it is false.
    /// </summary>
    private bool initialized;
    private BRAMETO.BodyNet.BodyNet bodyNet;
    private MorphSet morphSet;
    /// <summary>
    /// Assigned only in InitializeTarget, so every run compares against and pairs with the pose
    /// captured at setup.
    /// </summary>
    private ISceneObject targetObject;
    /// <summary>
    /// Non-null only between a run building its walker and finishing or abandoning it.
    /// </summary>
    private PairWalker pairWalker;
    private NetworkTrainer trainer;
    private UIDynamicToggle liveApplyToggle;
    private UIDynamicToggle autoRunToggle;
    private UIDynamicToggle callScriptsToggle;
    private UIDynamicToggle applyResultToggle;
    private UIDynamicSlider firstScaleSlider;
    private UIDynamicSlider secondScaleSlider;
    private UIDynamicSlider rateSlider;
    private UIDynamicSlider epochsSlider;
    private UIDynamic infoHeader;
    private UIDynamicTextField infoField;
    private UIDynamicButton autoButton;
    private JSONStorableBool liveApply;
    private JSONStorableBool applyResult;
    private JSONStorableFloat firstScale;
    private JSONStorableFloat secondScale;
    private JSONStorableFloat rate;
    private JSONStorableFloat epochs;
    private JSONStorableString networkPath;
    private JSONStorableString infoText;
    /// <summary>
    /// Setup and OnEnable both call AttachHandlers, so this flag keeps subscriptions from being
    /// added twice; DetachHandlers resets it.
    /// </summary>
    private bool handlersAttached;
    private string sceneGuid;
    private string sceneCreator;
    private string sceneAtomType;
    private string sceneName;
    private JSONStorableBool autoRun;
    private JSONStorableBool callScripts;
    private PresetManager firstPresetManager;
    private PresetManager secondPresetManager;
    /// <summary>
    /// A new run waits on this after deactivating the previous trainer; it is cleared once the
    /// run's network task ends.
    /// </summary>
    private Task runningTask;

    /// <summary>
    /// Returns false without registering anything when the atom is missing or of another type.
    /// Order matters here: the storables must exist before LoadPreset restores JSON into them, and
    /// autoButton must exist before UpdateSceneInfo highlights it.
    /// </summary>
    internal override bool Setup(BRAMETO.BodyNet.BodyNet p) {
        return ErrorGuard.SafeInvokeResult(() => {
            if (p.containingAtom?.type != StringResources.GetString157()) {
                return false;
            }

            FileManagerSecure.CreateDirectory(StringResources.GetString181());

            bodyNet = p;
            morphSet = MorphSet.Create(p);
            // Turning the toggle on adds the two scale sliders and turning it off removes them;
            // CreateScaleSliders skips sliders that already exist, so repeated true values do not
            // duplicate them.
            p.RegisterBool(
                applyResult = new JSONStorableBool(
                    StringResources.GetString182(), true, new JSONStorableBool.SetBoolCallback(f => {
                        if (f) {
                            CreateScaleSliders();
                        }
                        else {
                            DestroyScaleSliders();
                        }
                    })
                )
            );
            p.RegisterBool(liveApply = new JSONStorableBool(StringResources.GetString183(), false));
            p.RegisterBool(autoRun = new JSONStorableBool(StringResources.GetString184(), false));
            p.RegisterBool(callScripts = new JSONStorableBool(StringResources.GetString185(), true));

            // Range 1 to 11 with default 5; RunTraining divides it by 200, so the default gives a
            // learning rate of 0.025.
            p.RegisterFloat(rate = new JSONStorableFloat(StringResources.GetString186(), 5f, 1f, 11f, true));
            // Range 0 to 10; RunTraining truncates it to an int, and a result of zero selects
            // RunLearningAsync instead of a fixed epoch count.
            p.RegisterFloat(epochs = new JSONStorableFloat(StringResources.GetString187(), 0f, 0f, 10f, true));
            // Both scales, range 1 to 3, are applied to the primary and secondary groups of the
            // live pose at the start of each run.
            p.RegisterFloat(firstScale = new JSONStorableFloat(StringResources.GetString188(), 1f, 1f, 3f, true));
            p.RegisterFloat(secondScale = new JSONStorableFloat(StringResources.GetString189(), 1f, 1f, 3f, true));

            // A null or empty value makes LoadNetwork fall back to the default network.
            p.RegisterString(networkPath = new JSONStorableString(StringResources.GetString190(), null));

            p.RegisterAction(new JSONStorableAction(StringResources.GetString124(), BrowseNetwork));
            p.RegisterAction(new JSONStorableAction(StringResources.GetString125(), () => QueueRun()));

            liveApplyToggle = p.CreateToggle(liveApply);
            autoRunToggle = p.CreateToggle(autoRun);
            callScriptsToggle = p.CreateToggle(callScripts);
            epochsSlider = p.CreateSlider(epochs);
            rateSlider = p.CreateSlider(rate);
            applyResultToggle = p.CreateToggle(applyResult);
            CreateScaleSliders();

            p.AddButton(StringResources.GetString124(), true, BrowseNetwork);
            p.AddButton(StringResources.GetString125(), true, () => QueueRun());

            // Info section UI
            infoHeader = bodyNet.CreateHeader(StringResources.GetString191(), true);
            infoText = new JSONStorableString(StringResources.GetString191(), null);
            infoField = p.CreateTextField(infoText, true);

            autoButton = p.AddButton(StringResources.GetString126(), true, SaveScenePreset);
            p.AddButton(StringResources.GetString127(), true, SaveDefaultPreset);

            // UpdateSceneInfo must run before LoadPreset, because the scene id it sets decides
            // which preset file is read.
            InitializeTarget();
            UpdateSceneInfo();
            LoadPreset();
            AttachHandlers();

            initialized = true;
            return true;
        });
    }

    internal override void OnUpdate() {
        ErrorGuard.SafeInvoke(UpdateCore);
    }

    internal override void OnEnable() {
        base.OnEnable();
        AttachHandlers();
    }

    internal override void OnDestroy() {
        ErrorGuard.SafeInvoke(DestroyCore);
    }

    internal override void OnDisable() {
        base.OnDisable();
        DetachHandlers();
    }

    /// <summary>
    /// Schedules pose changes that RunTraining then blocks on, both for matching the width and for
    /// applying the result.
    /// </summary>
    private readonly KeyedTaskDispatcher dispatcher = new KeyedTaskDispatcher();
    
    /// <summary>
    /// Its named groups give UpdateSceneInfo the four scene fields.
    /// </summary>
    private readonly Regex scenePattern = new Regex(StringResources.GetString120());

    /// <summary>
    /// Does not run at once: it starts WaitForMorphs, which sets the width, waits for the morphs to
    /// settle and then queues the run.
    /// </summary>
    private void AutoRunIfEnabled() {
        if (targetObject != null && autoRun.val) {
            bodyNet.StartCoroutine(WaitForMorphs());
        }
    }

    /// <summary>
    /// Deactivating the old trainer and waiting on its task first ensures the earlier run's task
    /// has ended before the fields are replaced.
    /// </summary>
    private void RunTraining() {
        if (!initialized || !bodyNet.enabled) {
            return;
        }

        trainer?.DeactivateTraining();
        runningTask?.Wait();

        // When the live width differs from the target's, the change is scheduled and awaited
        // before the state is saved, so the saved pose already carries the target width.
        AtomPoseController current = AtomPoseController.Create(bodyNet.containingAtom, morphSet);
        if (current.Width() != targetObject.Width()) {
            SuperController.LogMessage(string.Format(StringResources.GetString121(), targetObject.Width()));
            dispatcher.Schedule(() => current.SetWidth(targetObject.Width())).Wait();
        }

        // The snapshot is taken before the group scales change, so the walker pairs the target
        // with the unscaled state, while height is read afterwards from the scaled atom.
        PoseController pose = PoseController.CreateWith(current.SaveState(), current.GetMorphsFromBank());
        current.Group().GetPrimary().SetScale(firstScale.val);
        current.Group().GetSecondary().SetScale(secondScale.val);

        var height = current.Height();

        pairWalker = new PairWalker(targetObject, pose);

        trainer = new NetworkTrainer(bodyNet, pairWalker, morphSet);
        trainer.SetLearningEnabled(false);
        trainer.SetLearningRate(rate.val / 200f);

        using (trainer) {
            trainer.BuildNetworks();

            if (!LoadNetwork(trainer)) {
                // Cleared as after a finished run, so UpdateCore stops drawing the walker; the
                // using block still disposes the trainer.
                pairWalker = null;
                trainer = null;
                return;
            }

            // Example: an epochs value of 3.6 becomes 3 and runs RunEpochsAsync(3); any value
            // below 1, such as 0.9, becomes 0 and runs RunLearningAsync.
            int r = (int)epochs.val;
            runningTask = r > 0 ? trainer.RunEpochsAsync(r) : trainer.RunLearningAsync();
            // Blocks until the network task finishes; runningTask stays set meanwhile so that
            // another run waits on it.
            runningTask.Wait();
            runningTask = null;
            // Accept and StartTraining run through the dispatcher and are awaited; initialized is
            // checked again because DestroyCore may have cleared it during the wait.
            dispatcher.Schedule(() => {
                pose.Accept(current);
                if (applyResult.val && initialized) {
                    trainer.StartTraining(current, height);
                }
            }).Wait();

            pairWalker = null;
        }

        trainer = null;

        // The drawer is cleared and rendered empty under its lock, so the last walker chain drawn
        // by UpdateCore does not stay on screen.
        using (bodyNet.GetSkeletonDrawer().AcquireLock()) {
            bodyNet.GetSkeletonDrawer().ClearLines();
            bodyNet.GetSkeletonDrawer().UpdateLineMesh();
            bodyNet.GetSkeletonDrawer().RenderLines();
        }

        // Only enabled scripts with a store id ending in one of two suffixes get the action; each
        // call is guarded, so one failure does not stop the rest. A run ended by OnDestroy calls
        // none, nor starts the result run above.
        if (callScripts.val && initialized) {
            EnumerableExtensions.ForEachItem(
                bodyNet.containingAtom.GetComponentsInChildren<MVRScript>()
                    .Where(s => s.enabled && !string.IsNullOrEmpty(s.storeId))
                    .Where(s => s.storeId.EndsWith(StringResources.GetString179()) || s.storeId.EndsWith(StringResources.GetString180())),
                s => ErrorGuard.SafeInvoke(
                    () => { s.CallAction(StringResources.GetString192()); }
                )
            );
        }
    }

    /// <summary>
    /// With no scene id nothing is saved; that is the case in which UpdateSceneInfo leaves this
    /// button unhighlighted.
    /// </summary>
    private void SaveScenePresetCore() {
        if (!string.IsNullOrEmpty(sceneGuid)) {
            SuperController.singleton.SaveJSON(
                bodyNet.GetJSON(), StringResources.GetString122() + sceneGuid + StringResources.GetString93()
            );
        }
    }

    /// <summary>
    /// Writes to the same fixed path that LoadDefaultPreset reads.
    /// </summary>
    private void SaveDefaultPresetCore() {
        SuperController.singleton.SaveJSON(bodyNet.GetJSON(), StringResources.GetString118());
    }

    /// <summary>
    /// Builds the scene path the same way as SaveScenePresetCore and falls back to the default
    /// preset when there is no scene id or no file at that path.
    /// </summary>
    private void LoadPresetCore() {
        if (string.IsNullOrEmpty(sceneGuid)) {
            LoadDefaultPreset();
        }
        else {
            string path = StringResources.GetString122() + sceneGuid + StringResources.GetString93();
            if (FileManagerSecure.FileExists(path, false)) {
                SuperController.LogMessage(StringResources.GetString123() + path);
                JSONClass json = SuperController.singleton.LoadJSON(path).AsObject;
                bodyNet.RestoreFromJSON(json);
            }
            else {
                LoadDefaultPreset();
            }
        }
    }

    private void UpdateCore() {
        base.OnUpdate();
        if (!initialized || !bodyNet.enabled || !liveApply.val) {
            return;
        }

        // A local copy keeps the null check and the draw on the same walker even if RunTraining
        // resets the field in between.
        PairWalker walker = pairWalker;
        if (walker != null) {
            using (bodyNet.GetSkeletonDrawer().AcquireLock()) {
                bodyNet.GetSkeletonDrawer().ClearLines();
                // Draws the walker's chain relative to the atom's main controller, under the
                // drawer's lock like the clearing in RunTraining.
                bodyNet.GetSkeletonDrawer().DrawChainAt(walker, bodyNet.containingAtom.mainController.transform, true, false);
                bodyNet.GetSkeletonDrawer().UpdateLineMesh();
                bodyNet.GetSkeletonDrawer().RenderLines();
            }
        }
    }

    /// <summary>
    /// Handlers are detached and the trainer deactivated before initialized is cleared, then every
    /// control made in Setup is removed; buttons are removed by their label strings.
    /// </summary>
    private void DestroyCore() {
        base.OnDestroy();
        if (!initialized) {
            return;
        }

        DetachHandlers();
        trainer?.DeactivateTraining();

        initialized = false;
        bodyNet.Destroy(liveApplyToggle);
        bodyNet.Destroy(autoRunToggle);
        bodyNet.Destroy(callScriptsToggle);
        bodyNet.Destroy(epochsSlider);
        bodyNet.Destroy(rateSlider);
        bodyNet.Destroy(applyResultToggle);

        bodyNet.DestroyButton(StringResources.GetString124());
        bodyNet.DestroyButton(StringResources.GetString125());
        bodyNet.DestroyHeader(infoHeader);
        bodyNet.Destroy(infoField);
        bodyNet.DestroyButton(StringResources.GetString126());
        bodyNet.DestroyButton(StringResources.GetString127());
        
        DestroyScaleSliders();
    }
    
    /// <summary>
    /// The preset managers are looked up again on each attach and may be absent, in which case no
    /// listener is added for them.
    /// </summary>
    private void AttachHandlers() {
        if (!handlersAttached) {
            SuperController superController = SuperController.singleton;
            superController.onSceneSavedHandlers =
                (SuperController.OnSceneLoaded)Delegate.Combine(
                    superController.onSceneSavedHandlers, new SuperController.OnSceneLoaded(OnSceneSaved)
                );

            firstPresetManager = bodyNet.containingAtom.GetStorableByID(StringResources.GetString106())?.GetComponent<PresetManager>();
            secondPresetManager = bodyNet.containingAtom.GetStorableByID(StringResources.GetString107())?.GetComponent<PresetManager>();

            firstPresetManager?.postLoadEvent?.AddListener(OnFirstPresetLoaded);
            secondPresetManager?.postLoadEvent?.AddListener(OnSecondPresetLoaded);

            handlersAttached = true;
        }
    }

    /// <summary>
    /// Runs even when nothing is attached: a new delegate with the same target and method compares
    /// equal, and removing an absent delegate or listener leaves the list unchanged.
    /// </summary>
    private void DetachHandlers() {
        SuperController superController = SuperController.singleton;
        superController.onSceneSavedHandlers =
            (SuperController.OnSceneLoaded)Delegate.Remove(
                superController.onSceneSavedHandlers, new SuperController.OnSceneLoaded(OnSceneSaved)
            );

        firstPresetManager?.postLoadEvent?.RemoveListener(OnFirstPresetLoaded);
        secondPresetManager?.postLoadEvent?.RemoveListener(OnSecondPresetLoaded);

        handlersAttached = false;
    }

    private void UpdateSceneInfo() {
        string scenePath = SuperController.singleton.NormalizeScenePath(SuperController.singleton.LoadedSceneName);
        // A null path is matched as an empty string.
        Match match = scenePattern.Match(scenePath ?? string.Empty);
        if (match.Success) {
            sceneGuid = match.Groups[StringResources.GetString108()].Value;
            sceneCreator = match.Groups[StringResources.GetString109()].Value;
            sceneAtomType = match.Groups[StringResources.GetString57()].Value;
            sceneName = match.Groups[StringResources.GetString110()].Value;
            ButtonHighlighter.Highlight(autoButton);
        }
        else {
            // Without a match the id fields are emptied and the raw path becomes the name, which
            // also turns off scene preset saving.
            sceneGuid = string.Empty;
            sceneCreator = string.Empty;
            sceneAtomType = string.Empty;
            sceneName = scenePath;
            ButtonHighlighter.Unhighlight(autoButton);
        }

        // Rebuilt from the four fields each time, including after every scene save.
        infoText.text.text =
            StringResources.GetString111() + sceneGuid +
            StringResources.GetString112() + sceneCreator +
            StringResources.GetString113() + sceneAtomType +
            StringResources.GetString114() + sceneName;
    }

    private void OnSceneSaved() {
        ErrorGuard.SafeInvoke(UpdateSceneInfo);
    }

    private static int CountMorphs(IList<DAZMorph> p) {
        int val = p.Count;
        SuperController.LogMessage(string.Format(StringResources.GetString115(), val));
        return val;
    }

    /// <summary>
    /// Stores q in p and reports whether it changed: p 40 and q 45 sets p to 45 and returns true,
    /// so polling goes on; a later equal count returns false.
    /// </summary>
    private bool UpdateCount(ref int p, int q) {
        if (p == q) {
            return false;
        }

        p = q;
        return true;
    }

    /// <summary>
    /// Polls the same morph list every 0.1 s of real time until two successive counts match.
    /// Example: counts 40, 52, 52 end the loop after the second wait.
    /// </summary>
    private IEnumerator WaitForMorphs() {
        SuperController.LogMessage(string.Format(StringResources.GetString121(), targetObject.Width()));
        bodyNet.containingAtom.GetStorableByID(StringResources.GetString177()).SetFloatParamValue(StringResources.GetString178(), targetObject.Width());

        SuperController.LogMessage(StringResources.GetString193());
        IList<DAZMorph> morphs = bodyNet.containingAtom.GetComponentInChildren<DAZCharacterSelector>().morphBank1.morphs;
        int prev = CountMorphs(morphs);
        do {
            yield return new WaitForSecondsRealtime(0.1f);
        }
        while (UpdateCount(ref prev, CountMorphs(morphs)));

        // This last wait uses scaled game time, unlike the polling above.
        yield return new WaitForSeconds(0.2f);
        QueueRun();
    }

    private void OnFirstPresetLoaded() {
        SuperController.LogMessage(StringResources.GetString116());
        ScheduleAutoRun();
    }

    private void OnSecondPresetLoaded() {
        SuperController.LogMessage(StringResources.GetString117());
        ScheduleAutoRun();
    }

    /// <summary>
    /// Both preset-load listeners end here, so with auto run on, every preset load starts another
    /// width change, morph wait and run.
    /// </summary>
    private void ScheduleAutoRun() {
        ErrorGuard.SafeInvoke(AutoRunIfEnabled);
    }

    private void CreateScaleSliders() {
        if (firstScaleSlider == null) {
            firstScaleSlider = bodyNet.CreateSlider(firstScale);
        }

        if (secondScaleSlider == null) {
            secondScaleSlider = bodyNet.CreateSlider(secondScale);
        }
    }

    /// <summary>
    /// Destroy is called on whatever the fields hold, and the fields are nulled so that
    /// CreateScaleSliders builds new sliders next time.
    /// </summary>
    private void DestroyScaleSliders() {
        bodyNet.Destroy(firstScaleSlider);
        firstScaleSlider = null;
        bodyNet.Destroy(secondScaleSlider);
        secondScaleSlider = null;
    }

    private void InitializeTarget() {
        AtomPoseController controller = AtomPoseController.Create(bodyNet.containingAtom, morphSet);
        targetObject = PoseController.CreateWith(controller.SaveState(), controller.GetMorphsFromBank());
    }

    /// <summary>
    /// A null choice changes nothing. A path with the first prefix is kept whole; otherwise
    /// everything before the first occurrence of the second marker is cut off; any other path is
    /// ignored.
    /// </summary>
    private void OnNetworkFileChosen(string p) {
        if (p == null) {
            return;
        }

        if (p.StartsWith(StringResources.GetString0())) {
            networkPath.val = p;
        }
        else if (p.Contains(StringResources.GetString37())) {
            networkPath.val = p.Remove(0, p.IndexOf(StringResources.GetString37()));
        }
    }

    private void BrowseNetwork() {
        if (!initialized || !bodyNet.enabled) {
            return;
        }

        SuperController.singleton.ShowMainHUD();
        // The dialog's callback, OnNetworkFileChosen, is what fills networkPath.
        SuperController.singleton.GetMediaPathDialog(
            new uFileBrowser.FileBrowserCallback(OnNetworkFileChosen), StringResources.GetString36(), StringResources.GetString37()
        );
    }

    /// <summary>
    /// A false result makes RunTraining abandon the run before any epochs.
    /// </summary>
    private bool LoadNetwork(NetworkTrainer p) {
        return string.IsNullOrEmpty(networkPath.val) ? p.LoadDefaultNetwork(true) : p.LoadNetwork(networkPath.val);
    }

    private void RunTrainingSafe() {
        ErrorGuard.SafeInvoke(RunTraining);
    }

    /// <summary>
    /// Every run started by button, action or auto run goes through here, and ErrorGuard wraps the
    /// whole run.
    /// </summary>
    private Task QueueRun() {
        return ThreadDispatch.Dispatch(RunTrainingSafe);
    }

    private void SaveScenePreset() {
        ErrorGuard.SafeInvoke(SaveScenePresetCore);
    }

    private void SaveDefaultPreset() {
        ErrorGuard.SafeInvoke(SaveDefaultPresetCore);
    }

    /// <summary>
    /// When the default file is missing, the settings keep their current values.
    /// </summary>
    private void LoadDefaultPreset() {
        string path = StringResources.GetString118();
        if (FileManagerSecure.FileExists(path, false)) {
            SuperController.LogMessage(StringResources.GetString119() + path);
            JSONClass json = SuperController.singleton.LoadJSON(path).AsObject;
            bodyNet.RestoreFromJSON(json);
        }
    }

    private void LoadPreset() {
        ErrorGuard.SafeInvoke(LoadPresetCore);
    }
}
