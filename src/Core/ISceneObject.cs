namespace Core {
    internal interface ISceneObject {
        [System.Runtime.CompilerServices.SpecialName]
        Limbs.IExtendedControlNode Owner();
        [System.Runtime.CompilerServices.SpecialName]
        IControlNode Root();
        [System.Runtime.CompilerServices.SpecialName]
        IControlNode Left();
        [System.Runtime.CompilerServices.SpecialName]
        IControlNode Right();
        [System.Runtime.CompilerServices.SpecialName]
        IControlNode Top();
        [System.Runtime.CompilerServices.SpecialName]
        IControlNode Bottom();
        [System.Runtime.CompilerServices.SpecialName]
        float Width();
        [System.Runtime.CompilerServices.SpecialName]
        void SetWidth(float value);
        [System.Runtime.CompilerServices.SpecialName]
        float Height();
        [System.Runtime.CompilerServices.SpecialName]
        UnityEngine.Quaternion Rotation();
        [System.Runtime.CompilerServices.SpecialName]
        UnityEngine.Vector3 Offset();
        [System.Runtime.CompilerServices.SpecialName]
        System.Collections.Generic.IList<PairLink> Items();
        [System.Runtime.CompilerServices.SpecialName]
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
