/*
 * Switches a UIDynamicButton between an enabled, brightened state and a disabled, dimmed state by
 * scaling the RGB of buttonColor by 1.5. SetHighlight picks the direction from a flag, and every
 * method returns the same button so calls can chain.
 */
using UnityEngine.UI; //Needed for Button
using UnityEngine;

namespace Core
{
    internal static class ButtonHighlighter
    {
        internal static UIDynamicButton SetHighlight(this UIDynamicButton ext, bool flag)
        {
            if (flag)
            {
                return ext.Highlight();
            }
            else
            {
                return ext.Unhighlight();
            }
        }
        
        internal static UIDynamicButton Highlight(this UIDynamicButton ext)
        {
            // Skipping a button that is already enabled keeps repeat calls from compounding: a red
            // of 0.4 becomes 0.6 once, not 0.9 on a second call.
            if (ext == null || ext.button.enabled)
            {
                return ext;
            }
            
            ext.button.enabled = true;
            
            ext.buttonColor = new Color(
                                          ext.buttonColor.r * 1.5f, 
                                          ext.buttonColor.g * 1.5f, 
                                          ext.buttonColor.b * 1.5f);
 
            return ext;
        }
 
        internal static UIDynamicButton Unhighlight(this UIDynamicButton ext)
        {
            if (ext == null || !ext.button.enabled)
            {
                return ext;
            }
 
            ext.button.enabled = false;

            // Dividing by the same factor undoes Highlight up to float rounding, but the
            // three-argument Color sets alpha to 1.
            ext.buttonColor = new Color(
                                          ext.buttonColor.r / 1.5f, 
                                          ext.buttonColor.g / 1.5f, 
                                          ext.buttonColor.b / 1.5f);
 
            return ext;
        }
    }
}
