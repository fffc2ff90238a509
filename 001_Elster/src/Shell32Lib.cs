/*
 * Looks up the program associated with a file through the shell's FindExecutable function.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [ComVisible(false)]
    public class Shell32Lib
    {
        [DllImport("shell32.dll", EntryPoint = "FindExecutable", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int FindExecutableA(String lpFile, String lpDirectory, StringBuilder lpResult);
    
        /// <summary>
        /// Returns the executable path. A return value of 32 or less, the range the function uses
        /// for errors, gives an empty string. The result buffer holds 1024 characters.
        /// </summary>
        public String FindExecutable(String path)
        {
            StringBuilder lpResult = new StringBuilder(1024);
            int returnValue = FindExecutableA(path, string.Empty, lpResult);
            if (returnValue > 32)
            {
                return lpResult.ToString();
            }
            else
            {
                return String.Empty;
            }
        }
    }
}
