/*
 * A ScriptException subtype; when SafeInvoke reports one, FeatureHost disposes its features.
 */
using System;

namespace Core
{
    internal class FeatureException : ScriptException
    {
        internal FeatureException(string message) : base(message) { }
    }
}
