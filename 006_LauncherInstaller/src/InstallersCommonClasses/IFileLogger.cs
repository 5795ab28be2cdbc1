/*
 * Lets installer code log through any file logger.
 */
namespace InstallersCommonClasses
{
    public interface IFileLogger
    {
        /// <summary>
        /// The error flag marks the entry as a failure rather than a normal message.
        /// </summary>
        void WriteLog(string message, bool error);
    }
}
