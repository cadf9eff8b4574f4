/*
 * Accepts only a containing atom of one resource type, then wires a network trainer to two atom
 * pose controllers and exposes it through storables, actions, sliders, toggles and buttons on the
 * BodyNet plugin. Setup registers the storables and builds the morph set, poses, pair walker and
 * trainer inside a guard, then creates the UI and starts a coroutine that waits for six named
 * atoms before parenting a follower atom. OnUpdate renders skeleton lines, OnLateUpdate rebuilds
 * them from the trainer's agent bodies at most about every 43 ms, and Teardown removes the UI and
 * disposes the trainer.
 */
using Core;
using UnityThreading;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using App.Text;
using Pose.Sync;
using BRAMETO.BodyNet;
using UnityEngine;
using UnityEngine.UI;

namespace Limbs
{
    internal class LinkControlFeature : PluginBase
    {
        /// <summary>
        /// Assigned only when Setup accepts the atom; the per-frame methods read it only after
        /// checking initialized.
        /// </summary>
        private BodyNet plugin = null;
        private MorphSet morphSet;
        private AtomPoseController sourcePose;
        private AtomPoseController controlPose;
        private PairWalker pairWalker;
        private NetworkTrainer trainer;
        /// <summary>
        /// Set at the end of Setup; it guards the per-frame methods and Teardown, which clears it
        /// so teardown work runs at most once.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Real time of the last redraw in OnLateUpdate; starting at zero means the first eligible
        /// frame redraws.
        /// </summary>
        private float lastUpdateTime = 0f;
        private UIDynamicSlider learningRateSlider;
        private UIDynamicToggle drawToggle;
        private UIDynamicToggle autoLinkToggle;
        private UIDynamicSlider speedSlider;
        private UIDynamicSlider weightSlider;
        private UIDynamicToggle linkEnabledToggle;
        private UIDynamicToggle showHelpToggle;
        private JSONStorableBool drawEnabled;
        private JSONStorableBool autoLink;
        private JSONStorableBool linkEnabled;
        private JSONStorableBool showHelp;
        private JSONStorableFloat progress;
        private JSONStorableFloat learningRate;
        private JSONStorableFloat speed;
        private JSONStorableFloat weight;
        /// <summary>
        /// These atoms are resolved lazily by TryFindAtom and cached, so once one is found it is
        /// never looked up again.
        /// </summary>
        private Atom anchorAtom;
        private Atom auxAtom;
        private Atom projectAtom;
        private Atom handAtom;
        private Atom switchAtom;
        private Atom followerAtom;

