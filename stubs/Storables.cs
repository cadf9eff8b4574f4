// Stand-in for the host game's storables: JSONStorable and its bool, float, string, string-chooser
// and action params. Plain data with their callbacks; GetJSON and RestoreFromJSON write and restore
// the registered params. Not the host's code: only what the plugin calls.
using System.Collections.Generic;
using System.Linq;
using SimpleJSON;
using UnityEngine;

public class JSONStorableParam
{
    public string name;
}

/// <summary>
/// A param's value: setting a different value calls the param's callback.
/// </summary>
public abstract class JSONStorableParam<T> : JSONStorableParam
{
    private T value;

    protected JSONStorableParam(string paramName, T startingValue)
    {
        name = paramName;
        value = startingValue;
    }

    protected virtual T Fit(T next) => next;

    protected abstract void Changed(T next);

    public T val
    {
        get => value;
        set
        {
            var next = Fit(value);
            if (Equals(this.value, next))
            {
                return;
            }

            this.value = next;
            Changed(next);
        }
    }
}

public class JSONStorableBool : JSONStorableParam<bool>
{
    public delegate void SetBoolCallback(bool val);

    private readonly SetBoolCallback callback;

    public JSONStorableBool(string paramName, bool startingValue, SetBoolCallback callback = null) : base(paramName, startingValue)
    {
        this.callback = callback;
    }

    protected override void Changed(bool next) => callback?.Invoke(next);
}

public class JSONStorableFloat : JSONStorableParam<float>
{
    public delegate void SetFloatCallback(float val);

    private readonly SetFloatCallback callback;
    private readonly float min, max;
    private readonly bool constrained;

    public JSONStorableFloat(string paramName, float startingValue, float minValue, float maxValue, bool constrain = true, bool interactable = true)
        : this(paramName, startingValue, null, minValue, maxValue, constrain, interactable)
    {
    }

    /// <summary>
    /// interactable is ignored in this stub, whereas the host uses it to decide whether the param's
    /// slider can be changed.
    /// </summary>
    public JSONStorableFloat(string paramName, float startingValue, SetFloatCallback callback, float minValue, float maxValue, bool constrain = true, bool interactable = true)
        : base(paramName, startingValue)
    {
        this.callback = callback;
        min = minValue;
        max = maxValue;
        constrained = constrain;
    }

    /// <summary>
    /// A constrained value is clamped to min..max.
    /// </summary>
    protected override float Fit(float next) => constrained ? Mathf.Clamp(next, min, max) : next;

    protected override void Changed(float next) => callback?.Invoke(next);
}

public class JSONStorableString : JSONStorableParam<string>
{
    /// <summary>
    /// The text of the text field made for this string, once one is made.
    /// </summary>
    public UnityEngine.UI.Text text;

    public JSONStorableString(string paramName, string startingValue) : base(paramName, startingValue)
    {
    }

    protected override void Changed(string next)
    {
        if (text != null)
        {
            text.text = next;
        }
    }
}

public class JSONStorableStringChooser : JSONStorableParam<string>
{
    public delegate void SetStringCallback(string val);

    private readonly SetStringCallback callback;

    /// <summary>
    /// choicesList and displayName are ignored in this stub, so it keeps no list of choices and any
    /// string is accepted; the host keeps both the choices and the display name.
    /// </summary>
    public JSONStorableStringChooser(string paramName, List<string> choicesList, string startingValue, string displayName, SetStringCallback callback)
        : base(paramName, startingValue)
    {
        this.callback = callback;
    }

    protected override void Changed(string next) => callback?.Invoke(next);
}

public class JSONStorableAction
{
    public delegate void ActionCallback();

    public string name;
    public ActionCallback actionCallback;

    public JSONStorableAction(string actionName, ActionCallback callback)
    {
        name = actionName;
        actionCallback = callback;
    }
}

