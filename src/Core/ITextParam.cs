namespace Core {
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
