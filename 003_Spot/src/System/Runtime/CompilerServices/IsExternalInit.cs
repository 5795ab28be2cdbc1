/*
 * Declares the marker type that C# init-only setters and records require on frameworks whose base
 * library lacks it.
 */
namespace System.Runtime.CompilerServices
{
    public class IsExternalInit
    {
    }
}
