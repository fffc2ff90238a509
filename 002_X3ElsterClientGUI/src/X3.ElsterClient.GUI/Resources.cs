/*
 * Holds fixed German user-facing message text for argument checking.
 */
namespace X3.ElsterClient.GUI
{
    internal static class Resources
    {
        internal const string MessageTooManyArguments = "Das Programm erwartet höchstens zwei Argumente: eine Datei und -test oder /test.";
    }
}
