/*
 * Looks up the program registered to open a file through the Win32 FindExecutable call in
 * shell32.dll.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [ComVisible(false)]
    public class Shell32
    {
        [DllImport("shell32.dll", EntryPoint = "FindExecutable")]
        private static extern System.IntPtr FindExecutableA(string lpFile, string lpDirectory, StringBuilder lpResult);

        /// <summary>
        /// The path is written into a 1024-character buffer. Return codes of 32 and up count as
        /// success and give true only for a non-empty path. Lower codes are reported through error
        /// as "Error: n" and leave executable untouched.
        /// </summary>
        public static bool FindExecutable(string filename, ref string executable, ref string error)
        {
            bool result = false;
            StringBuilder exec = new StringBuilder(1024);
            long returnValue = FindExecutableA(filename, string.Empty, exec).ToInt64();
            if (returnValue >= 32)
            {
                executable = exec.ToString();
                if (!string.IsNullOrEmpty(executable))
                {
                    TraceLog.Debug(string.Format("executable: {0}", executable));
                    result = true;
                }
            }
            else
            {
                error = string.Format("Error: {0}", returnValue);
            }
            return result;
        }
    }
}