        internal override bool Setup(BodyNet bodyNet)
        {
            // A missing containing atom compares as null, so it also returns false and leaves this
            // feature out of the host.
            if (bodyNet.containingAtom?.type != StringResources.GetString128())
            {
                return false;
            }

            // Assigned before the guarded block because the storable callbacks and coroutines
            // below use plugin.
            plugin = bodyNet;
            // Anything in this block can fail partway through; the exception is only logged, and
            // the code after the block still runs with whichever fields were already assigned.
            ErrorGuard.SafeInvoke(() =>
            {
                // Toggling link passes the value to the trainer and then shows or removes the
                // speed and weight sliders.
                bodyNet.RegisterBool(linkEnabled = new JSONStorableBool(StringResources.GetString182(), true, enabled =>
                {
                    trainer.SetLearningEnabled(enabled);
                    if (enabled)
                    {
                        CreateTuningSliders();
                    }
                    else
                    {
                        DestroyTuningSliders();
                    }
                }));
                bodyNet.RegisterBool(drawEnabled = new JSONStorableBool(StringResources.GetString194(), true));
                // Each change starts a new AttachFollower coroutine with the new value.
                bodyNet.RegisterBool(autoLink = new JSONStorableBool(StringResources.GetString195(), false, enabled => plugin.StartCoroutine(AttachFollower(enabled))));
                bodyNet.RegisterBool(showHelp = new JSONStorableBool(StringResources.GetString196(), false, enabled =>
                {
                    if (enabled)
                    {
                        AddTrainingButtons();
                    }
                    else
                    {
                        RemoveTrainingButtons();
                    }
                }));

                // A non-interactable value from 0 to 1 that the learning callback in RunLearning
                // keeps up to date.
                bodyNet.RegisterFloat(progress = new JSONStorableFloat(StringResources.GetString100(), 0f, 0f, 1f, true, false));
                // The slider value from 1 to 11 is divided by 200 before it reaches the trainer,
                // so the default of 5 gives a rate of 0.025 and the full range spans 0.005 to
                // 0.055.
                bodyNet.RegisterFloat(learningRate = new JSONStorableFloat(StringResources.GetString186(), 5f, value =>
                {
                    trainer.SetLearningRate(value / 200);
                }, 1f, 11f, true, true));
                // Speed and weight both range from 1 to 3 and scale the primary and secondary
                // parts of the control pose group, respectively.
                bodyNet.RegisterFloat(speed = new JSONStorableFloat(StringResources.GetString188(), 1f, value =>
                {
                    controlPose.Group().GetPrimary().SetScale(value);
                }, 1f, 3f, true, true));
                bodyNet.RegisterFloat(weight = new JSONStorableFloat(StringResources.GetString189(), 1f, value =>
                {
                    controlPose.Group().GetSecondary().SetScale(value);
                }, 1f, 3f, true, true));
                // StartLearning and StopLearning check the trainer's active state themselves, so a
                // repeated trigger in the same state does nothing.
                bodyNet.RegisterAction(new JSONStorableAction(StringResources.GetString197(), () => StartLearning()));
                bodyNet.RegisterAction(new JSONStorableAction(StringResources.GetString198(), () => StopLearning()));

                bodyNet.RegisterAction(new JSONStorableAction(StringResources.GetString125(), () => trainer.RunLearningAsync()));
                bodyNet.RegisterAction(new JSONStorableAction(StringResources.GetString129(), () => trainer.ShowSaveDialog()));
                bodyNet.RegisterAction(new JSONStorableAction(StringResources.GetString130(), () => trainer.ShowLoadDialog()));
                bodyNet.RegisterAction(new JSONStorableAction(StringResources.GetString131(), () => trainer.SaveDefaultNetwork()));
                bodyNet.RegisterAction(new JSONStorableAction(StringResources.GetString132(), () => trainer.LoadDefaultNetwork(true)));
                bodyNet.RegisterAction(new JSONStorableAction(StringResources.GetString199(), () => trainer.LoadDefaultNetwork(false)));
                bodyNet.RegisterAction(new JSONStorableAction(StringResources.GetString200(), () => trainer.ClearNetwork()));
                bodyNet.RegisterAction(new JSONStorableAction(StringResources.GetString201(), () => trainer.RetrainAsync()));

                // Two atoms fetched by resource uid supply the source and control poses, which
                // share one morph set; the pair walker links the two poses and the trainer uses
                // all three.
                var controlAtom = SuperController.singleton.GetAtomByUid(StringResources.GetString202());
                morphSet = MorphSet.Create(plugin);
                sourcePose = AtomPoseController.Create(SuperController.singleton.GetAtomByUid(StringResources.GetString203()), morphSet);
                controlPose = AtomPoseController.Create(controlAtom, morphSet);
                pairWalker = new PairWalker(sourcePose, controlPose);
                trainer = new NetworkTrainer(plugin, pairWalker, morphSet);
                // Networks are built before loading; if loading the default network returns false,
                // the network is cleared instead.
                trainer.BuildNetworks();

                if (!trainer.LoadDefaultNetwork(true))
                {
                    trainer.ClearNetwork();
                }
            });

            // Starts from the stored autoLink value, false by default, so the follower is parented
            // once the atoms exist.
            plugin.StartCoroutine(AttachFollower(autoLink.val));
            learningRateSlider = bodyNet.CreateSlider(learningRate);
            autoLinkToggle = bodyNet.CreateToggle(autoLink);
            drawToggle = bodyNet.CreateToggle(drawEnabled);
            linkEnabledToggle = bodyNet.CreateToggle(linkEnabled);

            // The sliders are shown here because linkEnabled defaults to true; its callback later
            // removes or recreates them.
            CreateTuningSliders();

            // The null-conditionals keep these buttons harmless when the guarded block failed
            // before the trainer was assigned.
            bodyNet.AddButton(StringResources.GetString129(), true, () => trainer?.ShowSaveDialog());
            bodyNet.AddButton(StringResources.GetString130(), true, () => trainer?.ShowLoadDialog());
            bodyNet.AddButton(StringResources.GetString131(), true, () => trainer?.SaveDefaultNetwork());
            bodyNet.AddButton(StringResources.GetString132(), true, () => trainer?.LoadDefaultNetwork(true));
            bodyNet.AddButton(StringResources.GetString133(), true, () => trainer?.LoadDefaultNetwork(false));
            bodyNet.AddButton(StringResources.GetString134(), true, () => trainer?.ClearNetwork());

            // Turning this toggle on adds the training buttons, and turning it off removes them by
            // the same labels.
            showHelpToggle = plugin.CreateToggle(showHelp, true);
            SuperController.LogMessage(StringResources.GetString135());

            // Set after the UI has been created, so the per-frame methods and Teardown act only
            // once Setup has got this far; returning true keeps the feature in the host.
            initialized = true;
            return true;
        }

