/*
 * A host made of scene validation, PersonPlugin and LinkControlFeature, set up in that order, so a
 * validation failure throws before the later features run Setup.
 */
using App.Text;
using BRAMETO.BodyNet;
using UnityEngine;
using Core;

namespace Limbs
{
    internal class StatusFeature : FeatureHost
    {
        internal StatusFeature() : base(new PluginBase[]
        {
            new SceneValidationFeature(),
            new PersonPlugin(),
            new LinkControlFeature(),
        })
        {
        }

        public override void Activate(BodyNet bodyNet)
        {
            ErrorGuard.SafeInvoke(() =>
            {
                // base.Activate has its own guard, so a feature error there is handled inside it
                // and the string registration below still runs.
                base.Activate(bodyNet);

                var fieldStub = new JSONStorableString(StringResources.GetString204(), null);
                bodyNet.RegisterString(fieldStub);
                fieldStub.val = ModelFactory.GetDefaultResourcePath();
            });
        }
    }
}
