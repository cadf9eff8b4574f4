/*
 * Adds an anchor vector and a pivot vector to the control node contract.
 */
namespace Limbs {
    internal interface IExtendedControlNode : Core.IControlNode {
        UnityEngine.Vector3 Anchor();
        UnityEngine.Vector3 Pivot();
    }
}
