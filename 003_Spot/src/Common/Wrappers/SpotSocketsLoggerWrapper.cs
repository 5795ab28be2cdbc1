/*
 * Adapts the socket library's ISpotSocketsLogger to Serilog, passing each level and overload
 * straight to a wrapped Serilog logger. The public constructor captures Serilog.Log.Logger as it
 * is when the wrapper is built, so the global logger must be configured first; replacing it later
 * does not reach existing wrappers. ForContext builds a new wrapper around a child logger, so each
 * wrapper comes from the global logger through zero or more context steps.
 */
using Spot.Sockets;
using System;

namespace Spot.Common.Wrappers
{
    /// <summary>
    /// Passes the socket library's log calls on to Serilog.
    /// </summary>
    public class SpotSocketsLoggerWrapper : ISpotSocketsLogger
    {
        private readonly Serilog.ILogger _logger;

        public SpotSocketsLoggerWrapper() : this(Serilog.Log.Logger)
        {
        }

        /// <summary>
        /// Reachable only through the public constructor and ForContext.
        /// </summary>
        private SpotSocketsLoggerWrapper(Serilog.ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The current wrapper is left unchanged; Serilog's ForContext&lt;TSource&gt; adds a
        /// SourceContext property naming TSource to every event the child writes.
        /// </summary>
        public ISpotSocketsLogger ForContext<TSource>()
        {
            return new SpotSocketsLoggerWrapper(_logger.ForContext<TSource>());
        }

        /// <summary>
        /// The generic overloads map onto Serilog's typed overloads, so property values are not
        /// packed into an object array.
        /// </summary>
        public void Debug(string messageTemplate) => _logger.Debug(messageTemplate);
        public void Debug<T>(string messageTemplate, T propertyValue) => _logger.Debug(messageTemplate, propertyValue);
        public void Debug<T0, T1>(string messageTemplate, T0 propertyValue0, T1 propertyValue1) => _logger.Debug(messageTemplate, propertyValue0, propertyValue1);

        public void Error(string messageTemplate) => _logger.Error(messageTemplate);
        public void Error(Exception exception, string messageTemplate) => _logger.Error(exception, messageTemplate);
        public void Error<T>(string messageTemplate, T propertyValue) => _logger.Error(messageTemplate, propertyValue);
        public void Error<T>(Exception exception, string messageTemplate, T propertyValue) => _logger.Error(exception, messageTemplate, propertyValue);

        public void Information(string messageTemplate) => _logger.Information(messageTemplate);

        public void Warning(string messageTemplate) => _logger.Warning(messageTemplate);
        public void Warning<T>(string messageTemplate, T propertyValue) => _logger.Warning(messageTemplate, propertyValue);
        public void Warning<T0, T1, T2>(string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2) => _logger.Warning(messageTemplate, propertyValue0, propertyValue1, propertyValue2);
        public void Warning(Exception exception, string messageTemplate) => _logger.Warning(exception, messageTemplate);
        public void Warning<T>(Exception exception, string messageTemplate, T propertyValue) => _logger.Warning(exception, messageTemplate, propertyValue);
    }
}
