/*
 * Follows the queued-tasks index through the document store's change feed and starts tasks on
 * long-running threads. Start subscribes and then queues the polling loop on the thread pool.
 * Every notification, error or completion sets tasksSignal to wake that loop. Stop clears running,
 * wakes the loop, disposes the subscription and then blocks on hasFinished.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Octopus.Core.Indexes;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistance;
using Octopus.Core.Tasks;
using CalvaDor.Proxies;
using Octopus.Shared.Util;
using Raven.Abstractions.Data;
using Raven.Client;
using Raven.Client.Changes;
using Task = System.Threading.Tasks.Task;

namespace CalvaDor.Tasks
{
    public partial class TaskQueue : ITaskQueue, IObserver<IndexChangeNotification>
    {
        readonly IDocumentStore store;
        readonly ILog log;
        readonly ITaskRunner runner;
        bool running;
        IDisposable subscription;
        /// <summary>
        /// Stop waits on this with no timeout, so it returns only after something sets the event.
        /// </summary>
        readonly ManualResetEvent hasFinished = new ManualResetEvent(false);
        readonly ManualResetEventSlim tasksSignal = new ManualResetEventSlim();


        public TaskQueue(IDocumentStore store, ILog log, ITaskRunner runner)
        {
            this.store = store;
            this.log = log;
            this.runner = runner;
        }

        public void Start()
        {
            // The subscription is made before running is set and before the loop is queued.
            subscription = store.Changes().ForIndex(new QueuedTasksIndex().IndexName).Subscribe(this);
            running = true;
            ThreadPool.QueueUserWorkItem(PollForMoreWorkOnBackgroundThread);
        }

        void RunTask(Core.Model.Task task)
        {
            // LongRunning asks the scheduler for a dedicated thread; the task is neither stored
            // nor awaited, so an exception from runner.Execute is not observed here.
            var taskToRun = new Task(() => runner.Execute(task), TaskCreationOptions.LongRunning);
            taskToRun.Start();
        }

        public void OnNext(IndexChangeNotification value)
        {
            tasksSignal.Set();
        }

        /// <summary>
        /// Errors and completion wake the loop too, so it rechecks instead of waiting on a dead
        /// feed.
        /// </summary>
        public void OnError(Exception error)
        {
            tasksSignal.Set();
        }

        public void OnCompleted()
        {
            tasksSignal.Set();
        }

        public void Stop()
        {
            // running is cleared before the signal, so the woken loop sees false.
            running = false;
            tasksSignal.Set();

            if (subscription != null)
                subscription.Dispose();

            hasFinished.WaitOne();
        }
    }
}
