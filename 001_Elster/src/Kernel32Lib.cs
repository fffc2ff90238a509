/*
 * Wraps kernel32 functions used to load native libraries at run time, resolve their exports, free
 * modules, and turn the last Win32 error into text. It also obtains short paths and sets the DLL
 * search directory. The private imports are reached through the ...Internal instance methods,
 * while GetShortPathName and SetDllDirectory are public as well. SetLastError = true keeps each
 * error code available to Marshal.GetLastWin32Error, so GetLastErrorInternal must run right after
 * the call that failed.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [ComVisible(false)]
    public class Kernel32Lib
    {
        public const UInt32 LOAD_LIBRARY_AS_DATAFILE        = 0x00000002;
        /// <summary>
        /// GetLastErrorInternal combines FROM_SYSTEM, ALLOCATE_BUFFER and IGNORE_INSERTS.
        /// </summary>
        public const UInt32 FORMAT_MESSAGE_FROM_HMODULE     = 0x00000800;
        public const UInt32 FORMAT_MESSAGE_ALLOCATE_BUFFER  = 0x00000100;
        public const UInt32 FORMAT_MESSAGE_IGNORE_INSERTS   = 0x00000200;
        public const UInt32 FORMAT_MESSAGE_FROM_SYSTEM      = 0x00001000;

        /// <summary>
        /// With CharSet.Ansi, the library name is marshalled as a single-byte string and the ANSI
        /// entry point is bound.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)]String lpLibFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern Boolean FreeLibrary(IntPtr hLibModule);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, [MarshalAs(UnmanagedType.LPStr)]String lpProcName);

        /// <summary>
        /// lpBuffer is passed by ref because with FORMAT_MESSAGE_ALLOCATE_BUFFER the function
        /// writes back a pointer to a buffer it allocated, which must later be released with
        /// LocalFree.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern UInt32 FormatMessage(UInt32 dwFlags, IntPtr lpSource, UInt32 dwMessageId, UInt32 dwLanguageId, ref IntPtr lpBuffer, UInt32 nSize, IntPtr pArguments);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// CharSet.Auto marshals the path and result buffer as Unicode on current Windows versions.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetShortPathName(
            [MarshalAs(UnmanagedType.LPTStr)] string path,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortPath,
            int shortPathLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetDllDirectory([MarshalAs(UnmanagedType.LPTStr)]string pathName);

        /// <summary>
        /// Returns IntPtr.Zero on failure; calling GetLastErrorInternal immediately afterwards
        /// gives the reason.
        /// </summary>
        public IntPtr LoadLibraryInternal(String libName)
        {
            return LoadLibrary(libName);
        }

        /// <summary>
        /// Returns IntPtr.Zero when hModul does not export procName.
        /// </summary>
        public IntPtr GetProcAddressInternal(IntPtr hModul, String procName)
        {
            return GetProcAddress(hModul, procName);
        }

        public Boolean FreeLibraryInternal(IntPtr hModul)
        {
            return FreeLibrary(hModul);
        }

        /// <summary>
        /// Returns null when the system has no message for the code; otherwise it returns "message
        /// text, ErrorCode=n".
        /// </summary>
        public String GetLastErrorInternal()
        {
            Int32 errorCode = Marshal.GetLastWin32Error();
            IntPtr msgBuff = IntPtr.Zero;
            // Language 0 lets the system pick the message language, and nSize 0 is allowed because
            // the system allocates the buffer.
            UInt32 msgSize = FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM | // source comes from system
                 FORMAT_MESSAGE_ALLOCATE_BUFFER | // allocates buffer for us
                 FORMAT_MESSAGE_IGNORE_INSERTS,
                 IntPtr.Zero, (UInt32)errorCode, 0, ref msgBuff, 0, IntPtr.Zero);
            if (msgSize == 0)
            {
                // Problem getting message, can't really do anything. 
                return null;
            }
            else
            {
                String errorMsg = Marshal.PtrToStringAnsi(msgBuff);
                // Frees the system-allocated buffer once its text has been copied into a managed
                // string.
                msgBuff = LocalFree(msgBuff);
                return (String.Format("{0}, ErrorCode={1}", errorMsg, errorCode));
            }
        }

        /// <summary>
        /// On success it returns 0 and fills shortPath; on failure it returns the Win32 error code
        /// and leaves shortPath empty. A null or empty longPath returns 0 with an empty shortPath.
        /// The buffer holds 256 characters.
        /// </summary>
        public Int32 GetShortPathInternal(String longPath, ref String shortPath)
        {
            shortPath = String.Empty;
            Int32 retVal = 0;
            if (!String.IsNullOrEmpty(longPath))
            {
                StringBuilder shortPathSb = new StringBuilder(256);
                if (GetShortPathName(longPath, shortPathSb, shortPathSb.Capacity) > 0)
                {
                    shortPath = String.Copy(shortPathSb.ToString());
                }
                else
                {
                    retVal = Marshal.GetLastWin32Error();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns false without calling the API for a null or empty pathName; otherwise it returns
        /// the API result. The directory then joins the search path used by later LoadLibrary
        /// calls.
        /// </summary>
        public Boolean SetDllDirectoryInternal(string pathName)
        {
            Boolean retVal = false;
            if (!String.IsNullOrEmpty(pathName))
            {
                retVal = Kernel32Lib.SetDllDirectory(pathName);
            }
            return retVal;
        }
    }
}
