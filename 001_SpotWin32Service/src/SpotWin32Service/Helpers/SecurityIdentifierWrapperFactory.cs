/*
 * Wraps SecurityIdentifier behind an interface, with a factory that builds one from SID text, so
 * well-known-SID checks can be replaced.
 */
using System.Security.Principal;

namespace SpotWin32Service.Helpers
{
    public interface ISecurityIdentifierWrapper
    {
        bool IsWellKnown(WellKnownSidType type);
    }

    public interface ISecurityIdentifierWrapperFactory
    {
        /// <summary>
        /// Throws when the text is not a SID.
        /// </summary>
        ISecurityIdentifierWrapper Create(string sid);
    }

    public class SecurityIdentifierWrapper : ISecurityIdentifierWrapper
    {
        private readonly SecurityIdentifier _sid;

        public SecurityIdentifierWrapper(string sid)
        {
            // Parsing happens here, so bad text throws from Create, before IsWellKnown can be
            // called.
            _sid = new SecurityIdentifier(sid);
        }

        public bool IsWellKnown(WellKnownSidType type) => _sid.IsWellKnown(type);
    }

    public class SecurityIdentifierWrapperFactory : ISecurityIdentifierWrapperFactory
    {
        public ISecurityIdentifierWrapper Create(string sid) => new SecurityIdentifierWrapper(sid);
    }
}
