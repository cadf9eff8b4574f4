/*
 * Runs callbacks inside try/catch and sorts failures into two kinds. A ScriptException is logged
 * by its message and passed to the errorHandlers delegate. Any other exception is logged with a
 * name taken from CurrentInfo, its message and its stack trace, then passed to fatalHandlers. Both
 * delegate fields are static, so every subscriber in the process receives every report.
 */
using System;
using App.Text;

namespace Core
{
    internal static class ErrorGuard
    {
        internal delegate void ExceptionHandler(Exception exception);

        internal static ExceptionHandler fatalHandlers;

        /// <summary>
        /// Event handler assigned by FeatureHost to itself for limiting the scope of errors to the current FeatureHost instance.
        /// </summary>
        internal static ExceptionHandler errorHandlers;

        /// <summary>
        /// Read only when a fatal error is logged, to prefix the log line; when it is null, a
        /// resource string is used in its place.
        /// </summary>
        internal static NumberedMatch CurrentInfo { get; set; }

        private static void Report(ScriptException exception)
        {
            SuperController.LogError(exception.Message);
            // Subscribers such as FeatureHost.OnError run only after the message has been logged.
            errorHandlers?.Invoke(exception);
        }

        private static void ReportFatal(Exception exception)
        {
            SuperController.LogError((CurrentInfo?.GetName() ?? StringResources.GetString51()) + StringResources.GetString52() + exception.Message + StringResources.GetString53() + exception.StackTrace);
            fatalHandlers?.Invoke(exception);
        }

        internal static void SafeInvoke(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (ScriptException exception)
            {
                Report(exception);
            }
            catch (Exception exception)
            {
                ReportFatal(exception);
            }
        }

        /// <summary>
        /// Unlike SafeInvoke, a ScriptException here is only logged as a message and never reaches
        /// errorHandlers, and the caller gets default(T), which is null for reference types such as
        /// Task.
        /// </summary>
        internal static T SafeInvokeResult<T>(Func<T> func)
        {
            try
            {
                return func.Invoke();
            }
            catch (ScriptException exception)
            {
                SuperController.LogMessage(exception.Message);
                return default(T);
            }
            catch (Exception exception)
            {
                ReportFatal(exception);
                // Rethrown after it is reported, so non-script failures reach the caller while
                // script failures are swallowed.
                throw;
            }
        }
    }
}
