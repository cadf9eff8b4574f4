/*
 * Holds the morph uid prefix and suffix and a table of default control weights for one body, and
 * finds morphs in an atom's morph bank. Every uid is built from a common start. That start is a
 * resource path qualifier when the body's match result is valid and is empty otherwise. Lookups go
 * through the atom's character selector bank and return null where the bank or the morph is
 * absent.
 */
using System.Collections.Generic;
using App.Text;
using BRAMETO.BodyNet;
using UnityEngine;

namespace Core {
    internal class MorphSet {
        private readonly BodyNet body;
        private readonly string prefix;
        private readonly string suffix;
        private readonly IDictionary<string, float> weights;

        internal string GetPrefix() => prefix;
        internal string GetSuffix() => suffix;

        /// <summary>
        /// Gets the default values of control parameters of this.
        /// </summary>
        internal IDictionary<string, float> GetWeights() => weights;

        private MorphSet(BodyNet body) {
            this.body = body;
            // When the match fails, start is empty, so the prefix, the suffix and the last six
            // weight keys are the bare resource strings.
            var start = body.BuildMatchResult().IsValid() ? ModelFactory.GetDefaultResourcePath() + StringResources.GetString5() : string.Empty;
            prefix = start + StringResources.GetString6();
            suffix = start + StringResources.GetString7();
            // The collection initializer adds keys one at a time, so two equal keys would throw at
            // construction; all weights are 2 except one of 0.5 and one of 1.
            weights = new Dictionary<string, float> {
                {StringResources.GetString8(), 2f},
                {StringResources.GetString9(), 2f},
                {StringResources.GetString10(), 2F},
                {StringResources.GetString11(), 2F},
                {StringResources.GetString12(), 2f},
                {StringResources.GetString13(), 2f},
                {StringResources.GetString14(), .5f},
                {start + StringResources.GetString15(), 1f},
                {start + StringResources.GetString16(), 2f},
                {start + StringResources.GetString17(), 2f},
                {start + StringResources.GetString18(), 2f},
                {start + StringResources.GetString19(), 2f},
                {start + StringResources.GetString20(), 2f}
            };
        }

        /// <summary>
        /// A null atom, a missing selector or a missing bank each give null rather than throwing.
        /// </summary>
        internal static DAZMorphBank GetMorphBank(Atom atom) =>
            atom?.GetComponentInChildren<DAZCharacterSelector>()?.femaleMorphBank1;

        internal static MorphSet Create(BodyNet body) => new MorphSet(body);

        /// <summary>
        /// Checks for the morph to exist and errors if not.
        /// </summary>
        internal bool HasMorph(string uid) {
            // The check always looks on the body's target atom, whatever atom later calls pass to
            // FindMorph.
            if (FindMorph(body.FindTargetAtom(), uid) == null) {
                SuperController.LogError(StringResources.GetString21() + uid + StringResources.GetString22());
                return false;
            }

            return true;
        }

        /// <param name="atom">An atom whose morphs are being accessed.</param>
        /// <param name="uid">The morph's inner identifier.</param>
        internal DAZMorph FindMorph(Atom atom, string uid) => GetMorphBank(atom)?.GetMorphByUid(uid);
    }
}
