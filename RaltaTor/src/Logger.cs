using System;
using System.IO;
using System.Text;
using System.Threading;

namespace RaltaTor
{
    /// <summary>
    /// Class to handle logging of events in Pearl Camera MTR Windows Client
    /// </summary>
    public class Logger
    {
        #region FIELDS

        private static StreamWriter _log = null;
        private static StreamWriter _logUCConnect = null;
        private static readonly object _logLock = new object();
        private static readonly object _logUCConnectLock = new object();
        /// <summary>
        /// 10 * 1024 * 1024 = 10,485,760 bytes; the check happens before each write, so a file can
        /// pass this by up to one message.
        /// </summary>
        private const long MaxFileSizeBytes = 10 * 1024 * 1024; // 10 MB
        private const int MaxFileCount = 3;                     // keep RaltaTor.log, .1.log, .2.log
        private const int OpenRetryAttempts = 5;
        private const int OpenRetryDelayMs = 100;

        #endregion

        #region METHODS

        /// <summary>
        /// Write a message to our log file in the temp folder
        /// </summary>
        /// <param name="message"></param>
        public static void Log(string message)
        {
            lock (_logLock)
            {
                try
                {
                    // The writer is reopened on every call when null, so a failed open is retried
                    // by the next message.
                    _log = GetRotatingWriter(_log, "RaltaTor.log");
                    if (_log == null) return;

                    // The timestamp is padded to 30 columns so messages line up.
                    string outMessage = DateTime.Now.ToString().PadRight(30, ' ') + message;
                    _log.WriteLine(outMessage);
                    _log.Flush();
                }
                catch (Exception ex)
                {
                    // Drop / dispose on persistent failure.  Subsequent calls will retry the open.
                    SafeCloseWriter(ref _log);
                }
            }
        }

        /// <summary>
        /// Write the message and exception stack trace to our log file in the temp directory
        /// </summary>
        /// <param name="ex"></param>
        public static void Log(Exception ex, bool IsDalviVelAppLog = false)
        {
            try
            {
                if (ex == null)
                    return;
                if (IsDalviVelAppLog)
                {
                    LogUCConnect("Exception Message:" + ex.Message);
                    LogUCConnect("Exception StackTrace:" + ex.StackTrace);
                }
                else
                {
                    Log("Exception Message:" + ex.Message);
                    Log("Exception StackTrace:" + ex.StackTrace);
                }
                // Each inner exception is logged after its outer one, recursing down the chain.
                if (ex.InnerException != null)
                    Log(ex.InnerException, IsDalviVelAppLog);
            }
            catch (Exception ex_in) { }
        }

        /// <summary>
        /// Write a message to our log file in the temp folder
        /// </summary>
        /// <param name="message"></param>
        public static void LogUCConnect(string message)
        {
            lock (_logUCConnectLock)
            {
                try
                {
                    _logUCConnect = GetRotatingWriter(_logUCConnect, "DalviVel.log");
                    if (_logUCConnect == null) return;

                    string outMessage = DateTime.Now.ToString().PadRight(30, ' ') + message;
                    _logUCConnect.WriteLine(outMessage);
                    _logUCConnect.Flush();
                }
                catch (Exception ex)
                {
                    SafeCloseWriter(ref _logUCConnect);
                }
            }
        }

        /// <summary>
        /// Ensures the current writer is pointing at a non-rotated log file. Opens it if needed,
        /// and rotates if the on-disk size has crossed the threshold.
        /// </summary>
        private static StreamWriter GetRotatingWriter(StreamWriter current, string baseFileName)
        {
            string path;
            // The file name is resolved on every call, so a deleted temp folder is recreated.
            try { path = FileStorage.GetTempFilePath(baseFileName); }
            catch (Exception ex) { return null; }

            // Open if not already open.
            if (current == null)
            {
                current = OpenLogWriter(path, append: true);
                if (current == null) return null;
            }

            // Check current size before writing. If we're past the threshold, rotate first.
            long currentSize;
            try
            {
                var fi = new FileInfo(path);
                currentSize = fi.Exists ? fi.Length : 0L;
            }
            catch { return current; } // can't stat; just keep going with what we have

            // Rotation closes the writer first, because File.Move fails on a file this process
            // still holds open.
            if (currentSize >= MaxFileSizeBytes)
            {
                SafeCloseWriter(ref current);
                try { RotateFiles(baseFileName); }
                catch (Exception exec) { }
                current = OpenLogWriter(path, append: true);
            }

            return current;
        }

        /// <summary>
        /// Opens a StreamWriter with FileShare.ReadWrite so external tools (and the file watcher)
        /// can read the file while we hold it open.  Retries briefly if a transient lock is hit.
        /// </summary>
        private static StreamWriter OpenLogWriter(string path, bool append)
        {
            FileMode mode = append ? FileMode.Append : FileMode.Create;
            // Only IOException is retried; up to 5 attempts with 100 ms between them, about 0.5 s
            // at most, then null.
            for (int attempt = 1; attempt <= OpenRetryAttempts; attempt++)
            {
                try
                {
                    var fs = new FileStream(
                        path: path,
                        mode: mode,
                        access: FileAccess.Write,
                        share: FileShare.ReadWrite | FileShare.Delete,
                        bufferSize: 4096,
                        options: FileOptions.None);
                    return new StreamWriter(fs, Encoding.UTF8);
                }
                catch (IOException ioex)
                {
                    // File is locked by someone else (transient).  Give it a moment and retry.
                    System.Threading.Thread.Sleep(OpenRetryDelayMs);
                    continue;
                }
                catch (UnauthorizedAccessException uaex)
                {
                   // Access denial will not clear by waiting, so it returns at once.
                   return null;
                }
                catch (Exception ex)
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Closes and disposes the writer, swallowing any errors. Used for rotation, shutdown
        /// flushes, and to recover from persistent failures.
        /// </summary>
        private static void SafeCloseWriter(ref StreamWriter writer)
        {
            if (writer == null) return;
            try
            {
                writer.Flush();
                writer.Dispose();
            }
            catch (Exception ex) { }
            finally { writer = null; }
        }

        /// <summary>
        /// Renames existing log files: RaltaTor.log -> RaltaTor.1.log, then deletes any log file
        /// whose index lands at or past MaxFileCount, touching only the expected file names.
        /// </summary>
        private static void RotateFiles(string baseFileName)
        {
            string dir = FileStorage.GetTempFilePath();
            string nameWithoutExt = Path.GetFileNameWithoutExtension(baseFileName);
            string ext = Path.GetExtension(baseFileName);

            string RotatedPath(int index) =>
                System.IO.Path.Combine(dir, $"{nameWithoutExt}.{index}{ext}");

            // Drop the oldest file outright.
            var oldest = RotatedPath(MaxFileCount - 1);
            if (File.Exists(oldest))
                File.Delete(oldest);

            // Shift existing files up by one index. Walk down so we never overwrite a file we
            // still need (e.g. don't move .1.log onto .2.log while .2.log is still on disk).
            for (int i = MaxFileCount - 2; i >= 1; i--)
            {
                var src = RotatedPath(i);
                var dst = RotatedPath(i + 1);
                if (File.Exists(src))
                    File.Move(src, dst); // overwrites are NOT allowed; the descending loop avoids ever hitting an existing target
            }

            // Move the current log file out of the way.
            var current = Path.Combine(dir, baseFileName);
            // After rotation the base name is free, so the next open creates a new empty file.
            var newest = RotatedPath(1);
            if (File.Exists(current))
                File.Move(current, newest);
        }

        #endregion
    }
}