public class JSONStorable : MonoBehaviour
{
    private readonly Dictionary<string, JSONStorableBool> bools = new Dictionary<string, JSONStorableBool>();
    private readonly Dictionary<string, JSONStorableFloat> floats = new Dictionary<string, JSONStorableFloat>();
    private readonly Dictionary<string, JSONStorableString> strings = new Dictionary<string, JSONStorableString>();
    private readonly Dictionary<string, JSONStorableStringChooser> choosers = new Dictionary<string, JSONStorableStringChooser>();
    private readonly Dictionary<string, JSONStorableAction> actions = new Dictionary<string, JSONStorableAction>();

    public string storeId;

    /// <summary>
    /// The nearest atom at or above this storable's object.
    /// </summary>
    public Atom containingAtom
    {
        get
        {
            for (var node = transform; node != null; node = node.parent)
            {
                var atom = node.GetComponent<Atom>();
                if (atom != null)
                {
                    return atom;
                }
            }

            return null;
        }
    }

    public void RegisterBool(JSONStorableBool param) => bools[param.name] = param;
    public void DeregisterBool(JSONStorableBool param) => bools.Remove(param.name);
    public JSONStorableBool GetBoolJSONParam(string paramName) => bools.TryGetValue(paramName, out var param) ? param : null;

    public void RegisterFloat(JSONStorableFloat param) => floats[param.name] = param;
    public void DeregisterFloat(JSONStorableFloat param) => floats.Remove(param.name);
    public JSONStorableFloat GetFloatJSONParam(string paramName) => floats.TryGetValue(paramName, out var param) ? param : null;

    public float GetFloatParamValue(string paramName) => GetFloatJSONParam(paramName)?.val ?? 0f;

    public void SetFloatParamValue(string paramName, float value)
    {
        var param = GetFloatJSONParam(paramName);
        if (param != null)
        {
            param.val = value;
        }
    }

    public void RegisterString(JSONStorableString param) => strings[param.name] = param;
    public JSONStorableString GetStringJSONParam(string paramName) => strings.TryGetValue(paramName, out var param) ? param : null;

    public void RegisterStringChooser(JSONStorableStringChooser param) => choosers[param.name] = param;
    public void DeregisterStringChooser(JSONStorableStringChooser param) => choosers.Remove(param.name);
    public JSONStorableStringChooser GetStringChooserJSONParam(string paramName) => choosers.TryGetValue(paramName, out var param) ? param : null;

    public void RegisterAction(JSONStorableAction action) => actions[action.name] = action;
    public void DeregisterAction(JSONStorableAction action) => actions.Remove(action.name);
    public JSONStorableAction GetAction(string actionName) => actions.TryGetValue(actionName, out var action) ? action : null;

    public void CallAction(string actionName) => GetAction(actionName)?.actionCallback?.Invoke();

    /// <summary>
    /// The registered params by name, with their current values.
    /// </summary>
    public virtual JSONClass GetJSON()
    {
        // This stub writes every registered param with its current value and no id key. The host's
        // storable also writes its storeId under "id" and, unless storing is forced, leaves out
        // params still at their default value.
        var json = new JSONClass();
        foreach (var param in bools.Values)
        {
            json[param.name] = new JSONData(param.val);
        }

        foreach (var param in floats.Values)
        {
            json[param.name] = new JSONData(param.val);
        }

        foreach (var param in strings.Values.Where(p => p.val != null))
        {
            json[param.name] = param.val;
        }

        foreach (var param in choosers.Values.Where(p => p.val != null))
        {
            json[param.name] = param.val;
        }

        return json;
    }

    /// <summary>
    /// Sets every registered param found in the JSON, running its callback when it changes.
    /// </summary>
    public virtual void RestoreFromJSON(JSONClass json)
    {
        foreach (var param in bools.Values.ToArray().Where(p => json.HasKey(p.name)))
        {
            param.val = json[param.name].AsBool;
        }

        foreach (var param in floats.Values.ToArray().Where(p => json.HasKey(p.name)))
        {
            param.val = json[param.name].AsFloat;
        }

        foreach (var param in strings.Values.ToArray().Where(p => json.HasKey(p.name)))
        {
            param.val = json[param.name].Value;
        }

        foreach (var param in choosers.Values.ToArray().Where(p => json.HasKey(p.name)))
        {
            param.val = json[param.name].Value;
        }
    }
}
