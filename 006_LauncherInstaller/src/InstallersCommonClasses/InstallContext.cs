using System.Security.Principal;

namespace InstallersCommonClasses
{
    /// <summary>
    /// Who runs the installer: SYSTEM (a deployment tool, with no user session) is the machine
    /// context, anyone else is interactive.
    /// </summary>
    public class InstallContext
    {
        public InstallContextKind Kind { get; }

        private InstallContext(InstallContextKind kind)
        {
            Kind = kind;
        }

        public static InstallContext Detect()
        {
            return Detect(new InstallContextProbe());
        }

        public static InstallContext Detect(IInstallContextProbe probe)
        {
            return new InstallContext(probe.IsSystemAccount ? InstallContextKind.Machine : InstallContextKind.Interactive);
        }

        private class InstallContextProbe : IInstallContextProbe
        {
            public bool IsSystemAccount
            {
                get
                {
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    {
                        return identity.IsSystem;
                    }
                }
            }
        }
    }
}
