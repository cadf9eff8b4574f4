namespace Core {
    internal interface IParamStore {
        [System.Runtime.CompilerServices.SpecialName]
        bool IsVisible();
        [System.Runtime.CompilerServices.SpecialName]
        string Label();
        [System.Runtime.CompilerServices.SpecialName]
        float Value();
        [System.Runtime.CompilerServices.SpecialName]
        void SetValue(float value);
        [System.Runtime.CompilerServices.SpecialName]
        float DefaultValue();
        [System.Runtime.CompilerServices.SpecialName]
        System.Collections.Generic.IEnumerable<string> OptionNames();
        [System.Runtime.CompilerServices.SpecialName]
        System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, UnityEngine.Vector3>> NamedPositions();
        void Show();
        void Hide();
        /// <summary>
        /// Looks up a single entry by name among NamedPositions.
        /// </summary>
        UnityEngine.Vector3 GetPosition(string name);
    }
}
