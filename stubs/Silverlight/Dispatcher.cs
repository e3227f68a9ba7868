// Stand-in for Silverlight's Deployment (System.Windows) and the UI thread's Dispatcher
// (System.Windows.Threading), with Run: the host runs the UI thread's queue on its own thread.
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Threading;

namespace System.Windows
{
    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();

        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        Thread uiThread;

        public bool CheckAccess()
        {
            return Thread.CurrentThread == uiThread;
        }

        /// <summary>
        /// Returns nothing in this stub, unlike Silverlight, whose BeginInvoke gives a
        /// DispatcherOperation.
        /// </summary>
        public void BeginInvoke(Action action)
        {
            queue.Add(action);
        }

        // runs the queued calls on this thread, the UI thread, until done() says so;
        // an exception that no UnhandledException handler marks handled ends the run
        public void Run(Func<bool> done)
        {
            uiThread = Thread.CurrentThread;
            while (!done())
            {
                Action action = queue.Take();
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    if (!Application.Current.RaiseUnhandledException(e))
                    {
                        throw;
                    }
                }
            }
        }
    }
}
