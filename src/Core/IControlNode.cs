namespace Core {
internal interface IControlNode {
    ISceneObject Parent();
    string Uid();
    System.Collections.Generic.IList<PairLink> Children();
    UnityEngine.Vector3 Position();
    UnityEngine.Vector3 MorphedPosition();
    bool IsActive();
    void SetActive(bool value);
    bool IsLocked();
    void SetLocked(bool value);
    /// <summary>
    /// Links child below this node. The flag is kept on the link; only enabled links add a length
    /// term to the error.
    /// </summary>
    void AttachTo(IControlNode child, bool enabled = true);
    void Reset();
}
}
