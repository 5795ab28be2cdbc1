/*
 * Logging contract built on message templates, with typed property values per call.
 * ForContext<TSource> returns a logger tied to a source type. Debug, Error, Information and
 * Warning each have overloads with no properties or up to three, and Error and Warning also accept
 * an exception. The set of overloads differs from level to level.
 */
using System;

namespace Spot.Sockets
{
    public interface ISpotSocketsLogger
    {
        ISpotSocketsLogger ForContext<TSource>();

        void Debug(string messageTemplate);
        void Debug<T>(string messageTemplate, T propertyValue);
        void Debug<T0, T1>(string messageTemplate, T0 propertyValue0, T1 propertyValue1);

        void Error(string messageTemplate);
        void Error(Exception exception, string messageTemplate);
        void Error<T>(string messageTemplate, T propertyValue);
        void Error<T>(Exception exception, string messageTemplate, T propertyValue);

        void Information(string messageTemplate);
        
        void Warning(string messageTemplate);
        void Warning<T>(string messageTemplate, T propertyValue);
        void Warning<T0, T1, T2>(string messageTemplate, T0 propertyValue0, T1 propertyValue1, T2 propertyValue2);
        void Warning(Exception exception, string messageTemplate);
        void Warning<T>(Exception exception, string messageTemplate, T propertyValue);
    }
}
