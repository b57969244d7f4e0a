/*
 * Writes diagnostic lines to MagentoLog.txt through TraceUtility only when the MAGEDEBUG setting
 * converts to true, read once on first use. Every write path ends in Write, which prefixes the
 * thread id and caller member name.
 */
using Realisable.Log;
using Realisable.Utils;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ObviNo.Connectors45.Magento
{
    internal static class TraceWriter
    {
        #region Private Structures

        private const String FILE_NAME = "MagentoLog.txt";
        private const String TRACE_FLAG = "MAGEDEBUG";
        private const String MESSAGE_FORMAT = "{0} - {1}";
        private static Boolean _trace;
        private static Boolean _initialized;
        #endregion

        #region Private Properties

        /// <summary>
        /// An absent setting leaves tracing off, and the value is not re-read if configuration
        /// changes later.
        /// </summary>
        private static Boolean Trace
        {
            get
            {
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
        #endregion

        public static void WriteException(Exception e)
        {
            Write(e.Message);
        }

        /// <summary>
        /// Formats values into message before delegating, so the logged member name is WriteError
        /// itself rather than its caller.
        /// </summary>
        public static void WriteError(String message, params object[] values)
        {
            WriteError(String.Format(message, values));
        }

        public static void WriteError(String message, [CallerMemberName]String memberName = "", [CallerFilePath]String sourceFilePath = "", [CallerLineNumber]Int32 sourceLineNumber = 0)
        {
            Write(String.Format("ERROR - {0}", message), memberName, sourceFilePath, sourceLineNumber);
        }

        public static void Write(String message, [CallerMemberName]String memberName = "", [CallerFilePath]String sourceFilePath = "", [CallerLineNumber]Int32 sourceLineNumber = 0)
        {
            if (Trace)
            {
                // Example: thread 7 calling from GetRegionByName logs "7 - GetRegionByName -
                // message".
                String formattedMessage = String.Format("{0} - {1} - {2}", Thread.CurrentThread.ManagedThreadId, memberName, message);
                Boolean debuggerAttached = Debugger.IsAttached;

                try
                {
                    // Any exception from the log write is swallowed, so tracing failures never
                    // reach the caller.
                    TraceUtility.WriteToTrace(FILE_NAME, formattedMessage);
                }
                catch { }
            }
        }
    }
}
