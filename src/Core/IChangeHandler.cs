/*
 * Contract for applying a value for one neuron against a value table.
 */
namespace Core {
    internal interface IChangeHandler {
        void Apply(ValueTable table, Neuron neuron, float value);
    }
}
