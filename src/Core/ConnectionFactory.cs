namespace Core {
    /// <summary>
    /// Builds the two kinds of link a neuron can read: a fixed input slot or another neuron's
    /// output.
    /// </summary>
    internal static class ConnectionFactory {
        internal static IFloatSource Create(ValueSlot y, float z) {
            return new ConnectionFactory.ConstantConnection(y, z);
        }

        internal static IFloatSource Create(Neuron y, float z) {
            return new ConnectionFactory.NeuronConnection(y, z);
        }

        private class ConstantConnection : IFloatSource {
            private readonly ValueSlot slot;

            /// <summary>
            /// Returns false so this link is never skipped by Neuron.Propagate, which drops links
            /// reporting true.
            /// </summary>
            public bool IsEnabled() {
                return false;
            }

            public float Amount() {
                return this.amount;
            }

            public void SetAmount(float y) {
                this.amount = y;
            }

            public float Limit() {
                return this.limit;
            }

            public void SetLimit(float y) {
                this.limit = y;
            }

            private float amount;
            /// <summary>
            /// Limit starts at 1 and is only stored here; sampling and weighting never read it.
            /// </summary>
            private float limit = 1F;
            internal ConstantConnection(ValueSlot y, float z) {
                this.slot = y;
                this.SetAmount(z);
            }

            public float Sample(ValueTable y) {
                return y.GetSlot(this.slot);
            }
        }

        private class NeuronConnection : IFloatSource {
            private readonly Neuron source;
            private float amount;

            public bool IsEnabled() {
                // True while the source neuron is frozen, which makes Propagate leave this link
                // out of the sum.
                return this.source.IsFrozen();
            }

            public float Amount() {
                return this.amount;
            }

            public void SetAmount(float y) {
                this.amount = y;
            }

            public float Limit() {
                return this.limit;
            }

            public void SetLimit(float y) {
                this.limit = y;
            }

            private float limit = 1F;
            internal NeuronConnection(Neuron y, float z) {
                this.source = y;
                this.SetAmount(z);
            }

            /// <summary>
            /// A frozen source reads as 0, so the link adds nothing even if summed directly.
            /// </summary>
            public float Sample(ValueTable y) {
                 return 
                (
                    this.source.IsFrozen() ? 
                    0F : 
                    y.GetKey(this.source)
                 );
            }
        }
    }
}
