/*
 * Half of the first link's distance minus the second link's distance; lengths of 1.0 and 0.6 give
 * 0.2.
 */
namespace Core
{
    internal static class LengthDelta
    {
        internal static float CalculateLengthDelta(PairLink source
            , PairLink target)
        {
            return (source.GetDistance() - target.GetDistance()) / 2f;
        }
    }
}
