/*
 * Contract for a titled, described parameter with an optional index and a regex.
 */
namespace Core {
    internal interface ITextParam {
        string Title();
        string Description();
        int? Index();
        void SetIndex(int? value);
        System.Text.RegularExpressions.Regex Matcher();
    }
}
