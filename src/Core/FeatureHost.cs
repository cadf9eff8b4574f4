/*
 * Holds a mutable list of PluginBase features and forwards lifecycle calls to each of them,
 * wrapping every call in ErrorGuard.SafeInvoke. Activate must run first: it calls Setup on each
 * feature, drops those that return false, and then sets the activated flag that the start, update,
 * refresh and stop passes check before doing anything. Each host subscribes to the shared
 * ErrorGuard.errorHandlers when it is constructed and unsubscribes when it disposes, so any
 * FeatureException reported in that span disposes the features of every subscribed host.
 */
using Limbs;
using System.Collections.Generic;
using System.Linq;
using BRAMETO.BodyNet;

namespace Core
{
    /// <summary>
    /// Combines <see cref="PluginBase"/> instances and attempts safe execution pass-throughs.
    /// </summary>
    internal abstract class FeatureHost
    {
        protected readonly IList<PluginBase> features;

        protected FeatureHost(params PluginBase[] features)
        {
            this.features = features.ToList();
            ErrorGuard.errorHandlers += OnError;
        }

        private void OnError(System.Exception exception)
        {
            if (exception is FeatureException)
            {
                DisposeFeatures();
            }
        }

        public virtual void Activate(BRAMETO.BodyNet.BodyNet bodyNet)
        {
            ErrorGuard.SafeInvoke(() =>
            {
                // Iterates over a copy because features are removed during the loop, and removing
                // from the list being enumerated would throw.
                foreach (var feature in features.ToArray())
                {
                    if (!feature.Setup(bodyNet))
                    {
                        features.Remove(feature);
                    }
                }

                // Reached only if no Setup threw; after an exception activated stays false, so the
                // later passes do nothing.
                activated = true;
            });
        }

        private bool activated;

        public void StartFeatures()
        {
            ErrorGuard.SafeInvoke(StartFeaturesCore);
        }

        private void StartFeaturesCore()
        {
            if (!activated)
            {
                return;
            }

            // If a feature throws, the guard catches it outside the loop, so the features after it
            // miss this call.
            foreach (var feature in features)
            {
                feature.OnUpdate();
            }
        }

        public void UpdateFeatures()
        {
            ErrorGuard.SafeInvoke(UpdateFeaturesCore);
        }

        private void UpdateFeaturesCore()
        {
            if (!activated)
            {
                return;
            }

            foreach (var feature in features)
            {
                feature.OnLateUpdate();
            }
        }

        public void RefreshFeatures()
        {
            ErrorGuard.SafeInvoke(RefreshFeaturesCore);
        }

        private void RefreshFeaturesCore()
        {
            if (!activated)
            {
                return;
            }

            foreach (var feature in features)
            {
                feature.OnEnable();
            }
        }

        public void StopFeatures()
        {
            ErrorGuard.SafeInvoke(StopFeaturesCore);
        }

        private void StopFeaturesCore()
        {
            if (!activated)
            {
                return;
            }

            foreach (var feature in features)
            {
                feature.OnDisable();
            }
        }

        public void DisposeFeatures()
        {
            ErrorGuard.SafeInvoke(DisposeFeaturesCore);
        }

        private void DisposeFeaturesCore()
        {
            // Unsubscribes before destroying, so this host no longer reacts to errors reported
            // later.
            ErrorGuard.errorHandlers -= OnError;
            foreach (var feature in features)
            {
                feature.OnDestroy();
            }

            // Once the list is cleared, later passes loop over nothing even though activated
            // remains true.
            features.Clear();
        }
    }
}
