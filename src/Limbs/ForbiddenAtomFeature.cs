/*
 * Setup returns false, so the host drops this feature, when the containing atom is missing or its
 * type differs from a resource string; a matching type throws a FeatureException instead.
 */
using App.Text;
using Core;
using BRAMETO.BodyNet;

namespace Limbs
{
    internal class ForbiddenAtomFeature : PluginBase
    {
        internal override bool Setup(BodyNet bodyNet)
        {
            if (bodyNet.containingAtom?.type != StringResources.GetString155())
            {
                return false;
            }

            throw new FeatureException(StringResources.GetString156());
        }
    }
}
