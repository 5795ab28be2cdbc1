/*
 * Creates a new FormWrapper, each with its own form, on every call.
 */
namespace KioskStarter
{
    public class FormWrapperFactory : IFormWrapperFactory
    {
        public IFormWrapper Create()
        {
            return new FormWrapper();
        }
    }
}
