namespace Core {
internal interface IControlNode {
    ISceneObject Parent();
    string Uid();
    System.Collections.Generic.IList<PairLink> Children();
    UnityEngine.Vector3 Position();
    UnityEngine.Vector3 Scale();
    bool IsActive();
    void SetActive(bool value);
    bool IsLocked();
    void SetLocked(bool value);
    /// <summary>
    /// When propagate is true, attaching may also carry over to this node's children; pass false to
    /// move only this node.
    /// </summary>
    void AttachTo(IControlNode parent, bool propagate = true);
    void Reset();
}
}
