/*
 * Setup throws a FeatureException unless two checks pass. First, the match result must be valid
 * and its name must start with a resource prefix. Second, the normalized path of the loaded scene
 * must match a resource regex whose two named groups hold expected values. When both pass it
 * returns false, so the host drops the feature after checking.
 */
using System;
using App.Text;
using BRAMETO.BodyNet;
using UnityEngine;
using Core;

namespace Limbs
{
    internal class SceneValidationFeature : PluginBase
    {
        public const string ThankYouMessage = "Thanks for making it this far! I appreciate your effort. However, I'm sure you could have earned more than 10 bucks in the same time.";
        /// <summary>
        /// Built once per instance; a group name missing from the pattern yields an unsuccessful
        /// group with an empty Value.
        /// </summary>
        private readonly System.Text.RegularExpressions.Regex scenePathPattern = new System.Text.RegularExpressions.Regex(StringResources.GetString120());

        internal override bool Setup(BodyNet bodyNet)
        {
            var context = bodyNet.BuildMatchResult();
            if (!context.IsValid() || !context.GetName().StartsWith(StringResources.GetString150()))
            {
                throw new FeatureException(StringResources.GetString151());
            }

            var scenePath = SuperController.singleton.NormalizeScenePath(SuperController.singleton.LoadedSceneName);
            // A null path is matched as an empty string because Regex.Match throws on null input.
            var match = scenePathPattern.Match(scenePath ?? string.Empty);
            if (!match.Success || match.Groups[StringResources.GetString108()].Value != StringResources.GetString152() || match.Groups[StringResources.GetString109()].Value != StringResources.GetString153())
            {
                throw new FeatureException(StringResources.GetString151());
            }

            return false;
        }
    }
}
