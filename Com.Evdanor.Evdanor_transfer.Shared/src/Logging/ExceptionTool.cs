/*
 * Builds a readable, multi-line text for an exception to be logged. The base is its message; for a
 * Win32Exception it is instead the native code with the system message, plus a hint line when that
 * code is in the fixed table. The stack trace is added when the global logger outputs at Trace or
 * finer, or when the caller's level is MegaTrace or above. Each inner exception is then added the
 * same way, recursively.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Com.Evdanor.Evdanor_transfer.Logging
{
    public static class ExceptionTool
    {
        public static string GetExceptionString(LoggerLevel level, Exception e)
        {
            string dbgString = e.Message;

            if (e is Win32Exception)
            {   //If we are a win32 exception we will add in the whole win32 error message !
                Win32Exception win32e = (Win32Exception)e;
                // A new Win32Exception built from the code alone carries the standard system
                // message for that code, so the line reads "Win32error 53:\t" followed by that
                // message.
                dbgString = "Win32error " +win32e.NativeErrorCode + ":\t" + new Win32Exception(win32e.NativeErrorCode).Message;
                if (_win32Helper.ContainsKey(win32e.NativeErrorCode))
                {
                    _win32Helper.TryGetValue(win32e.NativeErrorCode,out string str);
                    dbgString += "\r\n" + str; 
                }
            }


            // The two checks are independent: a MegaTrace call gets the stack trace even when the
            // logger only outputs Warning and above.
            if (LoggerManager.Log.GetOutputLevel() <= LoggerLevel.Trace || level >= LoggerLevel.MegaTrace)
            {   //If we are at TRACE or more, we want the stack trace !
                dbgString += "\r\n" + e.StackTrace;
            }
            if (e.InnerException != null)
            {
                // The level passes down unchanged, and the recursion stops at the innermost
                // exception, so every layer adds its own message and maybe stack trace.
                dbgString += "\r\n" + GetExceptionString(level,e.InnerException);
            }
            return dbgString;
        }

        private static readonly Dictionary<int, string> _win32Helper = new Dictionary<int, string>
        {
            //Accessing directory issues
            { 53, "Could not open a directory : this happens when the (machine) UNC path is not found / wrong"},
            { 67, "Could not open a directory : this happens when the UNC path is not found / wrong"},
            { 87, "Could not open a directory : this happens when the UNC credentials (Domain ?) are incorrect"},
            //URL issues
            { 11001, "Could not solve the URL : either no DNS can solve it, or the URL is wrong" },
            { 11002, "Could not contact a DNS server : check your physical wiring, or the DNS server" },
            { 11004, "URL solved but it seems to be invalid : either a DNS error, or the URL is wrong" }
        };
    }
}
