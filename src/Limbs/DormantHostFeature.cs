/*
 * A host with an empty feature list: Activate only sets the activated flag, and every pass loops
 * over nothing.
 */
using Core;

namespace Limbs
{
    internal class DormantHostFeature : FeatureHost
    {
        public DormantHostFeature() : base(new PluginBase[] {})
        {
        }
    }
}
