/*
 * Writes timestamped entries to debug.txt through Infor and to error.txt through Error, inside an
 * Esign_log folder under the temp path. Infor writes only while Common.IsLog is set; Error always
 * writes. Each entry header names the calling method, its class and the managed thread id, which
 * are captured into static fields just before WriteContent reads them.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace com.evtaro.einvoice.core.Utilities
{
    public static class Logger
    {
        private const string Path = "debug.txt";

        private const string ErrorFile = "error.txt";

        private static MethodBase _caller;

        private static int _thread;

        public static void Infor(string inf)
        {
            if (!Common.IsLog)
            {
                return;
            }

            // Frame 1 is the method that called Infor, so the header names the caller rather than
            // the logger.
            _caller = new System.Diagnostics.StackTrace().GetFrame(1).GetMethod();

            _thread = Thread.CurrentThread.ManagedThreadId;

            WriteContent(Path, null, inf);
        }

        public static void Error(Exception ex)
        {
            _caller = new System.Diagnostics.StackTrace().GetFrame(1).GetMethod();

            _thread = Thread.CurrentThread.ManagedThreadId;

            WriteContent(ErrorFile, ex);
        }

        private static void WriteContent(string filePath, Exception ex = null, string inf = null)
        {
            string tempPath = System.IO.Path.GetTempPath() + "Esign_log\\";
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            filePath = tempPath + filePath;

            var headerMess = $"****** {DateTime.Now} ****** [{_thread}] [INFO] Method: {_caller} | Class: {_caller.DeclaringType}";

            // Info entries carry the given text. Error entries carry the exception message and
            // stack trace instead.
            var message = headerMess + Environment.NewLine +
                          (inf ?? ((ex?.Message) + Environment.NewLine + (ex?.StackTrace))) + Environment.NewLine;

            if (!File.Exists(filePath))
            {
                // The first write creates the file; later writes append to it.
                File.WriteAllText(filePath, message);
                return;
            }

            File.AppendAllText(filePath, message);
        }
    }
}
