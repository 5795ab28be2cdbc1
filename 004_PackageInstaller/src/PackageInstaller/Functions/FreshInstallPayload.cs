namespace PackageInstaller.Functions
{
    /// <summary>
    /// The content of the FreshInstall marker the launcher reads on its first start, in the
    /// "name?value" form of its appValues file.
    /// </summary>
    internal static class FreshInstallPayload
    {
        public static string Create(bool noOnboarding)
        {
            return $"noOnboarding?{noOnboarding}";
        }
    }
}