        private void AddTrainingButtons()
        {
            // Every label here must match one in RemoveTrainingButtons, which destroys the buttons
            // by label.
            plugin.AddButton(StringResources.GetString136(), true, () => trainer?.PruneNetwork());
            plugin.AddButton(StringResources.GetString137(), true, () => trainer?.UnfreezeNetwork());

            plugin.AddButton(StringResources.GetString138(), true, SaveSourceState);
            plugin.AddButton(StringResources.GetString139(), true, SaveControlState);

            plugin.AddButton(StringResources.GetString140(), true, TrainOnSourceMorphs);
            plugin.AddButton(StringResources.GetString141(), true, ValidateOnSourceMorphs);

            plugin.AddButton(StringResources.GetString142(), true, () => trainer?.ResetPopulation());
        }

        private void RemoveTrainingButtons()
        {
            // Teardown also calls this, whether or not the help toggle ever added these buttons.
            plugin.DestroyButton(StringResources.GetString136());
            plugin.DestroyButton(StringResources.GetString137());

            plugin.DestroyButton(StringResources.GetString138());
            plugin.DestroyButton(StringResources.GetString139());
            plugin.DestroyButton(StringResources.GetString140());
            plugin.DestroyButton(StringResources.GetString141());

            plugin.DestroyButton(StringResources.GetString142());
        }

        private void CreateTuningSliders()
        {
            // The null checks make this idempotent, so Setup and the linkEnabled callback can both
            // call it without duplicating sliders.
            if (speedSlider == null)
            {
                speedSlider = plugin.CreateSlider(speed);
            }

            if (weightSlider == null)
            {
                weightSlider = plugin.CreateSlider(weight);
            }
        }

        private void DestroyTuningSliders()
        {
            plugin.Destroy(speedSlider);
            // Nulling the fields lets CreateTuningSliders build fresh sliders the next time it
            // runs.
            speedSlider = null;

            plugin.Destroy(weightSlider);
            weightSlider = null;
        }

        private void SaveSourceState()
        {
            // Saves the source pose's state into the trainer; SaveControlState does the same for
            // the control pose.
            trainer.SaveNetworkState(sourcePose.SaveState());
        }

        private void SaveControlState()
        {
            trainer.SaveNetworkState(controlPose.SaveState());
        }

        private void TrainOnSourceMorphs()
        {
            // Both methods read the morphs from the source pose's bank; this one trains on them,
            // and the next only validates them.
            trainer.TrainOnData(sourcePose.GetMorphsFromBank());
        }

        private void ValidateOnSourceMorphs()
        {
            trainer.ValidateOnData(sourcePose.GetMorphsFromBank());
        }

        private void StartLearning()
        {
            if (trainer != null && !trainer.IsActive())
            {
                // The Task only satisfies the generic guard and is discarded; a ScriptException at
                // start is logged, and any other exception is rethrown after logging.
                ErrorGuard.SafeInvokeResult<Task>(RunLearning);
            }
        }

        private Task RunLearning()
        {
            // Each progress value the trainer reports is written to the progress storable, so its
            // slider tracks training.
            return trainer.RunEpochsAsync(value => progress.val = value);
        }

        private void StopLearning()
        {
            if (trainer != null && trainer.IsActive())
            {
                trainer.DeactivateTraining();
            }
        }

        /// <summary>
        /// A cached atom returns true at once; otherwise the uid is looked up and the result
        /// cached, so each WaitUntil below polls until its atom appears.
        /// </summary>
        private bool TryFindAtom(string uid, ref Atom atom)
        {
            if (atom != null)
            {
                return true;
            }

            atom = SuperController.singleton.GetAtomByUid(uid);
            return atom != null;
        }

        private bool HasProjectAtom() => TryFindAtom(StringResources.GetString143(), ref projectAtom);
        private bool HasHandAtom() => TryFindAtom(StringResources.GetString144(), ref handAtom);
        private bool HasSwitchAtom() => TryFindAtom(StringResources.GetString145(), ref switchAtom);
        private bool HasFollowerAtom() => TryFindAtom(StringResources.GetString146(), ref followerAtom);
        private bool HasAnchorAtom() => TryFindAtom(StringResources.GetString147(), ref anchorAtom);
        private bool HasAuxAtom() => TryFindAtom(StringResources.GetString148(), ref auxAtom);

        /// <summary>
        /// Waits for the six atoms in a fixed order, one WaitUntil each, so a missing early atom
        /// holds up the checks for the later ones; only after all six are found is the project atom
        /// linked.
        /// </summary>
        private IEnumerable WaitForAtoms()
        {
            yield return new WaitUntil(HasProjectAtom);
            yield return new WaitUntil(HasHandAtom);
            yield return new WaitUntil(HasSwitchAtom);
            yield return new WaitUntil(HasFollowerAtom);
            yield return new WaitUntil(HasAnchorAtom);
            yield return new WaitUntil(HasAuxAtom);

            ErrorGuard.SafeInvoke(LinkProjectToRigidbody);
        }

