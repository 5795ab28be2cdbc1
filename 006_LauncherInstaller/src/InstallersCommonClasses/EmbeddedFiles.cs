/*
 * Extracts resources embedded in the executing assembly to disk; each resource is named as the
 * configured namespace, a dot and the file name. Files go to the installer temp folder when no
 * path is given, or else to the chosen folder. Folders and files are created through
 * FileSystemPermissions, so targets under ProgramData get Users modify access. The removal helpers
 * delete from the temp folder and only log their failures.
 */
using System;
using System.IO;
using System.Reflection;

namespace InstallersCommonClasses
{
    internal class EmbeddedFiles
    {
        public static readonly string PACKAGE_FILE_NAME = "LauncherReceiver_x64.msix";
        public static readonly string HOME_BUTTON_FILE_NAME = "LauncherHomeButton.exe";
        public static readonly string TOAST_NOTIFICATION_FILE_NAME = "LauncherToastNotification.exe";

        private string? _resourcesNamespace;
        private readonly Logs _log;

        /// <summary>
        /// Reading throws when the namespace is null or empty, so a bad constructor argument shows
        /// up only at the first copy or path lookup.
        /// </summary>
        private string ResourcesNamespace
        {
            get
            {
                if (string.IsNullOrEmpty(_resourcesNamespace))
                {
                    throw new Exception("ResourcesNamespace must have a valid string");
                }

                return _resourcesNamespace;
            }
            set => _resourcesNamespace = value;
        }

        public EmbeddedFiles(string resourcesNamespace, Logs log)
        {
            ResourcesNamespace = resourcesNamespace;
            _log = log;
        }

        public void CopyEmbeddedFile(string fileName)
        {
            // An empty path sends the file to the installer temp folder.
            CopyEmbeddedFile(fileName, "");
        }

        public void CopyEmbeddedFile(string fileName, string path)
        {
            // For example, namespace "X.Resources" and file "a.exe" look up the resource
            // "X.Resources.a.exe".
            CopyEmbeddedResource(ResourcesNamespace + "." + fileName, fileName, path);
        }

        public void CopyEmbeddedResource(string resourceName, string fileName, string path = "")
        {
            using (Stream? resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // A missing or empty resource is skipped silently here, unlike in
                // CopyEmbeddedFileToFile, which throws.
                if (resourceStream == null || resourceStream.Length == 0)
                {
                    return;
                }

                if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
                {
                    FileSystemPermissions.CreateDirectory(path);
                }

                // CreateFile recreates the target empty before copying, so an existing file is
                // overwritten.
                using var outputStream = FileSystemPermissions.CreateFile(string.IsNullOrEmpty(path) ? Path.Combine(InstallerPaths.GetInstallerTempPath(), fileName) : Path.Combine(path, fileName));

                resourceStream.CopyTo(outputStream);
            }
        }

        /// <summary>
        /// Copies to an exact file path rather than a folder plus name, and throws
        /// FileNotFoundException when the resource is missing or empty.
        /// </summary>
        public void CopyEmbeddedFileToFile(string fileName, string targetFilePath)
        {
            string resourceName = ResourcesNamespace + "." + fileName;
            using Stream? resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (resourceStream == null || resourceStream.Length == 0)
            {
                throw new FileNotFoundException("Embedded resource not found or empty: " + resourceName);
            }

            string? directory = Path.GetDirectoryName(targetFilePath);
            // GetDirectoryName gives an empty string for a bare file name, and then no folder is
            // created.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                FileSystemPermissions.CreateDirectory(directory);
            }

            using var outputStream = FileSystemPermissions.CreateFile(targetFilePath);
            resourceStream.CopyTo(outputStream);
        }

        /// <summary>
        /// Deletes the file from the installer temp folder if it exists; errors are logged, never
        /// thrown.
        /// </summary>
        public void RemoveEmbeddedFile(string fileName)
        {
            try
            {
                string filePath = Path.Combine(InstallerPaths.GetInstallerTempPath(), fileName);
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                _log.WriteLog("RemoveEmbeddedFile " + fileName + " failed, error message: " + ex.Message, true);
                _log.WriteLog("Full Stacktrace: " + ex.StackTrace, true);
            }
        }

        /// <summary>
        /// The path is relative to the installer temp folder and is deleted recursively.
        /// </summary>
        public void RemoveEmbeddedFolder(string path)
        {
            try
            {
                string filePath = Path.Combine(InstallerPaths.GetInstallerTempPath(), path);
                if (Directory.Exists(filePath))
                {
                    Directory.Delete(filePath, true);
                }
            }
            catch (Exception ex)
            {
                _log.WriteLog("RemoveEmbeddedFolder " + path + " failed, error message: " + ex.Message, true);
                _log.WriteLog("Full Stacktrace: " + ex.StackTrace, true);
            }
        }
    }
}
