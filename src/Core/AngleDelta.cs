/*
 * Returns one fifth of a bone pair's angle change: going from 30 to 40 degrees gives 2.
 */
namespace Core
{
    internal class AngleDelta
    {
        internal static float CalculateAngleDelta(BonePair currentAngle
            , BonePair nextAngle)
        {
            return (nextAngle.GetAngle() - currentAngle.GetAngle()) / 5f;
        }
    }
}
