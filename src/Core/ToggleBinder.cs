/*
 * Builds a bool toggle, optionally registers the bool with the host so its value is stored, and
 * records the toggle under its name.
 */
namespace Core {
internal class ToggleBinder : DynamicUIRegistry<UIDynamicToggle> {
    public ToggleBinder(MVRScript mvrScr) : base(mvrScr) { }
    internal UIDynamicToggle CreateToggleControl(string name,
                               bool def,
                               bool right,
                               bool storeParam,
                               System.Action<bool> callback) {
        JSONStorableBool k = new JSONStorableBool(name, def, new JSONStorableBool.SetBoolCallback(callback));
        if (storeParam) GetHost().RegisterBool(k);
        UIDynamicToggle ude = GetHost().CreateToggle(k, right);
        Register(name, ude);
        return ude;
    }

    /// <summary>
    /// Builds the same toggle with a callback that ignores changes.
    /// </summary>
    internal UIDynamicToggle CreateToggleControl(string name,
                               bool def,
                               bool right,
                               bool storeParam) => CreateToggleControl(name, def, right, storeParam, _ => { });

    /// <summary>
    /// Removal deregisters the bool found under the key, if there is one, then removes the toggle,
    /// and it always reports success.
    /// </summary>
    protected override bool CanRemove(string key, UIDynamicToggle c) {
        var s = GetHost().GetBoolJSONParam(key);
        if (s != null) GetHost().DeregisterBool(s);
        GetHost().RemoveToggle(c);
        return true;
    }
}
}
