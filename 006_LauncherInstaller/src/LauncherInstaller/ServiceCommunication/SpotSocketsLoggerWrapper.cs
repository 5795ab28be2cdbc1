/*
 * Adapts the socket library's logger interface onto an IFileLogger. Only the Error overloads write
 * anything, always as error entries and using the message template text alone. Debug, Information
 * and Warning calls are discarded.
 */
using InstallersCommonClasses;
using Spot.Sockets;
using System;

namespace LauncherInstaller.ServiceCommunication
{
    public class SpotSocketsLoggerWrapper : ISpotSocketsLogger
    {
        private readonly IFileLogger _logger;

        /// <summary>
        /// This constructor leaves _logger null, so no Error call has a logger to write to.
        /// </summary>
        public SpotSocketsLoggerWrapper()
        {
        }

        public SpotSocketsLoggerWrapper(IFileLogger logger)
        {
            _logger = logger;
        }

        public void Debug(string messageTemplate)
        {

        }

        public void Debug<T>(string messageTemplate, T propertyValue)
        {

        }

        public void Debug<T0, T1>(string messageTemplate, T0 propertyValue0, T1 propertyValue1)
        {

        }

        public void Error(string messageTemplate)
        {
            _logger.WriteLog(messageTemplate, true);
        }

        public void Error(Exception exception, string messageTemplate)
        {
            // The exception is not recorded, so only the template text reaches the log, with its
            // placeholders unfilled.
            _logger.WriteLog(messageTemplate, true);
        }

        public void Error<T>(string messageTemplate, T propertyValue)
        {
            // The property value is dropped, and the raw template is written as is.
            _logger.WriteLog(messageTemplate, true);
        }

        public void Error<T>(Exception exception, string messageTemplate, T propertyValue)
        {
            _logger.WriteLog(messageTemplate, true);
        }

        public ISpotSocketsLogger ForContext<TSource>()
        {
            // The source type is ignored, and the new wrapper shares the same file logger.
            return new SpotSocketsLoggerWrapper(_logger);
        }

        public void Information(string messageTemplate)
        {

        }

        public void Warning(string messageTemplate)
        {

        }

        public void Warning<T>(string messageTemplate, T propertyValue)
        {

        }

        public void Warning<T0, T1, T2>(string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2)
        {

        }

        public void Warning(Exception exception, string messageTemplate)
        {

        }

        public void Warning<T>(Exception exception, string messageTemplate, T propertyValue)
        {

        }
    }
}
