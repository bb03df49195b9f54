/*
 * Gives each recording a file path inside the shared PendingRecordingStore and removes old
 * recording folders. Path building and per-recording cleanup are handed to the store.
 * CleanupOrphanedFiles instead walks its own base folder, chosen at construction. That folder lies
 * under the app package's temporary folder when packaged, and under the user temp folder
 * otherwise.
 */
using System;
using System.IO;
using Windows.Storage;
using Gartetix.Core.Models.Recording;
using Gartetix.Services.Recording;
using Gartetix.Utilities;

namespace Gartetix.Services.Storage
{
    public class TempFileManager
    {
        /// <summary>
        /// This is the single process-wide instance; the private constructor prevents any other.
        /// </summary>
        public static TempFileManager Instance { get; } = new TempFileManager();

        private readonly string _tempBasePath;
        private readonly PendingRecordingStore _store = PendingRecordingStore.Shared;
        
        private TempFileManager()
        {
            // Create base temp directory in local app data
            _tempBasePath = StorePackageHelper.IsPackaged
                ? Path.Combine(ApplicationData.Current.TemporaryFolder.Path, "Gartetix", "recordings")
                : Path.Combine(Path.GetTempPath(), "Gartetix", "recordings");
            Logger.Info($"TempFileManager initialized: recordings in {_store.Root}");
        }

        public string CreateTempFile(string filename, string extension, string recordingId)
        {
            // This only builds a path in the store's directory for the recording; no file is
            // created here. For filename "audio" and extension "wav" the result ends in audio.wav.
            string tempFilePath = Path.Combine(GetRecordingDirectory(recordingId), $"{filename}.{extension}");
            Logger.Debug($"Created temp file: {tempFilePath}");
            return tempFilePath;
        }

        private string GetRecordingDirectory(string recordingId)
        {
            return _store.DirectoryFor(recordingId);
        }

        public void CleanupTempFilesForRecording(string recordingId)
        {
            _store.Remove(recordingId);
        }

        public void CleanupOrphanedFiles(int maxAgeHours = 24)
        {
            try
            {
                // A missing base folder means there is nothing to clean.
                if (!Directory.Exists(_tempBasePath)) return;

                // Uses local time to match DirectoryInfo.CreationTime. With the default of 24, any
                // folder created more than a day ago is removed, and 0 removes every folder
                // created before now.
                var cutoffTime = DateTime.Now.AddHours(-maxAgeHours);
                var directories = Directory.GetDirectories(_tempBasePath);

                foreach (var directory in directories)
                {
                    var dirInfo = new DirectoryInfo(directory);
                    
                    // Clean up directories older than cutoff time
                    if (dirInfo.CreationTime < cutoffTime)
                    {
                        // Each folder is deleted on its own, so one locked or failing folder does
                        // not stop the rest.
                        try
                        {
                            Directory.Delete(directory, true);
                            Logger.Info($"Cleaned up orphaned directory: {directory}");
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning($"Failed to delete orphaned directory {directory}: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and never thrown to the caller.
                Logger.Error(ex, "Failed to cleanup orphaned files");
            }
        }
    }
}
