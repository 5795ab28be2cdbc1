/*
 * Contract for running a function or action with retries. Each method takes a retry count, a delay
 * between tries and the exception types that should trigger another try. Each returns a Task.
 */
using System;
using System.Threading.Tasks;

namespace Spot.Common
{
    public interface IUtils
    {
        Task<T> InsistentAction<T>(Func<T> action, int numberOfRetries, int delayOnRetry, params Type[] ExceptionTypesToRetry);

        Task InsistentVoidAction(Action action, int numberOfRetries, int delayOnRetry, params Type[] ExceptionTypesToRetry);

        Task<bool> InsistentBoolAction(Func<bool> action, int numberOfRetries, int delayOnRetry, params Type[] ExceptionTypesToRetry);
    }
}
