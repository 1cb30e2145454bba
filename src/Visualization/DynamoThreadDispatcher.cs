/*
 * Runs an action synchronously on the thread that owns a WPF dispatcher, calling the action
 * directly when the caller is already on that thread.
 */
using System;
using System.Windows.Threading;

namespace GenerativeDesign.Dynamo.Visualization
{
    /// <summary>
    /// Runs actions on the Dynamo window's dispatcher.
    /// </summary>
    public class DynamoThreadDispatcher
    {
        private readonly Dispatcher dispatcher;

        public DynamoThreadDispatcher(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public void Invoke(Action action)
        {
            // On the owning thread the action runs at once. Otherwise Dispatcher.Invoke blocks the
            // caller until the action has run on the dispatcher thread.
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }
    }
}
