/*
 * Gives each computed value a fixed index into a ValueTable. Every slot takes the next number from
 * a static counter when it is built, and ValueTable sizes its array from that counter, so slots
 * must exist before tables are created. Refresh runs the function on the table's owner and stores
 * the result in this slot.
 */
namespace Core
{
    internal class ValueSlot
    {
        private static int count;
        private readonly System.Func<PairWalker, float> compute;
        private int index;

        internal int GetIndex()
        {
            return index;
        }

        private void SetIndex(int value)
        {
            index = value;
        }

        internal ValueSlot(System.Func<PairWalker, float> compute)
        {
            this.compute = compute;
            SetIndex(count++);
        }

        /// <summary>
        /// After this call, new slots are numbered from 0 again.
        /// </summary>
        internal static void ResetCount()
        {
            count = 0;
        }

        internal static int GetCount()
        {
            return count;
        }

        public float GetValue(ValueTable kvPair)
        {
            return kvPair.GetSlot(this);
        }

        public void Refresh(ValueTable kvPair)
        {
            kvPair.SetSlot(this, compute(kvPair.GetOwner()));
        }
    }
}
