using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Bcg;

namespace Autodesk.Revit.DB.Collaborate
{
    /// <summary>
    /// Create instances of <see cref="ParallelTaskQueue{TContext, TTask}"/> with TTask constrained to <see cref="Task"/>,
    /// benefiting from type inference.
    /// </summary>
    public static class ParallelTaskQueue
    {
        /// <summary>
        /// Create instances of <see cref="ParallelTaskQueue{TContext, TTask}"/> with TTask constrained to <see cref="Task"/>.
        /// </summary>
        /// <param name="maxParallelism">The maximum number of tasks running in parallel.</param>
        /// <param name="createTaskCallback">A method to create a task from user context and a cancellation token.</param>
        /// <returns>A new instance of <see cref="ParallelTaskQueue{TContext, TTask}"/>.</returns>
        public static ParallelTaskQueue<TContext, TTask> Create<TContext, TTask>(int maxParallelism, ParallelTaskQueue<TContext, TTask>.CreateTaskCallback createTaskCallback)
            where TTask : Task
        {
            return new ParallelTaskQueue<TContext, TTask>(maxParallelism, createTaskCallback);
        }
    }
    
    /// <summary>
    /// First in first out queue for tasks, running a maximum number of tasks in parallel. Enqueuing more tasks when
    /// the maximum degree of parallelism has been reached will not start those tasks until some of the other tasks
    /// have completed.
    /// </summary>
    /// <typeparam name="TContext">The context object that will be associated with each task created inside the queue.</typeparam>
    /// <typeparam name="TTask">The type of task that will be running in the queue.</typeparam>
    public sealed class ParallelTaskQueue<TContext, TTask> : IDisposable where TTask : Task
    {
        /// <summary>
        /// A function that will transform a TContext context object and a cancellation token into 
        /// an instance of TTask. The implementation will typically create a task, call Task.Start() on
        /// it, and finally return the task. The returned task must be in the started, or the running 
        /// state upon return.
        /// </summary>
        /// <param name="context">The context object supplied by user code when enqueuing a task.</param>
        /// <param name="token">A cancellation token that will be signalled on Dispose().</param>
        /// <returns>A new instance of TTask that has been started.</returns>
        public delegate TTask CreateTaskCallback(TContext context, CancellationToken token);
        
        /// <summary>
        /// Upper bound on the combined size of the running list; set once in the constructor and
        /// always at least one once the guard passes.
        /// </summary>
        private readonly int m_maxParallelism;
        private readonly CreateTaskCallback m_createTaskCallback;
        /// <summary>
        /// Contexts wait here in arrival order until a running slot frees up; the task for each is
        /// created only when it is dequeued from here.
        /// </summary>
        private readonly Queue<TContext> m_notStartedTasks = new Queue<TContext>();
        private readonly CancellationTokenSource m_source = new CancellationTokenSource();
        /// <summary>
        /// Tasks that were started but not yet observed as completed; the context stays paired with
        /// its task so Dequeue can hand both back.
        /// </summary>
        private readonly List<Tuple<TContext,TTask>> m_runningTasks = new List<Tuple<TContext, TTask>>();
        /// <summary>
        /// Completed tasks keep the order in which they were found completed, not the order in
        /// which they were enqueued.
        /// </summary>
        private readonly Queue<Tuple<TContext,TTask>> m_finishedTasks = new Queue<Tuple<TContext, TTask>>();

        /// <summary>
        /// Create a new instance of the task queue object.
        /// </summary>
        /// <param name="maxParallelism">The maximum number of tasks that should be running in parallel.</param>
        /// <param name="createTaskCallback">A function to create new instances of TTask from a TContext context object and a cancellation token.</param>
        public ParallelTaskQueue(int maxParallelism, CreateTaskCallback createTaskCallback)
        {
            Guard.NonPositiveValue(maxParallelism, nameof(maxParallelism));
            Guard.IsNull(createTaskCallback, nameof(createTaskCallback));
            m_maxParallelism = maxParallelism;
            m_createTaskCallback = createTaskCallback;
        }

