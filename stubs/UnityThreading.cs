// Stand-in for the UnityThreading library: a small working replacement written from the plugin's calls.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityThreading
{
    /// <summary>
    /// A piece of work that runs once, when a dispatcher runs it. An exception thrown by the work
    /// is kept in Exception; the task still ends.
    /// </summary>
    public class Task
    {
        private readonly object sync = new object();
        private readonly Action action;
        private bool started;
        private bool actionDone;
        private bool ended;
        private Thread runner;
        private List<Task> continuations = new List<Task>();
        private Exception exception;
        internal volatile Dispatcher queuedOn;

        protected Task()
        {
        }

        protected Task(Action action)
        {
            this.action = action;
        }

        public static Task Create(Action action)
        {
            return new Task(action);
        }

        /// <summary>True once the work and the continuations added with Then have run.</summary>
        public bool IsEnded
        {
            get
            {
                lock (sync)
                {
                    return EndedForCurrentThread();
                }
            }
        }

        public Exception Exception
        {
            get
            {
                lock (sync)
                {
                    return exception;
                }
            }
        }

        internal bool IsStarted
        {
            get
            {
                lock (sync)
                {
                    return started;
                }
            }
        }

        // The thread running the continuations already sees the task as ended, so a continuation
        // may wait on it.
        private bool EndedForCurrentThread()
        {
            return ended || (actionDone && runner == Thread.CurrentThread);
        }

        protected virtual void Execute()
        {
            if (action != null)
            {
                action();
            }
        }

        /// <summary>Runs the work on the calling thread, unless it has already been started.</summary>
        internal void Run()
        {
            lock (sync)
            {
                if (started)
                {
                    return;
                }
                started = true;
                runner = Thread.CurrentThread;
            }

            Exception error = null;
            try
            {
                Execute();
            }
            catch (Exception e)
            {
                error = e;
            }

            List<Task> next;
            lock (sync)
            {
                exception = error;
                actionDone = true;
                next = continuations;
                continuations = null;
            }

            foreach (Task task in next)
            {
                task.Run();
            }

            lock (sync)
            {
                ended = true;
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Runs next on the same thread right after this task's work ends, or at once when it has
        /// already ended. Returns next.
        /// </summary>
        public Task Then(Task next)
        {
            bool runNow;
            lock (sync)
            {
                runNow = actionDone;
                if (!runNow)
                {
                    continuations.Add(next);
                }
            }

            if (runNow)
            {
                next.Run();
            }
            return next;
        }

        /// <summary>
        /// Blocks until the task has ended. On a thread that is not a worker, a task still queued
        /// on a Dispatcher is reached by running that dispatcher's queue here.
        /// </summary>
        public void Wait()
        {
            Dispatcher dispatcher = queuedOn;
            if (dispatcher != null && !TaskDistributor.IsWorkerThread)
            {
                while (!IsStarted && dispatcher.RunNext())
                {
                }
            }

            lock (sync)
            {
                while (!EndedForCurrentThread())
                {
                    Monitor.Wait(sync);
                }
            }
        }
    }

    public class Task<T> : Task
    {
        private readonly Func<T> func;

        protected Task(Func<T> func)
        {
            this.func = func;
        }

        public static Task<T> Create(Func<T> func)
        {
            return new Task<T>(func);
        }

        protected override void Execute()
        {
            if (func != null)
            {
                func();
            }
        }
    }

    public abstract class DispatcherBase
    {
        public abstract Task Dispatch(Task task);
    }

    /// <summary>Queues tasks to run on the main thread, which calls ProcessTasks once per frame.</summary>
    public class Dispatcher : DispatcherBase
    {
        private readonly Queue<Task> queue = new Queue<Task>();
        // Held while a queued task runs, so dispatcher tasks never run at the same time.
        private readonly object runLock = new object();

        public override Task Dispatch(Task task)
        {
            task.queuedOn = this;
            lock (queue)
            {
                queue.Enqueue(task);
            }
            return task;
        }

        /// <summary>Runs, in order, the tasks queued before the call; later ones wait for the next call.</summary>
        public void ProcessTasks()
        {
            int count;
            lock (queue)
            {
                count = queue.Count;
            }

            for (int i = 0; i < count && RunNext(); i++)
            {
            }
        }

        internal bool RunNext()
        {
            lock (runLock)
            {
                Task task;
                lock (queue)
                {
                    if (queue.Count == 0)
                    {
                        return false;
                    }
                    task = queue.Dequeue();
                }
                task.Run();
                return true;
            }
        }
    }

    /// <summary>Runs tasks on worker threads, one new background thread per task.</summary>
    public class TaskDistributor : DispatcherBase
    {
        [ThreadStatic]
        private static bool isWorker;

        /// <summary>True on threads started by a TaskDistributor.</summary>
        public static bool IsWorkerThread
        {
            get { return isWorker; }
        }

        public override Task Dispatch(Task task)
        {
            Thread thread = new Thread(() =>
            {
                isWorker = true;
                task.Run();
            });
            thread.IsBackground = true;
            thread.Start();
            return task;
        }

        public Task Dispatch(Action action)
        {
            return Dispatch(Task.Create(action));
        }

        public Task<T> Dispatch<T>(Func<T> func)
        {
            Task<T> task = Task<T>.Create(func);
            Dispatch((Task)task);
            return task;
        }
    }

    public static class UnityThreadHelper
    {
        private static readonly Dispatcher dispatcher = new Dispatcher();
        private static readonly TaskDistributor taskDistributor = new TaskDistributor();

        /// <summary>The main-thread queue; the engine stand-in calls Dispatcher.ProcessTasks() every frame.</summary>
        public static Dispatcher Dispatcher
        {
            get { return dispatcher; }
        }

        public static TaskDistributor TaskDistributor
        {
            get { return taskDistributor; }
        }
    }

    public static class TaskExtension
    {
        /// <summary>Takes every task first (so lazily created tasks all get dispatched), then waits for each.</summary>
        public static void WaitAll(this IEnumerable<Task> tasks)
        {
            List<Task> list = new List<Task>(tasks);
            foreach (Task task in list)
            {
                if (task != null)
                {
                    task.Wait();
                }
            }
        }
    }
}