        private void LinkProjectToRigidbody()
        {
            // Links the project atom's main controller to a rigidbody named by a resource string
            // and selects that link with the Position state.
            var fc = projectAtom.mainController;
            fc.SetLinkToRigidbody(StringResources.GetString149());
            fc.SelectLinkToRigidbody(fc.linkToRB, FreeControllerV3.SelectLinkState.Position, false, true);
        }

        private IEnumerator AttachFollower(bool attachToHand)
        {
            // WaitForAtoms is a plain IEnumerable, so its yields are forwarded one by one for
            // Unity to run the WaitUntil instructions inside this coroutine.
            var waits = WaitForAtoms().GetEnumerator();
            while (waits.MoveNext())
            {
                yield return waits.Current;
            }

            switchAtom.SetOn(attachToHand);
            // The follower is unparented before it is moved to the target's position and rotation,
            // then parented to the hand atom or the project atom depending on the flag.
            followerAtom.ClearParentAtom();
            var target = attachToHand ? handAtom : projectAtom;
            var fc = followerAtom.mainController;
            fc.control.position = target.mainController.control.position;
            fc.control.rotation = target.mainController.control.rotation;
            followerAtom.SetParentAtom(target);
        }

        internal override void OnUpdate()
        {
            if (initialized && plugin.enabled && drawEnabled.val)
            {
                // The same drawer lock guards the line rebuild in OnLateUpdate, so rendering and
                // rebuilding do not overlap.
                using (plugin.GetSkeletonDrawer().AcquireLock())
                {
                    plugin.GetSkeletonDrawer().RenderLines();
                }
            }
        }

        internal override void OnLateUpdate()
        {
            if (!initialized || !plugin.enabled || !drawEnabled.val || anchorAtom == null)
            {
                return;
            }

            // Redraws only when more than 0.043 s of real time has passed since the last redraw,
            // about 23 times a second at most: after a redraw at 10.00 s, a frame at 10.03 s skips
            // and one at 10.05 s redraws.
            if (Time.realtimeSinceStartup - lastUpdateTime > 0.043f)
            {
                lastUpdateTime = Time.realtimeSinceStartup;
                trainer.ResetSearch();

                using (plugin.GetSkeletonDrawer().AcquireLock())
                {
                    plugin.GetSkeletonDrawer().ClearLines();
                    var first = true;
                    // Bodies are drawn in ascending weight order, and true is passed as the third
                    // argument only for the first, lowest-weight body.
                    foreach (var pair in trainer.GetAgentBodies().OrderBy(walker => walker.GetWeight()))
                    {
                        plugin.GetSkeletonDrawer().DrawChainAt(pair, anchorAtom.mainController.transform, first, false);
                        first = false;
                    }

                    // The mesh is updated once after all chains are drawn, still inside the lock.
                    plugin.GetSkeletonDrawer().UpdateLineMesh();
                }
            }
        }

        internal override void OnDisable()
        {
            // Disabling only stops learning; the UI and the trainer remain until OnDestroy.
            StopLearning();
        }

        internal override void OnDestroy()
        {
            ErrorGuard.SafeInvoke(Teardown);
        }

        private void Teardown()
        {
            // Returns early if Setup never finished or teardown has already run; clearing the flag
            // first keeps teardown from being repeated.
            if (!initialized)
            {
                return;
            }

            initialized = false;

            StopLearning();

            // Lines are cleared only when a skeleton drawer exists.
            plugin.GetSkeletonDrawer()?.ClearLines();

            plugin.Destroy(learningRateSlider);
            plugin.Destroy(drawToggle);
            plugin.Destroy(autoLinkToggle);
            plugin.Destroy(linkEnabledToggle);
            plugin.Destroy(drawToggle);
            plugin.Destroy(showHelpToggle);

            plugin.DestroyButton(StringResources.GetString129());
            plugin.DestroyButton(StringResources.GetString130());

            plugin.DestroyButton(StringResources.GetString131());
            plugin.DestroyButton(StringResources.GetString132());

            plugin.DestroyButton(StringResources.GetString133());
            plugin.DestroyButton(StringResources.GetString134());

            DestroyTuningSliders();

            // speedSlider, weightSlider destroyed in DestroyTuningSliders().

            RemoveTrainingButtons();

            // Disposed last, after learning has stopped; the trainer is null when the guarded
            // setup block failed before creating it.
            trainer?.Dispose();
        }
    }
}