        private void StartNotStartedTasks()
        {
            // Fills free slots from the waiting queue in arrival order, so a waiting context is
            // always started before a newer one.
            while (m_notStartedTasks.Count > 0 && m_runningTasks.Count < m_maxParallelism)
            {
                var context = m_notStartedTasks.Dequeue();
                // As in Enqueue, a null task is dropped, so its context never comes back out of
                // Dequeue.
                var task = m_createTaskCallback.Invoke(context, m_source.Token);
                if (task != null)
                {
                    m_runningTasks.Add(Tuple.Create(context, task));
                }
            }
        }

        private void RemoveFinishedTasksFromRunning()
        {
            for (var i = 0; i < m_runningTasks.Count; i++)
            {
                if (m_runningTasks[i].Item2.IsCompleted)
                {
                    m_finishedTasks.Enqueue(m_runningTasks[i]);
                    // Removing shifts later items down by one, so the same index must be examined
                    // again.
                    m_runningTasks.RemoveAt(i);

                    // There was one item removed, so decrement before incrementing inside the for loop
                    --i;
                }
            }
        }

        /// <summary>
        /// Enqueue a new task in the queue. If maximum degree of parallelism has not yet been reached the task
        /// will be immediately started. If the queue is full, the method will return without the task having
        /// been started, and a subsequent call to Dequeue() will start the task.
        /// </summary>
        /// <param name="context">A context object associated with the task.</param>
        public void Enqueue(TContext context)
        {
            // Running tasks are swept only when this addition could exceed the limit, for example
            // a limit of 4 with 3 running and 1 waiting.
            if (m_runningTasks.Count + m_notStartedTasks.Count + 1 > m_maxParallelism)
            {
                RemoveFinishedTasksFromRunning();
            }
            // Waiting contexts are started before the new one, so an earlier enqueue is never
            // overtaken.
            StartNotStartedTasks();

            if (m_runningTasks.Count < m_maxParallelism)
            {
                // Immediately start the task if we can
                var task = m_createTaskCallback.Invoke(context, m_source.Token);
                // A null task is dropped, so its context never comes back out of Dequeue.
                if (task != null)
                {
                    m_runningTasks.Add(Tuple.Create(context, task));
                }
            }
            else
            {
                // Postpone starting the task
                m_notStartedTasks.Enqueue(context);
            }
        }

        /// <summary>
        /// Dequeue a finished task together with the context object. Calling this method will usually ensure
        /// that more new tasks gets started. If no finished tasks are available the method will asynchronously
        /// wait until some task is ready.
        /// </summary>
        /// <returns>A finished task together with the associated context object.</returns>
        /// <exception cref="InvalidOperationException">Will throw this exception if the queue is empty.</exception>
        public async Task<Tuple<TContext,TTask>> Dequeue()
        {
            // Completed tasks already collected are returned first without waiting.
            if (0 == m_finishedTasks.Count)
            {
                if (0 == m_runningTasks.Count)
                {
                    // Contexts still waiting are not checked here, but Enqueue always starts one
                    // whenever a slot is free, so none can be waiting while nothing runs.
                    throw new InvalidOperationException("ParallelTaskQueue is empty.");
                }
                // WhenAny completes when some task finishes but does not rethrow its fault or
                // cancellation; the caller sees that through the returned task.
                await Task.WhenAny(m_runningTasks.Select(x => x.Item2)).ConfigureAwait(false);
                RemoveFinishedTasksFromRunning();
                // Refills the slots freed by the sweep so the queue keeps running at full
                // parallelism between calls.
                StartNotStartedTasks();
            }
            return m_finishedTasks.Dequeue();
        }

        /// <summary>
        /// A value indicating if there no finished tasks that can be dequeued _and_
        /// no running tasks that can turn into a finished task. This usually means that all
        /// the tasks have been dequeued.
        /// </summary>
        public bool IsEmpty => 0 == m_runningTasks.Count && 0 == m_finishedTasks.Count;

        /// <summary>
        /// Dispose method. Will signal all the tasks currently running in the queue through the cancellation token.
        /// Tasks are expected to observe this token and call		ThrowIfCancellationRequested().
        /// </summary>
        public void Dispose()
        {
            // Only signals the token; running tasks are not awaited, and the token source itself
            // is not disposed.
            m_source.Cancel();
        }
    }
}
