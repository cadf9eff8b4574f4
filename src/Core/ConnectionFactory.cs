/*
 * Builds the weighted inputs that a Neuron sums. Each IFloatSource pairs a value source with a
 * weight (Amount) and a Limit that starts at 1. Constant connections read a ValueSlot from the
 * ValueTable and are never skipped. Neuron connections read another neuron's entry from the table
 * and drop out while that neuron is frozen.
 */
namespace Core {
    internal static class ConnectionFactory {
        internal static IFloatSource Create(ValueSlot slot, float amount) {
            return new ConnectionFactory.ConstantConnection(slot, amount);
        }

        internal static IFloatSource Create(Neuron source, float amount) {
            return new ConnectionFactory.NeuronConnection(source, amount);
        }

        private class ConstantConnection : IFloatSource {
            private readonly ValueSlot slot;

            /// <summary>
            /// Slot-backed links are always included in a neuron's weighted sum.
            /// </summary>
            public bool IsSkipped() {
                return false;
            }

            public float Amount() {
                return this.amount;
            }

            public void SetAmount(float value) {
                this.amount = value;
            }

            public float Limit() {
                return this.limit;
            }

            public void SetLimit(float value) {
                this.limit = value;
            }

            private float amount;
            private float limit = 1F;
            internal ConstantConnection(ValueSlot slot, float amount) {
                this.slot = slot;
                // The weight goes through SetAmount, so a later SetAmount call replaces the value
                // passed here.
                this.SetAmount(amount);
            }

            public float Sample(ValueTable table) {
                // Returns the raw slot value, and the caller multiplies it by Amount.
                return table.GetSlot(this.slot);
            }
        }

        private class NeuronConnection : IFloatSource {
            private readonly Neuron source;
            private float amount;

            public bool IsSkipped() {
                // While the source neuron is frozen, this link is filtered out of Propagate's sum
                // entirely.
                return this.source.IsFrozen();
            }

            public float Amount() {
                return this.amount;
            }

            public void SetAmount(float value) {
                this.amount = value;
            }

            public float Limit() {
                return this.limit;
            }

            public void SetLimit(float value) {
                this.limit = value;
            }

            private float limit = 1F;
            internal NeuronConnection(Neuron source, float amount) {
                this.source = source;
                this.SetAmount(amount);
            }

            public float Sample(ValueTable table) {
                 // A frozen source yields 0, so a caller that ignores IsSkipped still gets no
                 // contribution from it; otherwise the table's entry for the source neuron is
                 // used.
                 return 
                (
                    this.source.IsFrozen() ? 
                    0F : 
                    table.GetKey(this.source)
                 );
            }
        }
    }
}
