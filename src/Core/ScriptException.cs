/*
 * The base exception for reportable script errors; ErrorGuard logs it by message only.
 */
using System;

namespace Core
{
    internal class ScriptException : Exception
    {
        public ScriptException(string message) : base(message) { }
    }
}
