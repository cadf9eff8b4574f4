/*
 * Builds a float slider with a range, optionally registers the float with the host so its value is
 * stored, and records the slider under its name.
 */
namespace Core {
internal class SliderBinder : DynamicUIRegistry<UIDynamicSlider> {
    public SliderBinder(MVRScript mvrScr) : base(mvrScr) { }
    internal UIDynamicSlider CreateSliderControl(string name, 
                               float def, 
                               float min, 
                               float max, 
                               bool parameter, 
                               bool right, 
                               bool storeParam, 
                               System.Action<float> callback) {
        JSONStorableFloat k = new JSONStorableFloat(name, def, new JSONStorableFloat.SetFloatCallback(callback), min, max, parameter, true);
        // Without storeParam, the float belongs only to the slider and is not registered with the
        // host.
        if (storeParam) GetHost().RegisterFloat(k);
        UIDynamicSlider ude = GetHost().CreateSlider(k, right);
        Register(name, ude);
        return ude;
    }
    /// <summary>
    /// Builds the same slider with a callback that ignores changes.
    /// </summary>
    internal UIDynamicSlider CreateSliderControl(string name,
                               float def,
                               float min,
                               float max,
                               bool parameter,
                               bool right,
                               bool storeParam) => CreateSliderControl(name, def, min, max, parameter, right, storeParam, _ => { });

    /// <summary>
    /// Removal deregisters the float found under the key, if there is one, then removes the slider,
    /// and it always reports success.
    /// </summary>
    protected override bool CanRemove(string key, UIDynamicSlider c) {
        var s = GetHost().GetFloatJSONParam(key);
        if (s != null) GetHost().DeregisterFloat(s);
        GetHost().RemoveSlider(c);
        return true;
    }
}
}
