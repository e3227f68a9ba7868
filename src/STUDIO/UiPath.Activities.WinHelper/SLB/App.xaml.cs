/*
 * Starts the UiPath broker when this Silverlight application loads, and closes the main window
 * when the broker cannot start or later stops. On startup it works out how the application was
 * loaded from its host URI and tags every log line with that scheme. It then hands the UI
 * dispatcher, the scheme code and the unescaped URI to Broker.Start. Failures during startup, and
 * the broker's stop callback, both end in ForceExit.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace SLBroker
{
    public partial class App : Application
    {
        private const int SL_SCHEME_HTTP = 1;
        private const int SL_SCHEME_HTTPS = 2;
        private const int SL_SCHEME_FILE = 3;
        private const int SL_SCHEME_TAILORED = 4;

        private Broker broker = new Broker();
        /// <summary>
        /// Stays -1 until Application_Startup parses the host URI; SchemeString maps any value
        /// outside 1–4 to "unknown".
        /// </summary>
        private int slScheme = -1;
        public App()
        {
            // UiPathSLB is set up before the first Logger call, because every Logger method writes
            // through UiPathSLB.DTrace.
            UiPathSLB.Init();
            Logger.Init("");
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;
            this.InitializeComponent();
        }

        void BrokerStoppedCallback()
        {
            Logger.DTInfo("BrokerStoppedCallback called");
            ForceExit();
        }

        void ForceExit()
        {
            Logger.DTInfo("ForceExit called");
            Application.Current.MainWindow.Close();
        }


        private static int ParseUriScheme()
        {
            string uriStr = Application.Current.Host.Source.OriginalString;

            // This check runs before the URI is parsed, so a source containing this text is never
            // matched against the scheme switch.
            if (uriStr.Contains("TailoredBroker"))
            {
                return SL_SCHEME_TAILORED;
            }

            string scheme = new Uri(uriStr).Scheme.ToLower();

            switch (scheme)
            {
                case "http":
                    return SL_SCHEME_HTTP;
                case "https":
                    return SL_SCHEME_HTTPS;
                case "file":
                    return SL_SCHEME_FILE;
            }

            // Application_Startup catches this, logs it and force-exits, so an unknown scheme
            // never reaches Broker.Start.
            throw new Exception("The URI scheme [" + scheme + "] is not known");
        }

        private static string SchemeString(int scheme)
        {
            switch (scheme)
            {
                case SL_SCHEME_HTTP:
                    return "HTTP";
                case SL_SCHEME_HTTPS:
                    return "HTTPS";
                case SL_SCHEME_FILE:
                    return "FILE";
                case SL_SCHEME_TAILORED:
                    return "TAILORED";
                default:
                    return "unknown";
            }
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                slScheme = ParseUriScheme();
                Logger.SetPrefix(SchemeString(slScheme) + "-broker: ");

                string lsUri = Uri.UnescapeDataString(Application.Current.Host.Source.OriginalString);

                // Subscribed before Start because Broker.Cleanup calls StoppedCallback with no
                // null check once the pipe thread ends.
                broker.StoppedCallback += BrokerStoppedCallback;

                if (!broker.Start(Deployment.Current.Dispatcher, slScheme, lsUri ))
                {
                    Logger.DTError("Cannot start broker, exit");
                    ForceExit();
                    return;
                }

                Logger.DTInfo("Application_Startup called");
            }
            catch (Exception ex)
            {
                Logger.DTError("Exception in Application_Startup: " + ex.Message);
                ForceExit();
            }
        }

        private void Application_Exit(object sender, EventArgs e)
        {
            Logger.DTInfo("Application_Exit called");
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // With a debugger attached, the exception is left unhandled so that it surfaces.
            // Otherwise it is only logged and marked handled, and the application keeps running.
            if (!Debugger.IsAttached)
            {
                // log the error
                Exception ex = e.ExceptionObject;
                Logger.DTError(String.Format("Application_UnhandledException of type {0}: {1}", ex.GetType(), ex.Message));

                // mark it handled
                e.Handled = true;
            }
        }
    }
}
