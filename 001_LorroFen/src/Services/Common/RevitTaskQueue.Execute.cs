using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using LorroFen.Services.Common.Logging;
using Microsoft.Extensions.Logging;

namespace LorroFen.Services.Common
{
    public sealed partial class RevitTaskQueue
    {
        /// <summary>
        /// Runs in Revit's API context: the queued jobs in order, then, once the queue is closed,
        /// the cleanup, after which the event is disposed.
        /// </summary>
        public void Execute(UIApplication app)
        {
            List<Job> jobs;
            Action<UIApplication> cleanup;
            bool closed;
            lock (_lock)
            {
                jobs = new List<Job>(_pending);
                _pending.Clear();
                closed = _disposed;
                cleanup = _cleanup;
                _cleanup = null;
            }

            // Each job settles its own task, so a failing job does not stop the ones after it.
            foreach (Job job in jobs)
                job.Run(app);

            if (!closed) return;
            try { cleanup?.Invoke(app); }
            catch (Exception ex)
            {
                Log.For<RevitTaskQueue>().LogWarning(ex, "Завершающая работа очереди '{Name}' не выполнена", _name);
            }
            _event.Dispose();
        }
    }
}
