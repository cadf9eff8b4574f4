/*
 * Declares the contract for a labeled float parameter with a default value, named options and
 * named Vector3 positions, plus Show and Hide calls alongside an IsVisible query.
 */
namespace Core {
    internal interface IParamStore {
        bool IsVisible();
        string Label();
        float Value();
        void SetValue(float value);
        float DefaultValue();
        System.Collections.Generic.IEnumerable<string> OptionNames();
        System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, UnityEngine.Vector3>> NamedPositions();
        void Show();
        void Hide();
        /// <summary>
        /// Looks up a single entry by name among NamedPositions.
        /// </summary>
        UnityEngine.Vector3 GetPosition(string name);
    }
}
