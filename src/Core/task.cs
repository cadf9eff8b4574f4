using UnityEngine;
using System.Collections;
using SimpleJSON;
using System.Collections.Generic;
using UnityThreading;
using System;


namespace Core
{
    /// <summary>
    /// Runs actions through a dispatcher and merges keyed requests: while a task with a given key
    /// is pending, a second request with that key gets the pending task back instead of scheduling
    /// its own action.
    /// </summary>
    internal class KeyedTaskDispatcher
    {
        private readonly DispatcherBase _executor;
        private readonly object _lock = new object();
        private readonly IDictionary<string, TaskEntry> _tasks = new Dictionary<string, TaskEntry>();

        internal KeyedTaskDispatcher(DispatcherBase e)
        {
            this._executor = e;
        }
        
        /// <summary>
        /// Defaults to the Unity main-thread dispatcher from UnityThreading.
        /// </summary>
        internal KeyedTaskDispatcher() : this(UnityThreadHelper.Dispatcher)
        {
        }
        
        private Task Dispatch(TaskEntry task)
        {
            // Check and insert happen under one lock so two threads scheduling the same key cannot
            // both add an entry.
            if (task.HasKey())
            {
                lock (_lock)
                {
                    if (_tasks.ContainsKey(task.GetKey()))
                    {
                        // The new action is dropped here; the caller waits on the task already
                        // queued for this key.
                        return _tasks[task.GetKey()].GetTask();
                    }

                    _tasks.Add(task.GetKey(), task);
                }
            }

            if (task.HasKey())
            {
                // The key is freed only after the task finishes, so requests made while it is
                // queued or running are merged into it.
                task.GetTask()
                    .Then(Task.Create(() =>
                                      {
                                          Remove(task); 
                                      }));
            }

            // Unkeyed tasks skip the table entirely and are always dispatched.
            return task.Dispatch();
        }
        
        private void Remove(TaskEntry managed)
        {
            if (managed.HasKey())
            {
                lock (_lock)
                {
                    _tasks.Remove(managed.GetKey());
                }
            }
        }

        internal Task Schedule(Action action)
        {
            return Dispatch(new TaskEntry(this, action));
        }
        
        internal Task ScheduleKeyed(String id, Action action)
        {
            return Dispatch(new TaskEntry(this, action, id));
        }

        private class TaskEntry
        {
            private readonly KeyedTaskDispatcher _parent;
            private readonly Task _task;
            private readonly String _id;
            private readonly Boolean _isManaged;
            
            internal Task GetTask() {
                return _task;
            }
        
            internal String GetKey() {
                return _id;
            }
        
            internal bool HasKey() {
                return _isManaged;
            }

            internal TaskEntry(KeyedTaskDispatcher parent, Action action)
            {
                this._parent = parent;
                this._task = Task.Create(action);
            }

            internal TaskEntry(KeyedTaskDispatcher parent, Action action, string id) : this(parent, action)
            {
                this._id = id;
                this._isManaged = true;
            }

            internal Task Dispatch()
            {
                return _parent._executor.Dispatch(this._task);
            }
        }
    }


    /// <summary>
    /// WaitUntil waits until a condition set by the user is
    /// true before completing<br />
    /// <example>Use with StartCoroutine</example>
    /// </summary>
    internal sealed class WaitForCondition : CustomYieldInstruction
    {
        /// <summary>
        /// Minimum seconds of real time between predicate checks; zero checks on every frame.
        /// </summary>
        private readonly float          _interval1;
        private readonly Func<bool>     _predicate;
        /// <summary>
        /// Uses real time, so timeout and interval ignore Time.timeScale and keep running while the
        /// game is paused.
        /// </summary>
        private readonly float          _started = Time.realtimeSinceStartup;
        private          float          _last;
        private readonly Nullable<float> _timeout;

        public override bool keepWaiting
        {
            get
            {
                // On timeout the wait ends even if the predicate never became true; the caller
                // cannot tell the two apart.
                if (_timeout.HasValue && Time.realtimeSinceStartup - this._started > _timeout.Value)
                {
                    return false;
                }

                // Between checks the coroutine keeps waiting without calling the predicate; _last
                // starts at zero, so the first check normally runs at once.
                if (Time.realtimeSinceStartup - this._last > _interval1)
                {
                    this._last = Time.realtimeSinceStartup;
                    return !this._predicate.Invoke();
                }

                return true;
            }
        }

        /// <summary>
        /// Timeout is in seconds measured from construction, not from the first yield.
        /// </summary>
        public WaitForCondition(Func<bool> pred, float interval, float timeout) : this(pred, interval)
        {
            _timeout = new Nullable<float>(timeout);
        }

        /// <summary>
        /// Suspends the coroutine execution until the supplied delegate evaluates to
        /// true.
        /// </summary>
        /// <param name="pred">Condition will be determined by pred.Invoke()</param>
        public WaitForCondition(Func<bool> pred, float interval)
        {
            _predicate = pred;
            _interval1 = interval;
        }
    }
}
