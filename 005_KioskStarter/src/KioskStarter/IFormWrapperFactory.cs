/*
 * Supplies IFormWrapper instances, so callers obtain forms through a factory they can replace.
 */
namespace KioskStarter;

public interface IFormWrapperFactory
{
    IFormWrapper Create();
}
