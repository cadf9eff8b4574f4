namespace Core {
internal class SpacerBinder : DynamicUIRegistry<UIDynamic> {
    static UnityEngine.Font DefaultFont;

    public SpacerBinder(MVRScript mvrScr) : base(mvrScr) { }

    /// <summary>
    /// Builds a bold text header on a spacer and registers it under its text, so a second header
    /// with the same text uses the same key.
    /// </summary>
    internal UIDynamic CreateHeader(string text, bool right = false) {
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
}
