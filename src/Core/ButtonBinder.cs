/*
 * Creates host buttons and records each under its name. When asked, it also registers the callback
 * as a host action with that name, so the callback can be fired without the button.
 */
namespace Core {
internal class ButtonBinder : DynamicUIRegistry<UIDynamicButton>
{
    public ButtonBinder(MVRScript mvrScr)
    : base(mvrScr) { }
    internal UIDynamicButton CreateButtonControl(string name,
                               bool right,
                               bool storeParam,
                               System.Action callback)
    {
        UIDynamicButton ude = GetHost().CreateButton(name, right);
        ude.button.onClick.AddListener(() => callback());
        Register(name, ude);

        if (storeParam)
        {
            GetHost().RegisterAction(
              new JSONStorableAction(name,
                                      new JSONStorableAction.ActionCallback(() => callback())));
        }
        return ude;
    }

    /// <summary>
    /// Removal deregisters any action under the key before removing the button, and it always
    /// reports success.
    /// </summary>
    protected override bool CanRemove(string key, UIDynamicButton c)
    {
        var action = GetHost().GetAction(key);
        if (action != null) GetHost().DeregisterAction(action);
        GetHost().RemoveButton(c);
        return true;
    }
}
}
