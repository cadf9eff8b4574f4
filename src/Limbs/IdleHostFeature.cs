/*
 * A host with an empty feature list, so Activate only sets the activated flag and every pass loops
 * over nothing.
 */
using Core;

namespace Limbs
{
    internal class IdleHostFeature : FeatureHost
    {
        public IdleHostFeature() : base(new PluginBase[] { })
        {
        }
    }
}
