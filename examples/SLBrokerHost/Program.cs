using System;
using System.Windows;
using System.Windows.Threading;

namespace SLBrokerHost
{
    // The start: plays the Silverlight host's part for SLBroker and no more.
    // It loads the app from the source URI given, raises Startup on the UI thread,
    // runs the UI thread's queue until the main window closes, and raises Exit.
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: SLBrokerHost <source URI>, e.g. file:///tmp/SLBroker.xap");
                return 2;
            }

            Uri source = new Uri(args[0]);
            SLBroker.App app = new SLBroker.App();
            Dispatcher dispatcher = Deployment.Current.Dispatcher;

            // Queued rather than called, so Startup runs inside Run, after the dispatcher has
            // taken this thread as the UI thread.
            dispatcher.BeginInvoke(() => app.RaiseStartup(source));
            // Blocks until a queued call leaves the main window closed.
            dispatcher.Run(() => app.MainWindow.IsClosed);
            app.RaiseExit();
            return 0;
        }
    }
}
