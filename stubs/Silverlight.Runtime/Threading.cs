// Stand-in for Silverlight's UI thread: one thread runs queued calls one at a time. Not the real runtime.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        internal Dispatcher()
        {
            Thread thread = new Thread(delegate()
            {
                SynchronizationContext.SetSynchronizationContext(new UIContext(this));
                foreach (Action call in _queue.GetConsumingEnumerable())
                {
                    try
                    {
                        call();
                    }
                    catch (Exception e)
                    {
                        Application.RaiseUnhandledException(e);
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Takes only an Action and returns nothing, unlike Silverlight's Dispatcher.BeginInvoke,
        /// which returns a DispatcherOperation.
        /// </summary>
        public void BeginInvoke(Action call)
        {
            _queue.Add(call);
        }

        /// <summary>Host side: runs the call on the UI thread and returns when it is done.</summary>
        public void Invoke(Action call)
        {
            ManualResetEventSlim done = new ManualResetEventSlim();
            BeginInvoke(delegate()
            {
                try
                {
                    call();
                }
                finally
                {
                    done.Set();
                }
            });
            done.Wait();
        }

        private class UIContext : SynchronizationContext
        {
            private readonly Dispatcher _dispatcher;

            public UIContext(Dispatcher dispatcher)
            {
                _dispatcher = dispatcher;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                _dispatcher.BeginInvoke(delegate() { d(state); });
            }
        }
    }
}
