/*
 * Adds one shared prefix to each message and forwards it, with a severity level, to
 * UiPathSLB.DTrace. The prefix is empty until SetPrefix is called.
 */
namespace SLBroker
{
    public class Logger
    {
        const int    LOG_VERBOSE = -1; // max debug level
        const int    LOG_INFO    = 0;  // require LogLevel >= LOG_INFO
        const int    LOG_WARNING = 1;  // LogLevel >= LOG_WARNING
        const int    LOG_ERROR   = 2;  // does also DT error
        const int    LOG_FATAL   = 3;

        /// <summary>
        /// The application sets this to the scheme name, for example "HTTPS-broker: ", once startup
        /// has parsed the URI.
        /// </summary>
        static string prefix = "";

        public static void Init(string strPrefix = "")
        {
            SetPrefix(strPrefix);
        }

        public static void SetPrefix(string strPrefix)
        {
            prefix = strPrefix;
        }

        public static void DTError(string msg)
        {
            string lsData = prefix + msg;
            UiPathSLB.DTrace(LOG_ERROR, lsData);
        }

        public static void DTInfo(string msg)
        {
            string lsData = prefix + msg;
            UiPathSLB.DTrace(LOG_INFO, lsData);
        }

        public static void DTWarning(string msg)
        {
            string lsData = prefix + msg;
            UiPathSLB.DTrace(LOG_WARNING, lsData);
        }
    }
}
