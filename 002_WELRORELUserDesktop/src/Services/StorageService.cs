/*
 * Maps each kind of application data to a file in a per-user folder under ApplicationData. The
 * folder is created whenever a path is computed. Recovery data lives in one "<guid>.recover" file
 * per session, and settings live in settings.yaml. Readers open the file directly, so a missing
 * file throws from StreamReader. Writers are AtomicStreamWriter instances, so the target changes
 * only after Commit and disposal.
 */
using System;
using System.IO;
using System.Linq;

namespace WELROREL.User.Desktop.Services
{
    /// <summary>
    /// Service to return StreamReaders and AtomicStreamWriters for data used by the application.
    /// </summary>
    public class StorageService
    {
        // This is the relative path from the current user's ApplicationData folder
        private const string ApplicationDataFolderName = "Example Lab\\User";
        // Extensions for app-recovery files
        private const string RecoveryExtension = ".recover";
        public StreamReader GetRecoveryDataReader(Guid recoverySession)
        {
            return new StreamReader(GetRecoveryFilePath(recoverySession));
        }

        public AtomicStreamWriter GetRecoveryDataWriter(Guid recoverySession)
        {
            return new AtomicStreamWriter(GetRecoveryFilePath(recoverySession));
        }

        public void DisposeRecoverySession(Guid recoverySession)
        {
            File.Delete(GetRecoveryFilePath(recoverySession));
        }

        /// <summary>
        /// Deletes only files whose extension equals ".recover" exactly, using a case-sensitive
        /// comparison. A file that fails to delete is skipped and the loop goes on.
        /// </summary>
        public void ClearRecoveryData()
        {
            string dataFolder = GetDataFolder();
            foreach (string file in Directory.GetFiles(dataFolder))
            {
                try
                {
                    if (Path.GetExtension(file) == RecoveryExtension)
                    {
                        File.Delete(file);
                    }
                }
                catch
                {
                    // Nothing we can do here anyway.
                }
            }
        }

        public StreamReader GetApplicationSettingsReader()
        {
            return new StreamReader(GetApplicationSettingsPath());
        }

        public AtomicStreamWriter GetApplicationSettingsWriter()
        {
            return new AtomicStreamWriter(GetApplicationSettingsPath());
        }

        private static string GetDataFolder()
        {
            string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ApplicationDataFolderName);
            // CreateDirectory does nothing if the folder already exists, so every path lookup also
            // makes sure the folder is there.
            Directory.CreateDirectory(dataFolder);
            return dataFolder;
        }

        private static string GetRecoveryFilePath(Guid recoverySession)
        {
            // D format gives the hyphenated 36-character form, the same one RecoveryService passes
            // on the restart command line.
            var fileName = $"{recoverySession:D}{RecoveryExtension}";
            return Path.Combine(GetDataFolder(), fileName);
        }

        private static string GetApplicationSettingsPath()
        {
            return Path.Combine(GetDataFolder(), "settings.yaml");
        }
    }
}
