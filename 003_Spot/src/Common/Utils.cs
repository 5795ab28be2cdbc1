/*
 * Retries an action with a fixed delay between tries, retrying only exceptions of the listed types
 * or their subclasses. InsistentVoidAction reuses the generic loop, and InsistentBoolAction also
 * retries when the action returns false.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Spot.Common
{
    /// <summary>
    /// numberOfRetries counts every try, the first included.
    /// </summary>
    public class Utils : IUtils
    {
        public async Task<T> InsistentAction<T>(Func<T> action, int numberOfRetries, int delayOnRetry, params Type[] ExceptionTypesToRetry)
        {
            // The loop has no bound of its own. It ends by returning, or by an exception the
            // filter lets through: one raised on the last try, or one of an unlisted type.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return action();
                }
                catch (Exception ex) when (attempt < numberOfRetries && IsListed(ex, ExceptionTypesToRetry))
                {
                    await Task.Delay(delayOnRetry);
                }
            }
        }

        public Task InsistentVoidAction(Action action, int numberOfRetries, int delayOnRetry, params Type[] ExceptionTypesToRetry)
        {
            return InsistentAction<object>(() => { action(); return null; }, numberOfRetries, delayOnRetry, ExceptionTypesToRetry);
        }

        /// <summary>
        /// Tries until the action returns true; false once the tries are used up.
        /// </summary>
        public async Task<bool> InsistentBoolAction(Func<bool> action, int numberOfRetries, int delayOnRetry, params Type[] ExceptionTypesToRetry)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (action())
                    {
                        return true;
                    }
                }
                catch (Exception ex) when (attempt < numberOfRetries && IsListed(ex, ExceptionTypesToRetry))
                {
                }

                // With 0 or 1 tries the action still runs once. With 3 tries, an action returning
                // false, false, true gives true after two delays. False three times gives false
                // after two delays, with no wait after the last try.
                if (attempt >= numberOfRetries)
                {
                    return false;
                }
                await Task.Delay(delayOnRetry);
            }
        }

        private static bool IsListed(Exception exception, Type[] exceptionTypes)
        {
            return exceptionTypes.Any(type => type.IsInstanceOfType(exception));
        }
    }
}
