/*
 * Contract for a scene object: an owner, a root and four edge nodes, a size, a rotation and an
 * offset, its links, and named controls that can be found, read and set.
 */
namespace Core {
    internal interface ISceneObject {
        Limbs.IExtendedControlNode Owner();
        IControlNode Root();
        IControlNode Left();
        IControlNode Right();
        IControlNode Top();
        IControlNode Bottom();
        float Width();
        void SetWidth(float value);
        float Height();
        UnityEngine.Quaternion Rotation();
        UnityEngine.Vector3 Offset();
        System.Collections.Generic.IList<PairLink> Items();
        MorphAdjuster Group();
        void Refresh();
        System.Collections.Generic.IEnumerable<IParamStore> FindControls(string name);
        float ReadValue(string name);
        void SetValueByName(string name, float value);
        void Validate();
        void Flush();
        void Apply();
    }
}
