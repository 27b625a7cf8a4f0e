/*
 * Entry points the rest of the program calls into the application's shared services.
 */
namespace Desktop
{
    static class ApplicationBridge
    {
        /// <summary>
        /// Turns on the log file; called when a signed-in account has logging enabled.
        /// </summary>
        public static void InitializeLogging()
        {
            Logging.Initialize();
        }
    }
}
