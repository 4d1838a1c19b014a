/*
 * Background threads queue jobs here, and each job needs a Revit ExternalEvent to get a
 * UIApplication to run with. Callers await a Task that the job's Run or Fail delegate completes.
 * The pending list and the disposed flag are shared state and are only touched under _lock.
 * RunAsync adds a job and then raises the event; if the raise throws or is refused, the job is
 * removed and failed. Close and Dispose mark the queue disposed, cancel the pending jobs and
 * dispose the event; Close first raises once more with a stored cleanup delegate.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LorroFen.Services.Common.Logging;
using Microsoft.Extensions.Logging;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// Сериализует Revit API вызовы из фоновых потоков.
    /// </summary>
    public sealed partial class RevitTaskQueue : IExternalEventHandler, IDisposable
    {
        private readonly object _lock = new object();
        private readonly List<Job> _pending = new List<Job>();
        private readonly string _name;
        private readonly ExternalEvent _event;
        private bool _disposed;
        private Action<UIApplication> _cleanup;

        private RevitTaskQueue(string name)
        {
            _name = name;
            _event = ExternalEvent.Create(this);
        }

        public static RevitTaskQueue Create(string name)
            => new RevitTaskQueue(name);

        /// <summary>
        /// Ставит работу в очередь и поднимает ExternalEvent. Если Revit отклонил запрос
        /// (Denied/TimedOut), задача завершается ошибкой.
        /// </summary>
        public Task<T> RunAsync<T>(Func<UIApplication, T> work)
        {
            if (work == null) throw new ArgumentNullException(nameof(work));
            // RunContinuationsAsynchronously stops awaiting code from running inline on the thread
            // that completes the task.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var job = new Job(
                app =>
                {
                    // TrySet means a second completion, such as a Fail after Run has already set a
                    // result, is ignored instead of throwing.
                    try { tcs.TrySetResult(work(app)); }
                    catch (Exception ex) { tcs.TrySetException(ex); }
                },
                ex => tcs.TrySetException(ex));

            lock (_lock)
            {
                // This check shares the lock with Add, so no job can enter the list after Close or
                // Dispose has copied and cleared it.
                if (_disposed)
                {
                    tcs.TrySetException(new ObjectDisposedException(_name));
                    return tcs.Task;
                }
                _pending.Add(job);
            }

            ExternalEventRequest request;
            try { request = _event.Raise(); }
            catch (Exception ex)
            {
                // Remove returns false once the job has left the list, so the job is failed here
                // only if it was still pending.
                if (Remove(job)) job.Fail(ex);
                return tcs.Task;
            }

            if (request == ExternalEventRequest.Denied || request == ExternalEventRequest.TimedOut)
            {
                // Denied or TimedOut means this raise will not run the handler, so a job still
                // pending fails with a retry message for the user.
                if (Remove(job))
                    job.Fail(new InvalidOperationException("Revit сейчас занят другой операцией. Повторите действие, когда он освободится."));
            }

            return tcs.Task;
        }

        /// <summary>
        /// Wraps the void work for the generic overload, which needs a result, so true is returned
        /// and then discarded.
        /// </summary>
        public Task RunAsync(Action<UIApplication> work) =>
            RunAsync(app => { work(app); return true; });

        private bool Remove(Job job)
        {
            lock (_lock) return _pending.Remove(job);
        }

        public string GetName() => $"LorroFen.{_name}";

        public void Close(Action<UIApplication> cleanup)
        {
            List<Job> pending;
            lock (_lock)
            {
                if (_disposed)
                    return;
                _disposed = true;
                _cleanup = cleanup;
                // The pending jobs are failed from this copy outside the lock, so Fail callbacks
                // never run while _lock is held.
                pending = new List<Job>(_pending);
                _pending.Clear();
            }

            foreach (Job job in pending)
                job.Fail(new OperationCanceledException("Окно закрыто до выполнения операции"));

            try
            {
                var request = _event.Raise();
                // Accepted/Pending: завершающая работа выполнится в handler.
                if (request == ExternalEventRequest.Accepted || request == ExternalEventRequest.Pending)
                    return;
            }
            catch (Exception ex)
            {
                Log.For<RevitTaskQueue>().LogWarning(ex, "Очередь '{Name}' закрыта без завершающей работы", _name);
            }

            // Reached when the final raise threw or returned something other than Accepted or
            // Pending, so the cleanup is dropped.
            lock (_lock) _cleanup = null;
            _event.Dispose();
        }

        /// <summary>
        /// Unlike Close, Dispose makes no final raise and stores no cleanup. A call after either
        /// method returns at once.
        /// </summary>
        public void Dispose()
        {
            List<Job> pending;
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                pending = new List<Job>(_pending);
                _pending.Clear();
            }

            foreach (Job job in pending)
                job.Fail(new OperationCanceledException("Окно закрыто до выполнения операции"));
            _event.Dispose();
        }

        private sealed class Job
        {
            public Job(Action<UIApplication> run, Action<Exception> fail)
            {
                Run = run;
                Fail = fail;
            }

            public Action<UIApplication> Run { get; }
            public Action<Exception> Fail { get; }
        }
    }
}
