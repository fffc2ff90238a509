/*
 * Forwards trace messages to a COM object created late-bound from the ProgID TraceLogLib.TraceLog.
 * It invokes the method whose name the caller passes, with the message as the only argument. The
 * instance is created on first use, cached in static fields, and its creation is logged with the
 * module handle of the ElsterLib assembly. If the COM class cannot be created, logging does
 * nothing.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Renlarex.Shared.Elster;

namespace Renlarex.Shared.Elster
{
    public static class Logging
    {
        private static Object _traceLogInstance = null;
        private static Type _traceLogObject = null;

        /// <summary>
        /// Returns true once an instance exists. Activation failures and their exceptions yield
        /// false and leave the fields null, so the next call tries again.
        /// </summary>
        private static Boolean Init()
        {
            Boolean retVal = false;
            try
            {
                if (_traceLogInstance == null)
                {
                    _traceLogObject = Type.GetTypeFromProgID("TraceLogLib.TraceLog");
                    if (_traceLogObject != null)
                    {
                        _traceLogInstance = Activator.CreateInstance(_traceLogObject);
                    }
                    if (_traceLogInstance != null)
                    {
                        // Runs after _traceLogInstance is assigned, so the nested TraceLog call
                        // finds an instance in Init and does not recurse.
                        LogComponent();
                        retVal = true;
                    }
                }
                else
                {
                    retVal = true;
                }
            }
            catch (Exception)
            {
                retVal = false;
            }
            return retVal;
        }

        private static void LogComponent()
        {
            IntPtr module = Marshal.GetHINSTANCE(typeof(ElsterLib).Module);
            Logging.TraceLog("LogComponent", "" + module);
        }
        
        /// <summary>
        /// Does nothing when method or message is null or empty. Most exceptions are swallowed, but
        /// an InvalidComObjectException drops and recreates the cached instance and retries the
        /// call once. An exception raised by that retry is not caught here.
        /// </summary>
        public static void TraceLog(String method, String message)
        {
            try
            {
                if (Init() && !String.IsNullOrEmpty(method) && !String.IsNullOrEmpty(message))
                {
                    Object[] logParams = new Object[] { message };
                    _traceLogObject.InvokeMember(method, System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, _traceLogInstance, logParams);
                }
            }
            catch (Exception ex)
            {
                // InvalidComObjectException - "COM object that has been separated from its underlying RCW cannot be used",
                // kann durch externe Bibliothek entstehen z.B. Excel Import mit NPOI.
                if (ex is InvalidComObjectException)
                {
                    // init
                    _traceLogInstance = null;
                    _traceLogObject = null;
                    if (Init() && !String.IsNullOrEmpty(method) && !String.IsNullOrEmpty(message))
                    {
                        Object[] logParams = new Object[] { message };
                        if (_traceLogObject != null)
                        {
                            _traceLogObject.InvokeMember(method, System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, _traceLogInstance, logParams);
                        }
                    }
                }
            }
        }
    }
}
