/*
 * Writes each changed value straight into the table, keyed by the neuron.
 */
using Core;

namespace Limbs
{
    internal class ValueWriter : IChangeHandler
    {
        public void Apply(ValueTable table, Neuron neuron, float value)
        {
            table.SetKey(neuron, value);
        }
    }
}
