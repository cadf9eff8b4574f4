namespace Core
{
    internal partial class ControllerSet
    {
        private readonly ButtonBinder _optionHandler;
        private readonly SpacerBinder _debugHandler;
        private readonly PopupBinder _colliderHandler;
        private readonly SliderBinder _autoHandler;
        private readonly ToggleBinder _jointHandler;
    }
}
