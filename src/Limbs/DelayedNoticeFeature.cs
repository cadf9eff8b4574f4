/*
 * When the match result is valid but has no group, Setup logs a message and starts a coroutine
 * that waits a random 30 to 89 seconds and then reports a FeatureException through ErrorGuard,
 * which makes subscribed hosts dispose their features.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Text;
using BRAMETO.BodyNet;
using UnityEngine;
using Core;

namespace Limbs
{
    internal class DelayedNoticeFeature : PluginBase
    {
        internal IEnumerator RunDelayedNotice()
        {
            yield return new WaitForSeconds(new System.Random().Next(30, 90));
            ErrorGuard.SafeInvoke(() => {
                throw new FeatureException(StringResources.GetString205());
            });
        }

        internal override bool Setup(BodyNet bodyNet)
        {
            var context = bodyNet.BuildMatchResult();
            if (context.IsValid() && !context.HasGroup())
            {
                SuperController.LogMessage(StringResources.GetString154());
                SuperController.singleton.StartCoroutine(RunDelayedNotice());
            }

            // Always false, so the host drops this feature, but a started coroutine keeps running
            // on SuperController.
            return false;
        }
    }
}
