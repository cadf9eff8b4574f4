namespace Core
{
    internal class ControllerSet : System.IDisposable
    {
        private readonly ButtonBinder _optionHandler;
        private readonly SpacerBinder _debugHandler;
        private readonly PopupBinder _colliderHandler;
        private readonly SliderBinder _autoHandler;
        private readonly ToggleBinder _jointHandler;

        internal ButtonBinder PrimaryController() {
            return _optionHandler;
        }
        
        internal SpacerBinder SecondaryController() {
            return _debugHandler;
        }
        
        internal PopupBinder TertiaryController() {
            return _colliderHandler;
        }
        
        internal SliderBinder QuaternaryController() {
            return _autoHandler;
        }
        
        internal ToggleBinder QuinaryController() {
            return _jointHandler;
        }
        internal ControllerSet(MVRScript info)
        {
            _optionHandler = new ButtonBinder(info);
            _debugHandler = new SpacerBinder(info);
            _colliderHandler = new PopupBinder(info);
            _autoHandler = new SliderBinder(info);
            _jointHandler = new ToggleBinder(info);
        }
 
        /// <summary>
        /// Removes the controls of all five binders; Dispose calls this, so using the set in a
        /// using block tears down its UI.
        /// </summary>
        internal void ReleaseAll()
        {
            PrimaryController().RemoveAll();
            SecondaryController().RemoveAll();
            TertiaryController().RemoveAll();
            QuaternaryController().RemoveAll();
            QuinaryController().RemoveAll();
        }
 
        public void Dispose()
        {
            this.ReleaseAll();
        }
    }
}
