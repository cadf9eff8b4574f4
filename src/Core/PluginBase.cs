/*
 * Gives plugins a required Setup taking the host and empty update, enable, disable and destroy
 * hooks to override.
 */
namespace Core;

internal abstract class PluginBase {
    protected PluginBase() {
    }

    internal abstract bool Setup(BRAMETO.BodyNet.BodyNet p);

    internal virtual void OnUpdate() {
    }

    internal virtual void OnLateUpdate() {
    }

    internal virtual void OnEnable() {
    }

    internal virtual void OnDisable() {
    }

    internal virtual void OnDestroy() {
    }
}
