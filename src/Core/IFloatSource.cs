/*
 * Contract for a float source with an amount, a limit and a skip flag.
 */
namespace Core {
    internal interface IFloatSource {
        bool IsSkipped();
        float Amount();
        void SetAmount(float value);
        float Limit();
        void SetLimit(float value);
        float Sample(ValueTable table);
    }
}
