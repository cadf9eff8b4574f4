/*
 * Checks that when the purchase check fails, Init and a few frames log an error, disable the
 * plugin both as a component and through enabledJSON, and create no controls, storables or
 * FeatureHost error handler. Scene changes process-wide state, which is why parallel tests are
 * turned off for the whole assembly.
 */
using System.Linq;
using App.Text;
using Core;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void PurchaseCheckRefusesTheStartAndDisablesThePlugin()
        {
            var scene = new Scene();
            var person = scene.AddPerson(StringResources.GetString202());
            var bodyNet = scene.AddPlugin(person);

            bodyNet.Init();
            Engine.RunFrames(3);

            Assert.Contains(StringResources.GetString151(), SuperController.Errors);
            Assert.False(bodyNet.enabled);
            Assert.False(bodyNet.enabledJSON.val);
            Assert.Empty(bodyNet.Controls);
            // A null handler list counts as empty, so it passes as having no FeatureHost handler.
            Assert.DoesNotContain(ErrorGuard.errorHandlers?.GetInvocationList() ?? new System.Delegate[0], handler => handler.Target is FeatureHost);
            Assert.Null(bodyNet.GetBoolJSONParam(StringResources.GetString182()));
        }
    }
}
