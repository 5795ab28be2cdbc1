namespace InstallersCommonClasses
{
    /// <summary>
    /// Probe for whether the current process is running under the SYSTEM account (machine-wide
    /// context).
    /// </summary>
    public interface IInstallContextProbe
    {
        /// <summary>
        /// True when running as SYSTEM, the machine-wide context.
        /// </summary>
        bool IsSystemAccount { get; }
    }
}
