/*
 * Writes debug lines to MagentoLog.txt only when the MAGEDEBUG configuration setting converts to
 * true. Each line is prefixed with the managed thread id, and is also sent to debug output while a
 * debugger is attached.
 */
using System.Threading;
using Realisable.Log;
using Realisable.Utils;
using System.Diagnostics;

namespace ObviNo.Connectors45.Magento
{
    internal static class TraceWriter
    {
        private const string FILE_NAME = "MagentoLog.txt";
        private const string TRACE_FLAG = "MAGEDEBUG";
        private const string MESSAGE_FORMAT = "{0} - {1}";
        private static bool _trace;
        private static bool _initialized;

        private static bool Trace
        {
            get
            {
                // The setting is read on first use and then kept for the whole process, so later
                // changes to the configuration are not seen. If the setting is absent, tracing
                // stays off.
                if (!_initialized)
                {
                    if (ConfigurationUtil.HasConfigSetting(TRACE_FLAG))
                    {
                        _trace = Converter.ConvertTo<bool>(ConfigurationUtil.ConfigurationSetting(TRACE_FLAG));
                    }
                    _initialized = true;
                }

                return _trace;
            }
        }

        public static void WriteError(string message, params object[] values)
        {
            // The message is formatted before the trace flag is checked, so the formatting runs
            // even when tracing is off.
            TraceWriter.WriteError(string.Format(message, values));
        }

        public static void WriteError(string message)
        {
            // Every error line passes through Write, so errors are recorded only when tracing is
            // on.
            TraceWriter.Write(string.Format("ERROR - {0}", message));
        }

        public static void Write(string message, params object[] values)
        {
            TraceWriter.Write(string.Format(message, values));
        }

        public static void Write(string message)
        {
            if (Trace)
            {
                message = Thread.CurrentThread.ManagedThreadId + " - " + message;
                if (Debugger.IsAttached)
                    Debug.WriteLine(message);
                try
                {
                    // Any failure writing the file is caught and ignored, so tracing does not stop
                    // the caller.
                    TraceUtility.WriteToTrace(FILE_NAME, message);
                }
                catch
                {
                }
            }
        }
    }
}
