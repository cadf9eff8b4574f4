namespace Core {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using UnityEngine;

    internal class Neuron {
        /// <summary>
        /// Shared by every neuron; ids count up from the last reset, so call ResetIdCounter before
        /// building a fresh network to restart at 0.
        /// </summary>
        private static int idCounter;
        private readonly Func<float, float> activation;
        private int id;
        private readonly IList<IFloatSource> connections = new List<IFloatSource>();
        private readonly IChangeHandler observer;
        private bool frozen;

        internal int Id() {
            return this.id;
        }

        private void SetId(int y) {
            this.id = y;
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

        internal void IsFrozen(bool y) {
            this.frozen = y;
        }

        internal Neuron(Func<float, float> y, IChangeHandler z) {
            this.activation = y;
            this.observer = z;
            this.SetId(Neuron.idCounter++);
        }

        internal static float Identity(float y) {
            return y;
        }

        internal static float Sigmoid(float y) {
            return 1F / (1F + Mathf.Exp(-y));
        }

        /// <summary>
        /// Computed from exponentials, so inputs beyond about 88 overflow to infinity and give NaN,
        /// which Propagate then rejects.
        /// </summary>
        internal static float Tanh(float y) {
            return 
            (
            (Mathf.Exp(y) - Mathf.Exp(-y)) / 
            (Mathf.Exp(y) + Mathf.Exp(-y))
            );
        }

        internal static void ResetIdCounter() {
            Neuron.idCounter = 0;
        }

        internal static int IdCounter() {
            return Neuron.idCounter;
        }

        /// <summary>
        /// Sums sample times weight over links not reporting IsEnabled; with no such links the sum
        /// is 0, giving 0 for identity and tanh and 0.5 for sigmoid.
        /// </summary>
        internal bool Propagate(ValueTable y) {
            float aa = (
                this.activation(
                    this.Connections().Where(
                        _ => !_.IsEnabled()
                    ).Sum(
                        _ => _.Sample(y) * _.Amount()
                    )
                )
            );

            // A NaN result is dropped: the handler is not called and false tells the caller
            // nothing was passed on.
            if (float.IsNaN(aa)) {
                return false;
            }

            this.Observer().Apply(y, this, aa);
            return true;
        }
    }
}
