/*
 * Static helpers send a message to Logging.TraceLog with a level name of Debug, Error, Fatal, Info
 * or Warning; null or empty input is dropped silently.
 */
namespace Renlarex.Shared.Elster
{
    static internal class TraceLog
    {
        public static void Debug(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            Logging.TraceLog("Debug", value);
        }

        public static void Error(string errorCode, string errorMessage)
        {
            // Both parts must be non-empty; a message without a code, or a code without a message,
            // is discarded rather than logged.
            if (string.IsNullOrEmpty(errorCode) || string.IsNullOrEmpty(errorMessage))
            {
                return;
            }

            // For example, code "E12" with message "timeout" is logged as "[E12]: timeout".
            Logging.TraceLog("Error", $"[{errorCode}]: {errorMessage}");
        }

        public static void Fatal(string errorCode, string errorMessage)
        {
            if (string.IsNullOrEmpty(errorCode) || string.IsNullOrEmpty(errorMessage))
            {
                return;
            }

            Logging.TraceLog("Fatal", $"[{errorCode}]: {errorMessage}");
        }

        public static void Info(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            Logging.TraceLog("Info", value);
        }

        public static void Warning(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            Logging.TraceLog("Warning", value);
        }
    }
}
