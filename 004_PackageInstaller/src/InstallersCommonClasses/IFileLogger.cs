/*
 * Declares one logging call that takes a message and an error flag.
 */
namespace InstallersCommonClasses
{
    public interface IFileLogger
    {
        void WriteLog(string message, bool error);
    }
}
