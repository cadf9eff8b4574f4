namespace Core {
internal interface IControlNode {
    [System.Runtime.CompilerServices.SpecialName]
    ISceneObject Parent();
    [System.Runtime.CompilerServices.SpecialName]
    string Uid();
    [System.Runtime.CompilerServices.SpecialName]
    System.Collections.Generic.IList<PairLink> Children();
    [System.Runtime.CompilerServices.SpecialName]
    UnityEngine.Vector3 Position();
    [System.Runtime.CompilerServices.SpecialName]
    UnityEngine.Vector3 Scale();
    [System.Runtime.CompilerServices.SpecialName]
    bool IsActive();
    [System.Runtime.CompilerServices.SpecialName]
    void SetActive(bool value);
    [System.Runtime.CompilerServices.SpecialName]
    bool IsLocked();
    [System.Runtime.CompilerServices.SpecialName]
    void SetLocked(bool value);
    /// <summary>
    /// When propagate is true, attaching may also carry over to this node's children; pass false to
    /// move only this node.
    /// </summary>
    void AttachTo(IControlNode parent, bool propagate = true);
    void Reset();
}
internal class ButtonBinder : DynamicUIRegistry<UIDynamicButton>
{
    public ButtonBinder(MVRScript mvrScr)
    : base(mvrScr) { }
    internal UIDynamicButton CreateButton2(string name,
                               bool right,
                               bool storeParam,
                               System.Action callback)
    {
        UIDynamicButton ude = GetHost().CreateButton(name, right);
        ((UnityEngine.Events.UnityEvent)ude.button.onClick).AddListener(() => callback());
        Register(name, ude);

        // With storeParam, the callback is also exposed as a named action on the host, so triggers
        // can fire it without the button; the button's name is the action's name.
        if (storeParam)
        {
            ((JSONStorable)GetHost()).RegisterAction(
              new JSONStorableAction(name,
                                      new JSONStorableAction.ActionCallback(() => callback())));
        }
        return ude;
    }

    /// <summary>
    /// Runs when a button is removed: the stored action under the same key is deregistered first,
    /// so a saved scene never keeps an action whose button no longer exists.
    /// </summary>
    protected override bool CanRemove(string key, UIDynamicButton c)
    {
        var action = ((JSONStorable)GetHost()).GetAction(key);
        // The lookup can return null when the button was created without storeParam, so
        // deregistering happens only when an action is found.
        if (action != null) ((JSONStorable)GetHost()).DeregisterAction(action);
        GetHost().RemoveButton(c);
        return true;
    }
}
internal class SpacerBinder : DynamicUIRegistry<UIDynamic> {
    static UnityEngine.Font DefaultFont;

    public SpacerBinder(MVRScript mvrScr) : base(mvrScr) { }

    /// <summary>
    /// Despite its name, this builds a bold text header on a spacer and registers it under its
    /// text, so a second header with the same text uses the same key.
    /// </summary>
    internal UIDynamic CanRemove(string text, bool right = false) {
        var c = GetHost().CreateSpacer(right);
        // A 40-unit spacer leaves room for the 28-point bold line below; lowering the height
        // without the font size would clip the text.
        c.height = 40;

        var t = c.gameObject.AddComponent<UnityEngine.UI.Text>();
        t.font = DefaultFont;
        t.text = text;
        t.fontSize = 28;
        t.fontStyle = UnityEngine.FontStyle.Bold;
        t.color = new UnityEngine.Color(0.95f, 0.9f, 0.92f);

        Register(text, c);
        return c;
    }

    protected override bool CanRemove(string key, UIDynamic c) {
        GetHost().RemoveSpacer(c);
        return true;
    }

    static SpacerBinder() {
        // The built-in font is looked up once, when the class is first used, and every header
        // shares it.
        DefaultFont = (UnityEngine.Font)UnityEngine.Resources.GetBuiltinResource(typeof(UnityEngine.Font), App.Text.StringResources.GetString54());
    }
}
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
        UnityEngine.Events.UnityAction<string> e = delegate (string someString) {
            callback(someString);
        };
        // The chooser starts at v; the callback runs on every later change, whether it comes from
        // the popup or from loading stored settings.
        JSONStorableStringChooser k = new JSONStorableStringChooser(name, items, v, param, new JSONStorableStringChooser.SetStringCallback(e));
        // Only registered choosers are saved with the scene and restored on load; unregistered
        // ones reset to v each time.
        if (storeParam) ((JSONStorable)GetHost()).RegisterStringChooser(k);

        // The popup is built over the same chooser whether it is registered or not, so it always
        // shows the chooser's current value.
        UIDynamicPopup ude = filterable ? GetHost().CreateFilterablePopup(k, right) : GetHost().CreatePopup(k, right);
        Register(name, ude);
        return ude;
    }

    protected override bool CanRemove(string key, UIDynamicPopup c) {
        // Looked up by key, which is the name given at creation; null means the chooser was never
        // registered, and the popup is still removed.
        var s = ((JSONStorable)GetHost()).GetStringChooserJSONParam(key);
        if (s != null) ((JSONStorable)GetHost()).DeregisterStringChooser(s);

        GetHost().RemovePopup(c);
        return true;
    }
}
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
internal class ToggleBinder : DynamicUIRegistry<UIDynamicToggle> {
    public ToggleBinder(MVRScript mvrScr) : base(mvrScr) { }
    internal UIDynamicToggle CreateToggleControl(string name,
                               bool def,
                               bool right,
                               bool storeParam,
                               System.Action<bool> callback) {
        UnityEngine.Events.UnityAction<bool> unityAction = delegate (bool v)
        {
            callback(v);
        };
        // Toggles take no range; def is the value they reset to and the state they start in.
        JSONStorableBool k = new JSONStorableBool(name, def, new JSONStorableBool.SetBoolCallback(unityAction));
        if (storeParam) ((JSONStorable)GetHost()).RegisterBool(k);
        UIDynamicToggle ude = GetHost().CreateToggle(k, right);
        Register(name, ude);
        return ude;
    }

