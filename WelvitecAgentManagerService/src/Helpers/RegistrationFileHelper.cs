using Microsoft.Extensions.Logging;

namespace Welvitec.AgentManager.Service.Helpers;

/// <summary>
/// Helper class for safely reading registration files with retry logic to handle file locking issues.
/// </summary>
public static class RegistrationFileHelper
{
    private const int FileAccessMaxRetries = 5;
    private const int FileAccessRetryDelayMs = 100;

    /// <summary>
    /// Reads file contents with retry logic to handle transient file locking from concurrent writers.
    /// Uses retry with a fixed delay to give external processes time to release the file.
    /// </summary>
    /// <param name="path">Path to the file to read.</param>
    /// <param name="logger">Logger for diagnostic messages.</param>
    /// <param name="contextInfo">Additional context for logging (e.g., serial number).</param>
    /// <returns>Array of lines from the file, or null if the file cannot be read after retries.</returns>
    public static string[]? ReadLinesWithRetry(string path, ILogger logger, string contextInfo = "")
    {
        // With 5 attempts and a 100 ms delay, the worst case waits about 400 ms, with four sleeps
        // before the last try.
        for (int attempt = 1; attempt <= FileAccessMaxRetries; attempt++)
        {
            try
            {
                var result = File.ReadAllLines(path);
                logger.LogTrace("Successfully read {path} for {context} on attempt {attempt}", path, contextInfo, attempt);
                return result;
            }
            catch (IOException ex) when (attempt < FileAccessMaxRetries)
            {
                logger.LogDebug("File {path} for {context} is locked (attempt {attempt}/{max}). Retrying in {delay}ms... Error: {error}",
                    path, contextInfo, attempt, FileAccessMaxRetries, FileAccessRetryDelayMs, ex.Message);
                Thread.Sleep(FileAccessRetryDelayMs);
                continue;
            }
            catch (IOException ex) when (attempt == FileAccessMaxRetries)
            {
                logger.LogWarning(ex, "File {path} for {context} still locked after {max} attempts. Will retry later.",
                    path, contextInfo, FileAccessMaxRetries);
                return null;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unexpected error reading {path} for {context}", path, contextInfo);
                return null;
            }
        }

        // The loop always returns on its last attempt, so this line is never reached.
        return null;
    }

    /// <summary>
    /// Checks if a file can be read without blocking on lock.
    /// </summary>
    /// <param name="path">Path to the file to check.</param>
    /// <param name="logger">Logger for diagnostic messages.</param>
    /// <param name="contextInfo">Additional context for logging.</param>
    /// <returns>True if the file can be opened for reading; false if locked or inaccessible.</returns>
    public static bool IsFileReadableWithRetry(string path, ILogger logger, string contextInfo = "")
    {
        for (int attempt = 1; attempt <= FileAccessMaxRetries; attempt++)
        {
            try
            {
                // Opening with FileShare.Read fails while another process holds the file open for
                // writing, which is what this check detects.
                using (var stream = new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.Read))
                {
                    logger.LogTrace("Successfully accessed {path} for {context} on attempt {attempt}", path, contextInfo, attempt);
                    return true;
                }
            }
            catch (IOException ex) when (attempt < FileAccessMaxRetries)
            {
                logger.LogDebug("File {path} for {context} is locked (attempt {attempt}/{max}). Retrying in {delay}ms... Error: {error}",
                    path, contextInfo, attempt, FileAccessMaxRetries, FileAccessRetryDelayMs, ex.Message);
                Thread.Sleep(FileAccessRetryDelayMs);
            }
            catch (IOException ex) when (attempt == FileAccessMaxRetries)
            {
                logger.LogWarning(ex, "File {path} for {context} still locked after {max} attempts. Will retry later.",
                    path, contextInfo, FileAccessMaxRetries);
                return false;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unexpected error accessing {path} for {context}", path, contextInfo);
                return false;
            }
        }

        return false;
    }
}
