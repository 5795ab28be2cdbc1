using InstallersCommonClasses;
using System;

namespace PackageInstaller.Functions
{
    internal class ExtractPackage
    {
        /// <summary>A distinct namespace for .NET Core EmbeddedFileProvider purposes.</summary>
        private const string ResourcesNamespace = "PackageInstaller.Files";

        /// <summary>
        /// Writes the bundled MSIX package to <paramref name="targetFilePath"/> without installing it.
        /// </summary>
        /// <param name="targetFilePath">Absolute path the MSIX should be written to.</param>
        /// <returns>0 on success, non-zero on failure.</returns>
        public int Extract(string targetFilePath)
        {
            // A blank or whitespace-only path is rejected before any resource is opened, so the
            // caller gets exit code 1 and no file is written.
            if (string.IsNullOrWhiteSpace(targetFilePath))
            {
                Program.Log.WriteLog("Extract failed: no target path provided.", error: true);
                return 1;
            }

            try
            {
                EmbeddedFiles embeddedFiles = new EmbeddedFiles(ResourcesNamespace, Program.Log);
                embeddedFiles.CopyEmbeddedFileToFile(EmbeddedFiles.PACKAGE_FILE_NAME, targetFilePath);
                Program.Log.WriteLog($"Extracted bundled package to {targetFilePath}");

                return 0;
            }
            catch (Exception e)
            {
                // Every failure is logged and mapped to exit code 1 rather than thrown, because
                // the caller reads only the exit code.
                Program.Log.WriteLog($"Extract failed, error message: {e.Message}", error: true);
                Program.Log.WriteLog($"Full Stacktrace: {e.StackTrace}", error: true);
                return 1;
            }
        }
    }
}
