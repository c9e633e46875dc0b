using System;
using System.IO;

namespace RaltaTor
{
    /// <summary>
    /// Wrapper for FileSystemWatcher to monitor the contents of supportedConfigurationsChanged file
    /// </summary>
    public class FileWatcher
    {
        #region FIELDS

        private string filePath;
        private FileSystemWatcher watcher;
        public event EventHandler<FileChangedEventArgs> FileChanged;

        #endregion

        #region CONSTRUCTOR

        public FileWatcher(string path)
        {
            filePath = path;
            watcher = new FileSystemWatcher();
            // Path.GetDirectoryName and the FileSystemWatcher.Path setter throw on an empty or
            // invalid path, so the constructor fails before StartWatching can check it.
            watcher.Path = Path.GetDirectoryName(filePath);
            watcher.Filter = Path.GetFileName(filePath);
            // Only LastWrite is watched, so Changed fires on writes and a rename onto this name is
            // not reported.
            watcher.NotifyFilter = NotifyFilters.LastWrite;
            watcher.Changed += OnFileChanged;
            watcher.Deleted += Watcher_Deleted;
            watcher.Error += Watcher_Error;
        }

        private void Watcher_Deleted(object sender, FileSystemEventArgs e)
        {
            Logger.Log("FileDeleted:" + e.FullPath);
        }

        private void Watcher_Error(object sender, ErrorEventArgs e)
        {
            Logger.Log(e.GetException());
        }

        #endregion

        #region METHODS

        /// <summary>
        /// Stat watching a file for changes
        /// </summary>
        public void StartWatching()
        {
            // We can't watch something that doesn't exist, or that we specified as a whitespace filepath
            if (String.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return;

            // One save can raise several Changed events, so handlers may run more than once per
            // edit.
            watcher.EnableRaisingEvents = true;
            Logger.Log("Started watching file: " + filePath);
        }

        /// <summary>
        /// Stop watching the file for changes
        /// </summary>
        public void StopWatching()
        {
            watcher.EnableRaisingEvents = false;
            Logger.Log("Stopped watching file: " + filePath);
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            if (e.ChangeType == WatcherChangeTypes.Changed)
            {
                // Raised on a thread-pool thread; subscribers must marshal to the UI themselves.
                FileChanged?.Invoke(this, new FileChangedEventArgs(filePath));
            }
        }

        #endregion
    }
}
