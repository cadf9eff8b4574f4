namespace Limbs {
    /// <summary>
    /// Adds anchor and pivot points to a control node; ISceneObject.Owner returns this type.
    /// </summary>
    internal interface IExtendedControlNode : Core.IControlNode {
        [System.Runtime.CompilerServices.SpecialName]
        UnityEngine.Vector3 Anchor();
        [System.Runtime.CompilerServices.SpecialName]
        UnityEngine.Vector3 Pivot();
    }
}
