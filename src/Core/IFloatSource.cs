namespace Core {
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
}
