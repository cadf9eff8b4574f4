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
        UnityEngine.Events.UnityAction<float> unityAction = delegate (float num1)
        {
            callback(num1);
        };
        // The host clamps values to min..max, so when min is greater than max the slider range is
        // meaningless.
        JSONStorableFloat k = new JSONStorableFloat(name, def, new JSONStorableFloat.SetFloatCallback(unityAction), min, max, parameter, true);
        if (storeParam) ((JSONStorable)GetHost()).RegisterFloat(k);
        UIDynamicSlider ude = GetHost().CreateSlider(k, right);
        Register(name, ude);
        return ude;
    }
    internal UIDynamicSlider CreateSliderControl(string name,
                               float def,
                               float min,
                               float max,
                               bool parameter,
                               bool right,
                               bool storeParam) => CreateSliderControl(name, def, min, max, parameter, right, storeParam, _ => { });

    protected override bool CanRemove(string key, UIDynamicSlider c) {
        // As with popups, only a float registered under this key is deregistered before the slider
        // is removed.
        var s = ((JSONStorable)GetHost()).GetFloatJSONParam(key);
        if (s != null) ((JSONStorable)GetHost()).DeregisterFloat(s);
        GetHost().RemoveSlider(c);
        return true;
    }
}
}
