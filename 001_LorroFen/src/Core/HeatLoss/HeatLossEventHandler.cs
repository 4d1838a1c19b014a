/*
 * Queues work that must run inside Revit's API context. Callers enqueue actions from any thread;
 * when the external event fires, Execute drains the queue in order and passes each action the
 * UIApplication.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Concurrent;
using LorroFen.Views.Common;

namespace LorroFen.Core.HeatLoss
{
    public class HeatLossEventHandler : IExternalEventHandler
    {
        private readonly ConcurrentQueue<Action<UIApplication>> _queue = new ConcurrentQueue<Action<UIApplication>>();

        public void Enqueue(Action<UIApplication> action)
        {
            _queue.Enqueue(action);
        }

        public void Execute(UIApplication app)
        {
            while (_queue.TryDequeue(out var action))
            {
                // A failing action is reported in an error dialog, and the remaining actions still
                // run.
                try { action(app); }
                catch (Exception ex)
                {
                    MessageDialog.Error("Расчёт теплопотерь", "Ошибка выполнения", ex.Message, ex.ToString());
                }
            }
        }

        public string GetName() => "HeatLoss EventHandler";
    }
}
