/*
 * Builds a string-chooser popup, optionally registers the chooser with the host so its value is
 * stored, and records the popup under its name.
 */
namespace Core {
internal class PopupBinder : DynamicUIRegistry<UIDynamicPopup> {
    public PopupBinder(MVRScript mvrScr) : base(mvrScr) { }
    internal UIDynamicPopup CreatePopupControl(string name,
                               string param,
                               System.Collections.Generic.List<string> items,
                               string v,
                               bool right,
                               bool filterable,
                               bool storeParam,
                               System.Action<string> callback) {
        JSONStorableStringChooser k = new JSONStorableStringChooser(name, items, v, param, new JSONStorableStringChooser.SetStringCallback(callback));
        if (storeParam) GetHost().RegisterStringChooser(k);

        // A filterable popup is created only when asked; both kinds use the same chooser.
        UIDynamicPopup ude = filterable ? GetHost().CreateFilterablePopup(k, right) : GetHost().CreatePopup(k, right);
        Register(name, ude);
        return ude;
    }

    /// <summary>
    /// Removal deregisters the chooser found under the key, if there is one, then removes the
    /// popup, and it always reports success.
    /// </summary>
    protected override bool CanRemove(string key, UIDynamicPopup c) {
        var s = GetHost().GetStringChooserJSONParam(key);
        if (s != null) GetHost().DeregisterStringChooser(s);

        GetHost().RemovePopup(c);
        return true;
    }
}
}
