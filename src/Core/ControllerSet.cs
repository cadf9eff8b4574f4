/*
 * Holds one binder per control kind, all created on the same script, so a plugin's whole UI can be
 * built through one object and torn down in one call.
 */
namespace Core
{
    internal class ControllerSet : System.IDisposable
    {
        private readonly ButtonBinder _buttons;
        private readonly SpacerBinder _spacers;
        private readonly PopupBinder _popups;
        private readonly SliderBinder _sliders;
        private readonly ToggleBinder _toggles;

        internal ButtonBinder Buttons() {
            return _buttons;
        }
        
        internal SpacerBinder Spacers() {
            return _spacers;
        }
        
        internal PopupBinder Popups() {
            return _popups;
        }
        
        internal SliderBinder Sliders() {
            return _sliders;
        }
        
        internal ToggleBinder Toggles() {
            return _toggles;
        }
        internal ControllerSet(MVRScript info)
        {
            _buttons = new ButtonBinder(info);
            _spacers = new SpacerBinder(info);
            _popups = new PopupBinder(info);
            _sliders = new SliderBinder(info);
            _toggles = new ToggleBinder(info);
        }
 
        /// <summary>
        /// Clears buttons, spacers, popups, sliders and toggles, in that order. Dispose calls this,
        /// so a using block also removes every registered control.
        /// </summary>
        internal void ReleaseAll()
        {
            Buttons().RemoveAll();
            Spacers().RemoveAll();
            Popups().RemoveAll();
            Sliders().RemoveAll();
            Toggles().RemoveAll();
        }
 
        public void Dispose()
        {
            this.ReleaseAll();
        }
    }
}
