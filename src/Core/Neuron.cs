/*
 * Models a node that computes one activated weighted sum of its input links and passes the result
 * to an IChangeHandler. Ids come from a counter shared by every Neuron, so calling ResetIdCounter
 * before building a network makes numbering start at 0. Freezing a neuron causes NeuronConnection
 * links that read it to be skipped by the neurons consuming them.
 */
namespace Core {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using UnityEngine;

    internal class Neuron {
        private static int idCounter;
        private readonly Func<float, float> activation;
        private int id;
        private readonly IList<IFloatSource> connections = new List<IFloatSource>();
        private readonly IChangeHandler observer;
        private bool frozen;

        internal int Id() {
            return this.id;
        }

        private void SetId(int value) {
            this.id = value;
        }

        internal IList<IFloatSource> Connections() {
            return this.connections;
        }

        internal IChangeHandler Observer() {
            return this.observer;
        }

        internal bool IsFrozen() {
            return this.frozen;
        }

        internal void SetFrozen(bool value) {
            this.frozen = value;
        }

        internal Neuron(Func<float, float> activation, IChangeHandler observer) {
            this.activation = activation;
            this.observer = observer;
            // The counter is post-incremented: after a reset the first neuron gets id 0 and the
            // second gets 1, and IdCounter then returns 2.
            this.SetId(Neuron.idCounter++);
        }

        internal static float Identity(float value) {
            return value;
        }

        internal static float Sigmoid(float value) {
            // Maps any input into (0, 1); for example, an input of 0 gives 1/(1+1) = 0.5.
            return 1F / (1F + Mathf.Exp(-value));
        }

        internal static float Tanh(float value) {
            return 
            (
            (Mathf.Exp(value) - Mathf.Exp(-value)) / 
            (Mathf.Exp(value) + Mathf.Exp(-value))
            );
        }

        internal static void ResetIdCounter() {
            Neuron.idCounter = 0;
        }

        internal static int IdCounter() {
            return Neuron.idCounter;
        }

        /// <summary>
        /// Sums sample times weight over links not reporting IsSkipped; with no such links the sum
        /// is 0, giving 0 for identity and tanh and 0.5 for sigmoid.
        /// </summary>
        internal bool Propagate(ValueTable table) {
            // Example: links with samples 2 and 3 and weights 0.5 and 1 sum to 1 + 3 = 4. Identity
            // returns 4 unchanged, and sigmoid maps it to about 0.982.
            float output = (
                this.activation(
                    this.Connections().Where(
                        connection => !connection.IsSkipped()
                    ).Sum(
                        connection => connection.Sample(table) * connection.Amount()
                    )
                )
            );

            // A NaN result is reported as failure, and the observer is not called for this neuron.
            if (float.IsNaN(output)) {
                return false;
            }

            // Only a valid output reaches the observer, which receives the table, this neuron and
            // the value to apply.
            this.Observer().Apply(table, this, output);
            return true;
        }
    }
}
