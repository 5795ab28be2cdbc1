using System.IO;

namespace SpotWin32Service.Users
{
    /// <summary>
    /// Folder permissions.
    /// </summary>
    public interface IAccessControl
    {
        void AllowFullControl(DirectoryInfo dir);
    }
}
