using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using Realisable.Log;
using Realisable.Utils;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// Traces go to MagentoLog.txt only when the MAGEDEBUG setting is present and converts to true.
    /// </summary>
    internal static class TraceWriter
    {
        private const string FILE_NAME = "MagentoLog.txt";

        private const string TRACE_FLAG = "MAGEDEBUG";

        private const string MESSAGE_FORMAT = "{0} - {1}";

        /// <summary>
        /// when true trace information is written.  When false trace information is not written
        /// Not a constant because it may need to change based on iMan configuration setting
        /// </summary>
        private static bool _trace = false;

        private static bool _initialized = false;

        /// <summary>
        /// The setting is read once per process; later changes to it are ignored until restart, and
        /// an absent setting leaves tracing off.
        /// </summary>
        private static bool Trace
        {
            get
            {
                // The check-then-set is unsynchronised, so two threads may both read the setting
                // the first time; both store the same value.
                if (!_initialized)
                {
                    if (ConfigurationUtil.HasConfigSetting(TRACE_FLAG))
                    {
                        _trace = Converter.ConvertTo<Boolean>(ConfigurationUtil.ConfigurationSetting(TRACE_FLAG));
                    }
                    _initialized = true;
                }
                return _trace;
            }
        }

        /// <summary>
        /// Writes an Exception message a trace file if the trace flag is true
        /// </summary>
        /// <param name="e">The exception to inspect</param>
        public static void WriteException(Exception e)
        {
            TraceWriter.Write(e.Message);
        }

        /// <summary>
        /// Using format, writes an error with arguments
        /// </summary>
        /// <param name="message"></param>
        /// <param name="values"></param>
        public static void WriteError(string message, params object[] values)
        {
            // The formatted text goes to the CallerMemberName overload, so the caller info
            // recorded is this method's, not the original caller's.
            TraceWriter.WriteError(string.Format(message, values));
        }

        /// <summary>
        /// Writes an error message to a trace file if the trace flag is true
        /// </summary>
        /// <param name="message">The message that should be written</param>
        /// <param name="memberName">The method or property name of the caller to the method</param>
        /// <param name="sourceFilePath">The full path of the source file that contains the caller</param>
        /// <param name="sourceLineNumber">The line number in the source file at which the method is called</param>
        public static void WriteError(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            Write(string.Format("ERROR - {0}", message), memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        /// Writes a message to a trace file if trace flag is true
        /// </summary>
        /// <param name="message">The message that should be written</param>
        /// <param name="memberName">The method or property name of the caller to the method</param>
        /// <param name="sourceFilePath">The full path of the source file that contains the caller</param>
        /// <param name="sourceLineNumber">The line number in the source file at which the method is called</param>
        public static void Write(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (TraceWriter.Trace)
            {
                // Each line has the thread id, source file, line number, member and message, so
                // interleaved threads can be told apart.
                var messageToTrace = string.Format("{0} ({1}) - {2} - {3} - {4}", Thread.CurrentThread.ManagedThreadId, sourceFilePath, sourceLineNumber, memberName, message);

                if (Debugger.IsAttached)
                {
                    Debug.WriteLine(messageToTrace);
                }

                // Any failure to write the file is swallowed so tracing never interrupts the
                // import or export.
                try
                {
                    TraceUtility.WriteToTrace(FILE_NAME, messageToTrace);
                }
                catch
                {
                }
            }
        }
    }
}
