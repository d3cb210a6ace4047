/*
 * Routes the WebSocket library's logging calls to one log4net logger. Each method formats through
 * Fmt and writes at the matching level, ignoring the Type and func arguments, so all entries
 * appear under TSLogger's logger.
 */
using System;
using log4net;
using System.Reflection;
using WebSockets.Common;

namespace TokenSigning.Common
{
    class TSLogger : IWebSocketLogger
    {
        private static readonly ILog _LOG = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().ReflectedType);

        // Formats with the given args; a malformed format (e.g. a literal "{") falls back
        // to the raw text plus the args instead of throwing inside the logger.
        private static string Fmt(string format, object[] args)
        {
            if (format == null)
                return string.Empty;
            // No args means no formatting, so braces in a plain message stay as written.
            if (args == null || args.Length == 0)
                return format;
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                // Example: format "x {" with args 1 and 2 gives "x { 1 2".
                return format + " " + string.Join(" ", args);
            }
        }

        public void Information(Type type, string format, params object[] args)
        {
            _LOG.Info(Fmt(format, args));
        }

        public void Information(string func, string format, params object[] args)
        {
            _LOG.Info(Fmt(format, args));
        }

        public void Warning(Type type, string format, params object[] args)
        {
            _LOG.Warn(Fmt(format, args));
        }

        public void Error(Type type, string format, params object[] args)
        {
            _LOG.Error(Fmt(format, args));
        }

        public void Error(Type type, Exception exception)
        {
            // Null exception logs a placeholder.
            _LOG.Error(exception == null ? "(null exception)" : exception.ToString());
        }
    }
}
