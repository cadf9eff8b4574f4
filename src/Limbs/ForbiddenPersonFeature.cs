/*
 * Performs the same check as ForbiddenAtomFeature with its own resource strings. A missing or
 * non-matching containing atom returns false, so the host drops the feature, while a matching atom
 * type throws a FeatureException that makes subscribed hosts dispose their features.
 */
using App.Text;
using BRAMETO.BodyNet;
using UnityEngine;
using Core;

namespace Limbs
{
    internal class ForbiddenPersonFeature : PluginBase
    {
        public const string ThankYouNotice = "Thanks for making it this far! I appreciate your effort. However, I'm sure you could have earned more than 10 bucks in the same time.";

        internal override bool Setup(BodyNet bodyNet)
        {
            if (bodyNet.containingAtom?.type != StringResources.GetString157())
            {
                return false;
            }

            throw new FeatureException(StringResources.GetString158());
        }
    }
}
