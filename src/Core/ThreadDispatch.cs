/*
 * Thin wrappers that hand an action or a function to UnityThreadHelper's TaskDistributor and
 * return the resulting Task to the caller.
 */
using System;
using UnityThreading;

namespace Core
{
    internal static class ThreadDispatch
    {
        internal static Task Dispatch(Action action)
        {
            return UnityThreadHelper.TaskDistributor.Dispatch(action);
        }

        internal static Task<T> DispatchResult<T>(Func<T> func)
        {
            return UnityThreadHelper.TaskDistributor.Dispatch<T>(func);
        }
    }
}
