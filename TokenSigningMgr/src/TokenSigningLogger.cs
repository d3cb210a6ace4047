/*
 * Routes WebSockets logging calls to one log4net logger named for this class. Each overload builds
 * its message with Fmt and logs it at the matching level. The type and func arguments are ignored.
 */
using System;
using System.Reflection;
using log4net;
using WebSockets.Common;

namespace TokenSigningMgr
{
    /**
     * Backend implementation of WebSockets.Common.IWebSocketLogger interface
     */
    internal class TokenSigningLogger : IWebSocketLogger
    {
        /// <summary>
        /// Static, so every instance of this class shares it.
        /// </summary>
        static private readonly ILog _LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().ReflectedType);

        private static string Fmt(string format, object[] args)
        {
            if (format == null) return string.Empty;
            // Without arguments the format is returned as is, so braces in it are not parsed.
            if (args == null || args.Length == 0) return format;
            // A malformed format falls back to plain joining: ("a {1}", ["b"]) throws
            // FormatException and yields "a {1} b".
            try { return string.Format(format, args); }
            catch (FormatException) { return format + " " + string.Join(" ", args); }
        }

        public void Information(Type type, string format, params object[] args)
        {
            _LOG.Info(Fmt(format, args));
        }

        public void Information(string func, string format, params object[] args)
        {
            _LOG.Info(Fmt(format, args));
        }
        // Library API: log the exceptional path
        public void Warning(Type type, string format, params object[] args)
        {
            _LOG.Warn(Fmt(format, args));
        }

        // Library API: log the exceptional path
        public void Error(Type type, string format, params object[] args)
        {
            _LOG.Error(Fmt(format, args));
        }

        // Library API: log the exceptional path
        public void Error(Type type, Exception exception)
        {
            // A null exception logs a placeholder instead of failing on ToString.
            _LOG.Error(exception == null ? "(null exception)" : exception.ToString());
        }
    }
}
