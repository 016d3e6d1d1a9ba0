/*
 * Holds one process-wide ILogger, replaced by whichever setter ran last; reading Instance before
 * any setter runs installs a SimpleLogger that writes to the console.
 */
namespace MelriVik.Libraries.Logger
{
    public class Log
    {
        private static ILogger _instance = null;

        public static ILogger Instance
        {
            get
            {
                // Also taken after SetLogger(null), since only null is checked.
                if (_instance == null) SetSimpleLogAdapter(new SimpleConsoleAdapter());
                return _instance;
            }
        }

        public static void SetLogger(ILogger logger) { _instance = logger; }

        public static void SetLogAdapter(ILogAdapter adapter)
        {
            _instance = new Logger(adapter);
        }


        public static void SetSimpleLogAdapter(ISimpleLogAdapter adapter)
        {
            _instance = new SimpleLogger(adapter);
        }
    }
}
