/*
 * Per-walker storage with one float per ValueSlot and one float per Neuron id, sized from both
 * counters when the table is built. With three slots, the slot array has indices 0 to 2; a slot or
 * neuron numbered after the table was made falls outside the array and throws
 * IndexOutOfRangeException.
 */
namespace Core
{
    internal class ValueTable
    {
        private readonly float[] slotValues;
        private readonly float[] keyValues;
        private readonly PairWalker owner;

        internal PairWalker GetOwner()
        {
            return owner;
        }

        internal ValueTable(PairWalker owner)
        {
            this.owner = owner;
            slotValues = new float[ValueSlot.GetCount()];
            keyValues = new float[Neuron.IdCounter()];
        }

        internal void SetSlot(ValueSlot slot, float value)
        {
            slotValues[slot.GetIndex()] = value;
        }

        internal float GetSlot(ValueSlot slot)
        {
            return slotValues[slot.GetIndex()];
        }

        internal void SetKey(Neuron neuron, float value)
        {
            keyValues[neuron.Id()] = value;
        }

        internal float GetKey(Neuron neuron)
        {
            return keyValues[neuron.Id()];
        }
    }
}
