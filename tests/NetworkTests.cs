/*
 * Tests single-neuron propagation, the NetworkTrainer's load checks and busy lock, and the
 * PairWalker's entry order and weight. Trainer builds a trainer over a PairWalker that pairs the
 * scene's current pose with a copy of it. It calls BuildNetworks before any save or load. Networks
 * are saved as JSON with a weights array and a frozen-flags array, and the tests rewrite those
 * arrays to probe what a load accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Text;
using Core;
using Limbs;
using Pose.Sync;
using SimpleJSON;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class NetworkTests
    {
        [Fact]
        public void PropagationLeavesFrozenSourcesOutAndDropsANaNResult()
        {
            // The slot's value comes from the table set below, not from this delegate.
            var input = new ValueSlot(_ => 0f);
            var source = new Neuron(Neuron.Identity, new ValueWriter());
            var frozen = new Neuron(Neuron.Identity, new ValueWriter());
            var sum = new Neuron(Neuron.Identity, new ValueWriter());
            var overflow = new Neuron(Neuron.Tanh, new ValueWriter());
            // A frozen source adds nothing to its targets: 5 × 4 would add 20.
            frozen.SetFrozen(true);
            sum.Connections().Add(ConnectionFactory.Create(input, 2f));
            sum.Connections().Add(ConnectionFactory.Create(source, 3f));
            sum.Connections().Add(ConnectionFactory.Create(frozen, 5f));
            overflow.Connections().Add(ConnectionFactory.Create(input, 100f));
            var table = new ValueTable(null);
            table.SetSlot(input, 1f);
            table.SetKey(source, 0.5f);
            table.SetKey(frozen, 4f);
            table.SetKey(overflow, 0.25f);

            // The result is 2 × 1 + 3 × 0.5 = 3.5.
            Assert.True(sum.Propagate(table));
            // With the input weighted 100 through Tanh, the test expects propagation to report
            // failure.
            Assert.False(overflow.Propagate(table));

            Assert.Equal(2f + 1.5f, table.GetKey(sum));
            // When propagation fails, the neuron keeps its previous value.
            Assert.Equal(0.25f, table.GetKey(overflow));
        }

        [Fact]
        public void ALoadRefusesTooManyOrTooFewWeightsAndShortFrozenFlagsLeaveTheRestAsTheyWere()
        {
            var trainer = Trainer(out _);
            var path = StringResources.GetString1() + StringResources.GetString36();
            trainer.SaveNetworkTo(path);
            var weights = SuperController.singleton.LoadJSON(path)[Scene.Name(84)].AsArray.Childs.ToList();
            var count = SuperController.singleton.LoadJSON(path)[Scene.Name(85)].AsArray.Count;
            // Writes a network file with the given weights and flags, then loads it through the
            // trainer.
            bool Load(IEnumerable<JSONNode> values, IEnumerable<bool> flags)
            {
                SuperController.singleton.SaveJSON(new JSONClass { [Scene.Name(84)] = Array(values), [Scene.Name(85)] = Array(flags.Select(f => new JSONData(f))) }, path);
                return trainer.LoadNetwork(path);
            }

            // The weight count must match exactly: one extra weight, or one missing, is refused.
            Assert.False(Load(weights.Append(weights[0]), new bool[0]));
            Assert.False(Load(weights.Skip(1), new bool[0]));
            Assert.True(Load(weights, Enumerable.Repeat(true, count)));
            // A single flag overwrites only the first neuron's flag. The others keep the true
            // values loaded just before.
            Assert.True(Load(weights, new[] { false }));
            trainer.SaveNetworkTo(path);

            Assert.Equal(new[] { false }.Concat(Enumerable.Repeat(true, count - 1)), SuperController.singleton.LoadJSON(path)[Scene.Name(85)].AsArray.Childs.Select(flag => flag.AsBool));
            trainer.Dispose();
        }

        [Fact]
        public void ABusyTrainerDropsASecondRequestInsteadOfQueuingIt()
        {
            var trainer = Trainer(out var current);
            var path = StringResources.GetString1() + StringResources.GetString36();
            trainer.SaveNetworkTo(path);
            var network = File.ReadAllText(path);

            // Training holds the trainer's lock until the task ends.
            trainer.StartTraining(current, current.Height());
            Assert.True(trainer.IsLocked());
            // Made while the lock is held, this request is dropped, not queued, so the saved
            // network below is unchanged.
            trainer.ClearNetwork();
            Assert.True(Engine.RunFramesUntil(() => !trainer.IsLocked()));
            trainer.SaveNetworkTo(path);
            Assert.Equal(network, File.ReadAllText(path));

            // When the trainer is idle, the same request does change the network.
            trainer.ClearNetwork();
            trainer.SaveNetworkTo(path);
            Assert.NotEqual(network, File.ReadAllText(path));
            trainer.Dispose();
        }

        [Fact]
        public void EntriesAreInDepthFirstPreOrderAndOnlyAMatchingPairScoresZero()
        {
            var current = PoseTests.Current(new Scene(), out _);
            // Both poses come from the same saved state and morphs, so they start out matching.
            var first = PoseController.CreateWith(current.SaveState(), current.GetMorphsFromBank());
            var second = PoseController.CreateWith(current.SaveState(), current.GetMorphsFromBank());
            var walker = new PairWalker(first, second);
            string Chain(int prefix, int part) => Scene.Name(prefix) + Scene.Name(part);

            // Entries come in depth-first pre-order: the three top joints, then the chains under
            // each of the two prefixes.
            Assert.Equal(new[] { Scene.Name(67), Scene.Name(68), Scene.Name(69), Chain(174, 168), Chain(174, 169), Chain(174, 170), Chain(175, 168), Chain(175, 169), Chain(175, 170),
                    Chain(174, 165), Chain(174, 166), Chain(174, 167), Chain(175, 165), Chain(175, 166), Chain(175, 167) },
                walker.GetEntries().Select(entry => entry.GetFirstJoint().GetSecond().Uid()));
            // A chain between these two joints is rejected.
            Assert.Throws<ArgumentException>(() => new JointChain(first.Root(), first.Right()));

            walker.Apply();
            Assert.Equal(0f, walker.GetWeight());
            // Refresh is needed before the morph change shows in the pose the walker compares.
            second.SetValueByName(Scene.WeightMorphs[0], 1f);
            second.Refresh();
            walker.Apply();
            Assert.True(walker.GetWeight() > 0f);
        }

        /// <summary>
        /// Returns a trainer with its networks built, and hands back the current pose for tests
        /// that start training.
        /// </summary>
        private static NetworkTrainer Trainer(out AtomPoseController current)
        {
            current = PoseTests.Current(new Scene(), out var bodyNet);
            var pose = PoseController.CreateWith(current.SaveState(), current.GetMorphsFromBank());
            var trainer = new NetworkTrainer(bodyNet, new PairWalker(current, pose), MorphSet.Create(bodyNet));
            trainer.BuildNetworks();
            return trainer;
        }

        /// <summary>
        /// Copies the nodes in order into a new JSONArray.
        /// </summary>
        private static JSONArray Array(IEnumerable<JSONNode> items)
        {
            var array = new JSONArray();
            foreach (var item in items)
            {
                array.Add(item);
            }

            return array;
        }
    }
}
