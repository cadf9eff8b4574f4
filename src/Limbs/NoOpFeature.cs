/*
 * Setup always returns false, so any host drops this feature during Activate.
 */
using Core;
using BRAMETO.BodyNet;
using UnityEngine;
using UnityEngine.UI;

namespace Limbs
{
    internal class NoOpFeature : PluginBase
    {
        internal override bool Setup(BodyNet bodyNet)
        {
            return false;
        }
    }
}
