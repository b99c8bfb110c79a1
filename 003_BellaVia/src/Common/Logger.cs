/*
 * Buffers formatted log lines in memory and appends them to a per-product file under
 * Constants.LOG_DIR once the buffer reaches a set number of lines or when FlushLog is called.
 * InitLogger sets the product name, size limit, buffer size and minimum level and should run
 * first, since the file name and whether anything is written depend on them. Log and FlushLog are
 * synchronized on the Logger type, so calls from several threads do not interleave buffer changes.
 * A size limit of 0 turns file output off and discards buffered lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace BellaVia.Common
{
    public static class Logger
    {
        private static LogLevel minLogLevel = LogLevel.TRACE;
        private static List<string> logBuffer = new List<string>();
        private static bool firstLogEntry = true;
        private static string productName = "";
        private static int maxLogFileSizeKB = 0;
        private static int maxLogBufferLines = 100;

        public static void InitLogger(string productName, int maxLogFileSizeKB, int maxLogBufferLines, LogLevel minloglevel)
        {
            Logger.productName = productName;
            Logger.maxLogFileSizeKB = maxLogFileSizeKB;
            Logger.maxLogBufferLines = maxLogBufferLines;
            Logger.minLogLevel = minloglevel;

            try
            {
                FileInfo fi = new FileInfo(Path.Combine(Constants.LOG_DIR, Logger.productName + ".log"));
                // The file is deleted at start-up once its size in whole kilobytes reaches the
                // limit; for example 2,048,000 bytes is 2000 KB and is removed when the limit is
                // 2000.
                if (fi.Exists && fi.Length > 0 && fi.Length / 1024 >= maxLogFileSizeKB)
                {
                    fi.Delete();
                }
            }
            catch
            {
            }
        }

        public static LogLevel MinLogLevel
        {
            get { return minLogLevel; }
            set { minLogLevel = value; }
        }

        /// <summary>
        /// Drops entries below minLogLevel and formats the rest into fixed-width columns:
        /// timestamp, level padded to 6, module right-aligned to 32, method left-aligned to 32 and
        /// thread id padded to 3.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void Log(LogLevel level, object model, string method, string logline)
        {
            if (level >= minLogLevel)
            {
                string methodStr = method != null ? method.PadRight(32) : "";
                // A method name longer than 32 keeps its last 29 characters between two ellipses,
                // giving 35 characters; for example a 40-character name loses its first 11.
                if (methodStr.Length > 32)
                {
                    methodStr = "..." + methodStr.Substring(methodStr.Length - 29, 29) + "...";
                }

                string moduleStr = "";
                if (model != null)
                {
                    // A string is used as the module text directly; any other object contributes
                    // its type name.
                    if (model.GetType() == typeof(string))
                    {
                        moduleStr = ((string)model).PadLeft(32);
                    }
                    else
                    {
                        moduleStr = model.GetType().ToString().PadLeft(32);
                    }
                }
                else
                {
                    moduleStr = "".PadLeft(32);
                }

                if (moduleStr.Length > 32)
                {
                    // Unlike the method column, a long module name gets only a leading ellipsis
                    // and stays at 32 characters.
                    moduleStr = "..." + moduleStr.Substring(moduleStr.Length - 29, 29);
                }

                logBuffer.Add("[" + GenericMethods.GetUniversalDateTimeStamp(DateTime.Now) + "][" + level.ToString().PadRight(6) + "][" + moduleStr + "][" + methodStr + "][" + Thread.CurrentThread.ManagedThreadId.ToString().PadLeft(3) + "]: " + logline);

                if (logBuffer.Count >= maxLogBufferLines)
                {
                    FlushLog();
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void FlushLog()
        {
            if (maxLogFileSizeKB > 0)
            {
                try
                {
                    string filePath = Path.Combine(Constants.LOG_DIR, Logger.productName + ".log");
                    FileInfo fi = new FileInfo(filePath);
                    if (!fi.Exists)
                    {
                        System.IO.Directory.CreateDirectory(Constants.LOG_DIR);
                    }

                    using (System.IO.TextWriter logWriter = new System.IO.StreamWriter(filePath, true))
                    {
                        // The start banner and system diagnostic info are written once per
                        // process, ahead of the first buffered lines.
                        if (firstLogEntry)
                        {
                            logWriter.WriteLine("------------------------- Application Started -------------------------");
                            logWriter.WriteLine(GenericMethods.SystemDiagnosticInfo);
                            firstLogEntry = false;
                        }

                        logBuffer.ForEach(i => { logWriter.WriteLine(i); });
                        logWriter.Flush();
                        // The buffer is cleared only after all lines are written to the file; if
                        // writing fails, the lines remain for the next flush.
                        logBuffer.Clear();
                    }
                }
                catch
                {
                }
            }
            else
            {
                // With file output off the buffer is still emptied so it does not keep growing.
                logBuffer.Clear();
            }
        }
    }
}
