/*
 * Runs actions as tasks on a UnityThreading dispatcher, which is UnityThreadHelper's dispatcher by
 * default, and can collapse repeat requests by string key. While a keyed task is registered,
 * another request with the same key gets the existing Task back, and its own action is never
 * dispatched. A follow-up on the keyed task removes the entry so the key can be scheduled again.
 * The key table is shared across threads and guarded by one lock.
 */
using System.Collections.Generic;
using UnityThreading;
using System;

namespace Core
{
    internal class KeyedTaskDispatcher
    {
        private readonly DispatcherBase _executor;
        private readonly object _lock = new object();
        private readonly IDictionary<string, TaskEntry> _tasks = new Dictionary<string, TaskEntry>();

        internal KeyedTaskDispatcher(DispatcherBase e)
        {
            this._executor = e;
        }
        
        internal KeyedTaskDispatcher() : this(UnityThreadHelper.Dispatcher)
        {
        }
        
        private Task Dispatch(TaskEntry task)
        {
            if (task.HasKey())
            {
                lock (_lock)
                {
                    // A duplicate key returns the pending task and drops the new action.
                    if (_tasks.ContainsKey(task.GetKey()))
                    {
                        return _tasks[task.GetKey()].GetTask();
                    }

                    // Checking and adding under one lock lets only one caller claim a key.
                    _tasks.Add(task.GetKey(), task);
                }
            }

            if (task.HasKey())
            {
                // Removing the entry once the task has run frees the key for later requests.
                task.GetTask()
                    .Then(Task.Create(() =>
                                      {
                                          Remove(task); 
                                      }));
            }

            return task.Dispatch();
        }
        
        private void Remove(TaskEntry entry)
        {
            if (entry.HasKey())
            {
                lock (_lock)
                {
                    _tasks.Remove(entry.GetKey());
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
            private readonly String _key;
            private readonly Boolean _hasKey;
            
            internal Task GetTask() {
                return _task;
            }
        
            internal String GetKey() {
                return _key;
            }
        
            internal bool HasKey() {
                return _hasKey;
            }

            /// <summary>
            /// Without a key, _key stays null and _hasKey false, so Dispatch bypasses the table.
            /// </summary>
            internal TaskEntry(KeyedTaskDispatcher parent, Action action)
            {
                this._parent = parent;
                this._task = Task.Create(action);
            }

            internal TaskEntry(KeyedTaskDispatcher parent, Action action, string id) : this(parent, action)
            {
                this._key = id;
                this._hasKey = true;
            }

            internal Task Dispatch()
            {
                return _parent._executor.Dispatch(this._task);
            }
        }
    }
}
