/*
 * Wraps a protocol error and passes its name, message and recoverability through unchanged. It
 * adds only ConditionallyLogTo, which picks the log level from IsRecoverable and writes "Name:
 * Message".
 */
using log4net;
using log4net.Util;

namespace NewRelic.ServerMonitor.Core.ProtocolErrors
{
    /// <summary>
    /// Logs a protocol error at Error when it is not recoverable, else at Warn.
    /// </summary>
    public class Log4NetProtocolErrorLoggingDecorator : IProtocolError
    {
        private readonly IProtocolError _error;

        public Log4NetProtocolErrorLoggingDecorator(IProtocolError error)
        {
            _error = error;
        }

        public string Name { get { return _error.Name; } }
        public string Message { get { return _error.Message; } }

        public bool IsRecoverable()
        {
            return _error.IsRecoverable();
        }

        public void ConditionallyLogTo(ILog log)
        {
            // The text is passed as a lambda and formatted from the wrapped error's Name and
            // Message.
            if (IsRecoverable())
                log.WarnExt(() => string.Format("{0}: {1}", Name, Message));
            else
                log.ErrorExt(() => string.Format("{0}: {1}", Name, Message));
        }
    }
}