    internal UIDynamicToggle CreateToggleControl(string name,
                               bool def,
                               bool right,
                               bool storeParam) => CreateToggleControl(name, def, right, storeParam, _ => { });

    protected override bool CanRemove(string key, UIDynamicToggle c) {
        var s = ((JSONStorable)GetHost()).GetBoolJSONParam(key);
        // Removing a toggle also drops its saved bool, so stored scenes stop restoring it.
        if (s != null) ((JSONStorable)GetHost()).DeregisterBool(s);
        GetHost().RemoveToggle(c);
        return true;
    }
}
    internal interface IFloatSource {
        [System.Runtime.CompilerServices.SpecialName]
        bool IsEnabled();
        [System.Runtime.CompilerServices.SpecialName]
        float Amount();
        [System.Runtime.CompilerServices.SpecialName]
        void SetAmount(float value);
        [System.Runtime.CompilerServices.SpecialName]
        float Limit();
        [System.Runtime.CompilerServices.SpecialName]
        void SetLimit(float value);
        /// <summary>
        /// Reads the source's current value from the given table; Amount and Limit are the stored
        /// settings that Sample uses.
        /// </summary>
        float Sample(ValueTable table);
    }
    internal interface IChangeHandler {
        void Apply(ValueTable table, Neuron neuron, float value);
    }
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
    internal interface ITextParam {
        [System.Runtime.CompilerServices.SpecialName]
        string Title();
        [System.Runtime.CompilerServices.SpecialName]
        string Description();
        [System.Runtime.CompilerServices.SpecialName]
        int? Index();
        [System.Runtime.CompilerServices.SpecialName]
        void SetIndex(int? value);
        [System.Runtime.CompilerServices.SpecialName]
        System.Text.RegularExpressions.Regex Matcher();
    }
}
namespace Limbs {
    /// <summary>
    /// Adds anchor and pivot points to a control node; ISceneObject.Owner returns this type.
    /// </summary>
    internal interface IExtendedControlNode : Core.IControlNode {
        [System.Runtime.CompilerServices.SpecialName]
        UnityEngine.Vector3 Anchor();
        [System.Runtime.CompilerServices.SpecialName]
        UnityEngine.Vector3 Pivot();
    }
}
