namespace Core {
internal interface IControlNode {
    [System.Runtime.CompilerServices.SpecialName]
    ISceneObject Parent();
    [System.Runtime.CompilerServices.SpecialName]
    string Uid();
    [System.Runtime.CompilerServices.SpecialName]
    System.Collections.Generic.IList<PairLink> Children();
    [System.Runtime.CompilerServices.SpecialName]
    UnityEngine.Vector3 Position();
    [System.Runtime.CompilerServices.SpecialName]
    UnityEngine.Vector3 Scale();
    [System.Runtime.CompilerServices.SpecialName]
    bool IsActive();
    [System.Runtime.CompilerServices.SpecialName]
    void SetActive(bool value);
    [System.Runtime.CompilerServices.SpecialName]
    bool IsLocked();
    [System.Runtime.CompilerServices.SpecialName]
    void SetLocked(bool value);
    /// <summary>
    /// When propagate is true, attaching may also carry over to this node's children; pass false to
    /// move only this node.
    /// </summary>
    void AttachTo(IControlNode parent, bool propagate = true);
    void Reset();
}
}
