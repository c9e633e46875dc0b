/*
 * Looks for a new build in a shared update folder, checks it and hands it to a separate updater
 * process. CheckAndApplyUpdate drives each pass: it unpacks finished zip archives, picks an
 * installer .exe that has a .sha256 companion and is not held open, and compares the installer's
 * embedded version with this assembly's version. It then either clears installers out or calls
 * ApplyServiceManagerUpdate, which checks the hash and signature, writes a JSON manifest, and
 * starts a temp copy of the updater with the manifest path. The methods share only the two paths
 * set in the constructor, and they log failures rather than throw them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DaltaBex
{
    /// <summary>
    /// Holds no state besides the two paths and its collaborators, so repeated calls to
    /// CheckAndApplyUpdate are independent and rely only on what is on disk in the update folder.
    /// </summary>
    public class UpdateManager
    {
        private readonly ILogger<UpdateManager> _logger;
        /// <summary>
        /// Used only after the hash check passes, as the second gate before anything is launched.
        /// </summary>
        private readonly CodeSignatureVerifier _signatureVerifier;
        /// <summary>
        /// Drop folder for zips, installers, their .sha256 files and the manifest; it sits under
        /// the common application data folder, beside the Logs folder that Program configures.
        /// </summary>
        private readonly string _updateFolder;
        /// <summary>
        /// Resolved next to the running executable rather than the working directory, since a
        /// service's working directory need not be the install folder.
        /// </summary>
        private readonly string _updaterPath;

        public UpdateManager(
            ILogger<UpdateManager> logger,
            CodeSignatureVerifier signatureVerifier)
        {
            _logger = logger;
            _signatureVerifier = signatureVerifier;
            // Common application data resolves to a machine-wide folder, so the same update folder
            // is seen whatever account the service runs under.
            _updateFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Welvitec",
                "DaltaBex",
                "Updates"
            );
            _updaterPath = Path.Combine(AppContext.BaseDirectory, "ServiceUpdater.exe");

            // Ensure update folder exists
            Directory.CreateDirectory(_updateFolder);
        }

        /// <summary>
        /// Returns true only when the updater process has been started; every other outcome,
        /// including any exception, returns false. Extraction must come first so that an installer
        /// unpacked from a zip in this pass can be found by the search that follows.
        /// </summary>
        public async Task<bool> CheckAndApplyUpdate()
        {
            try
            {
                // FIRST: Extract any zip files that are ready (not locked)
                ExtractZipFiles();
                
                // SECOND: Look for Service Manager installer AFTER extraction
                string? serviceManagerInstaller = FindServiceManagerInstaller();

                // If no installer found, delete all stale installers and return false
                if (serviceManagerInstaller == null)
                {
                    // With no usable installer, leftover .exe files and their .sha256 files are
                    // removed so they are not picked up later; an .exe whose .sha256 has not
                    // arrived yet is kept.
                    DeleteAllInstallers();
                    return false;
                }

                // Check if service manager installer has version update
                bool hasServiceManagerUpdate = false;
                Version? serviceManagerVersion = null;

                if (serviceManagerInstaller != null)
                {
                    // A null version leaves hasServiceManagerUpdate false, so an installer with no
                    // readable version in its file info or its name is treated as not an update
                    // and is cleaned up.
                    serviceManagerVersion = ExtractVersionFromExe(serviceManagerInstaller);
                    if (serviceManagerVersion != null)
                    {
                        var currentVersion = GetCurrentVersion();
                        _logger.LogInformation($"[UpdateManager] Service Manager - Current: {currentVersion}, Available: {serviceManagerVersion}");
                        
                        if (serviceManagerVersion > currentVersion)
                        {
                            hasServiceManagerUpdate = true;
                            _logger.LogInformation($"[UpdateManager] ✓ Service Manager update available: {serviceManagerVersion}");
                        }
                        else
                        {
                            _logger.LogInformation("[UpdateManager] Service Manager is up to date");
                        }
                    }
                }

                // If no version update needed, delete the installer and return false
                if (!hasServiceManagerUpdate)
                {
                    _logger.LogInformation("[UpdateManager] No updates needed, but installer file is present - cleaning up");
                    // Runs for both the "already current" and the "no version found" cases;
                    // installers still waiting for their .sha256 file survive this cleanup.
                    DeleteAllInstallers();
                    _logger.LogInformation("[UpdateManager] No updates to apply");
                    return false;
                }

                // Only proceed if we have a version update
                _logger.LogInformation("[UpdateManager] Service Manager update needed - performing further checks before applying update");
                
                // THIRD: Apply Service Manager update if found
                return await ApplyServiceManagerUpdate(serviceManagerInstaller!, serviceManagerVersion!);
            }
            catch (Exception ex)
            {
                // Any unexpected error in extraction, search or update becomes a false result, so
                // the caller never sees an exception from a pass.
                _logger.LogError(ex, "[UpdateManager] Failed to check for updates");
                return false;
            }
        }

        /// <summary>
        /// Every zip in the folder is handled on its own: a zip that is skipped or fails to extract
        /// stays in place and is tried again on the next call, and only a fully extracted zip is
        /// deleted.
        /// </summary>
        private void ExtractZipFiles()
        {
            try
            {
                var zipFiles = Directory.GetFiles(_updateFolder, "*.zip");
                
                foreach (var zipFile in zipFiles)
                {
                    var fileName = Path.GetFileName(zipFile);
                    
                    // Check if file is locked (being written/downloaded)
                    if (IsFileLocked(zipFile))
                    {
                        // Skipped zips are logged at debug level because a download in progress
                        // can be seen on many consecutive passes.
                        _logger.LogDebug($"[UpdateManager] Skipping {fileName} - file is locked (still being written)");
                        continue;
                    }
                    
                    // Additional check: file is at least 5 seconds old
                    var fileAge = DateTime.Now - File.GetCreationTime(zipFile);
                    // The age uses creation time against local now; for example a zip created 3.2
                    // seconds ago is skipped this pass and extracted on a later one once it is at
                    // least 5 seconds old.
                    if (fileAge.TotalSeconds < 5)
                    {
                        _logger.LogDebug($"[UpdateManager] Skipping {fileName} - file too new ({fileAge.TotalSeconds:F1}s old)");
                        continue;
                    }
                    
                    try
                    {
                        _logger.LogInformation($"[UpdateManager] Extracting zip file: {fileName}");
                        
                        // Extract to update folder
                        ZipFile.ExtractToDirectory(zipFile, _updateFolder, overwriteFiles: true);
                        
                        _logger.LogInformation($"[UpdateManager] ✓ Extracted: {fileName}");
                        
                        // Log what files we have in update folder after extracting
                        var filesAfterExtract = Directory.GetFiles(_updateFolder);
                        _logger.LogInformation($"[UpdateManager] Current files in update folder after extracting {fileName}:");
                        foreach (var file in filesAfterExtract)
                        {
                            _logger.LogInformation($"[UpdateManager] - {Path.GetFileName(file)}");
                        }
                        
                        // Delete zip after successful extraction
                        File.Delete(zipFile);
                        _logger.LogInformation($"[UpdateManager] Deleted zip file: {fileName}");
                    }
                    catch (Exception ex)
                    {
                        // A failed zip does not stop the loop; the remaining zips are still
                        // processed.
                        _logger.LogWarning($"[UpdateManager] Failed to extract {fileName}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"[UpdateManager] Error processing zip files: {ex.Message}");
            }
        }

        /// <summary>
        /// Opening with FileShare.None fails with an IOException while any other handle is open on
        /// the file, which is how a file still being written is detected; the stream is closed at
        /// once.
        /// </summary>
        private bool IsFileLocked(string filePath)
        {
            try
            {
                using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return false; // Successfully opened = not locked
                }
            }
            catch (IOException)
            {
                return true; // File is locked (being written)
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"[UpdateManager] Error checking file lock for {Path.GetFileName(filePath)}: {ex.Message}");
                // Other errors, such as denied access, also return true, so a file that cannot be
                // opened exclusively is never used.
                return true; // Err on safe side - treat as locked
            }
        }

        /// <summary>
        /// Returns the first .exe, in the order Directory.GetFiles yields them, that has a matching
        /// .sha256 file and can be opened exclusively. Both branches at the end return the file, so
        /// the name check only changes the log text and a non-matching name is still picked.
        /// </summary>
        private string? FindServiceManagerInstaller()
        {
            var allInstallers = Directory.GetFiles(_updateFolder, "*.exe");
            
            foreach (var installer in allInstallers)
            {
                var fileName = Path.GetFileName(installer).ToLowerInvariant();
                // The companion hash file is the full installer name plus ".sha256", e.g.
                // "setup.exe.sha256"; the same rule is used by the cleanup and verification
                // methods.
                var hashPath = installer + ".sha256";

                // CRITICAL: Verify hash file exists (indicates complete download)
                if (!File.Exists(hashPath))
                {
                    // A missing hash file is taken as a download that has not finished, so the
                    // installer is left for a later pass rather than deleted.
                    _logger.LogWarning($"[UpdateManager] Skipping {fileName} - no hash file (incomplete download)");
                    continue;
                }

                // CRITICAL: Check if file is locked (being written to)
                if (IsFileLocked(installer))
                {
                    _logger.LogWarning($"[UpdateManager] Skipping {fileName} - file is locked (still being written)");
                    continue;
                }

                // Check if it's the Service Manager
                if (fileName.Contains("daltabex") || fileName.Contains("servicemanager"))
                {
                    _logger.LogInformation($"[UpdateManager] Found Service Manager installer: {fileName}");
                    return installer;
                }
                
                _logger.LogInformation($"[UpdateManager] Found installer: {fileName}");
                return installer;
            }

            // Also reached when the folder has no .exe at all or every candidate was skipped.
            return null; // No valid installers found
        }

        /// <summary>
        /// Errors per file are logged and the loop continues; an installer that cannot be deleted
        /// keeps its hash file. An installer without a hash file is a download still in progress
        /// and is kept.
        /// </summary>
        private void DeleteAllInstallers()
        {
            try
            {
                // ALWAYS delete any stale installers in the update folder
                var allInstallers = Directory.GetFiles(_updateFolder, "*.exe");
                
                foreach (var installer in allInstallers)
                {
                    // Installers without a .sha256 file are skipped here to match the rule in
                    // FindServiceManagerInstaller that such a file is still arriving.
                    if (!File.Exists(installer + ".sha256"))
                    {
                        continue;
                    }
                    
                    try
                    {
                        // The installer is deleted before its hash file; if that delete throws,
                        // the catch skips the hash deletion, so the pair stays together for the
                        // next pass.
                        File.Delete(installer);
                        _logger.LogInformation($"[UpdateManager] Deleted: {Path.GetFileName(installer)}");
                        
                        // Also delete hash file if it exists
                        var hashFile = installer + ".sha256";
                        if (File.Exists(hashFile))
                        {
                            File.Delete(hashFile);
                            _logger.LogInformation($"[UpdateManager] Deleted hash file");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning($"[UpdateManager] Failed to delete {Path.GetFileName(installer)}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"[UpdateManager] Failed to cleanup installers: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes a rejected installer together with its hash file so the same file is not picked
        /// up and checked again on every pass; a failure is logged, not thrown.
        /// </summary>
        private void DeleteInstallerAndHash(string installerPath)
        {
            try
            {
                if (File.Exists(installerPath))
                {
                    File.Delete(installerPath);
                    _logger.LogWarning($"[UpdateManager] Deleted unsafe installer: {Path.GetFileName(installerPath)}");
                }
                
                var hashPath = installerPath + ".sha256";
                if (File.Exists(hashPath))
                {
                    File.Delete(hashPath);
                    _logger.LogWarning($"[UpdateManager] Deleted hash file: {Path.GetFileName(hashPath)}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"[UpdateManager] Failed to delete {installerPath}");
            }
        }

        /// <summary>
        /// Runs three checks in order (hash file present, SHA-256 matches, signature valid), and
        /// any failure deletes the installer and its hash file and returns false. Only after all
        /// three pass is the manifest written and the updater launched, and true means the launch
        /// call returned without error.
        /// </summary>
        private async Task<bool> ApplyServiceManagerUpdate(string serviceManagerInstaller, Version serviceManagerVersion)
        {
            try
            {
                // Prepare manifest
                var manifest = new UpdateManifest
                {
                    Timestamp = DateTime.UtcNow,
                    ServiceManagerInstaller = null
                };

                // Add service manager update entry with verification
                var hashFile = serviceManagerInstaller + ".sha256";
                
                // CRITICAL SECURITY: Verify hash file exists (no hash = no update)
                if (!File.Exists(hashFile))
                {
                    _logger.LogError($"[UpdateManager] Security: No hash file for {Path.GetFileName(serviceManagerInstaller)} - REFUSING update");
                    DeleteInstallerAndHash(serviceManagerInstaller);
                    return false;
                }

                // The whole file content is used as the expected digest after trimming, so the
                // .sha256 file must hold just the hex digest; any extra text such as a file name
                // makes the comparison fail.
                string expectedHash = await File.ReadAllTextAsync(hashFile);
                
                // Verify file hash
                if (!VerifyFileHash(serviceManagerInstaller, expectedHash.Trim()))
                {
                    _logger.LogError($"[UpdateManager] Security: Hash verification FAILED for {Path.GetFileName(serviceManagerInstaller)}");
                    DeleteInstallerAndHash(serviceManagerInstaller);
                    return false;
                }
                
                _logger.LogInformation($"[UpdateManager] ✓ Hash verified: {expectedHash.Trim()}");
                    
                    // Verify code signature
                    if (!_signatureVerifier.VerifySignature(serviceManagerInstaller, "Installer"))
                    {
                        _logger.LogError($"[UpdateManager] Security: Code signature verification FAILED for {Path.GetFileName(serviceManagerInstaller)}");
                        DeleteInstallerAndHash(serviceManagerInstaller);
                        return false;
                    }
                    
                _logger.LogInformation($"[UpdateManager] ✓ Code signature verified");
                
                // InstallerPath and OriginalInstallerPath are both set to the installer's location
                // inside the update folder.
                manifest.ServiceManagerInstaller = new ServiceManagerManifestEntry
                {
                    InstallerPath = serviceManagerInstaller,
                    OriginalInstallerPath = serviceManagerInstaller,
                    Version = serviceManagerVersion.ToString()
                };

                // Write manifest
                var manifestPath = Path.Combine(_updateFolder, "update-manifest.json");
                // Default System.Text.Json naming is used, so the manifest keys match the C#
                // property names exactly, e.g. "ServiceManagerInstaller" and "InstallerPath".
                var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
                // The manifest is written before the updater is copied or launched, so it stays on
                // disk even if a later step throws and the method returns false.
                await File.WriteAllTextAsync(manifestPath, json);

                // Copy updater to temp location
                var tempUpdaterPath = Path.Combine(
                    Directory.CreateTempSubdirectory("WelvitecUpdater").FullName,
                    $"ServiceUpdater_{DateTime.Now:yyyyMMddHHmmss}.exe"
                );
                // The updater runs from a timestamped copy in the temp folder, leaving the copy in
                // the application directory unlocked while the update runs. The copy's folder is
                // created new with a unique name for each launch, so no one else can have made it
                // or put a file in it beforehand.
                
                _logger.LogInformation($"[UpdateManager] Copying updater to temp location: {tempUpdaterPath}");
                // File.Copy throws if the updater is missing next to the executable, which ends up
                // in the catch below and returns false.
                File.Copy(_updaterPath, tempUpdaterPath, overwrite: true);

                // Launch updater with manifest path
                _logger.LogInformation("[UpdateManager] Launching ServiceUpdater for Service Manager update...");
                // The manifest path is wrapped in double quotes so a path containing spaces
                // reaches the updater as one argument.
                LaunchUpdater(tempUpdaterPath, manifestPath);

                // Give updater time to start
                await Task.Delay(2000);

                // Before true is returned, the method waits two seconds after starting the
                // updater; it does not check whether the updater is still running.
                _logger.LogInformation("[UpdateManager] Service Manager update initiated. Service will now stop.");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[UpdateManager] Failed to apply Service Manager update");
                return false;
            }
        }

        /// <summary>
        /// Fallback used when the executable's version resources give nothing usable. For
        /// "Setup-3.1.2.exe" the extension is removed first, the regex finds "3.1.2", and
        /// Version(3, 1, 2) is returned; a name with only "3.1" or no digits gives null.
        /// </summary>
        private Version? ExtractVersionFromFilename(string filePath)
        {
            try
            {
                var fileName = Path.GetFileNameWithoutExtension(filePath);
                // Match version patterns like: 3.0.0, 2.1.5, etc.
                var match = Regex.Match(fileName, @"(\d+\.\d+\.\d+(?:\.\d+)?)");
                if (match.Success)
                {
                    var versionStr = match.Groups[1].Value;
                    if (Version.TryParse(versionStr, out var version))
                    {
                        _logger.LogInformation($"[UpdateManager] Extracted version from filename: {version}");
                        return version;
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[UpdateManager] Failed to extract version from filename");
                return null;
            }
        }

        /// <summary>
        /// Tries ProductVersion, then FileVersion, then the file name, returning the first that
        /// parses. The regex is anchored at the start, so "3.0.0-beta" gives "3.0.0", while
        /// "v3.0.0" yields an empty string that fails TryParse and moves on to the next source.
        /// </summary>
        internal Version? ExtractVersionFromExe(string exePath)
        {
            try
            {
                // Get version from executable file version info
                var versionInfo = FileVersionInfo.GetVersionInfo(exePath);
                
                // Try ProductVersion first (more reliable)
                if (!string.IsNullOrEmpty(versionInfo.ProductVersion))
                {
                    // Remove any build metadata (e.g., "3.0.0-beta" -> "3.0.0")
                    string versionStr = Regex.Match(versionInfo.ProductVersion, @"^\d+\.\d+\.\d+(?:\.\d+)?").Value;
                    // Version.TryParse accepts only two to four numeric parts, and the regex
                    // guarantees three or four, so any match parses unless a part exceeds the int
                    // range.
                    if (Version.TryParse(versionStr, out var version))
                    {
                        _logger.LogInformation($"[UpdateManager] Extracted version from EXE ProductVersion: {version}");
                        return version;
                    }
                }

                // Fallback to FileVersion
                if (!string.IsNullOrEmpty(versionInfo.FileVersion))
                {
                    string versionStr = Regex.Match(versionInfo.FileVersion, @"^\d+\.\d+\.\d+(?:\.\d+)?").Value;
                    if (Version.TryParse(versionStr, out var version))
                    {
                        _logger.LogInformation($"[UpdateManager] Extracted version from EXE FileVersion: {version}");
                        return version;
                    }
                }

                // If EXE doesn't have version info, try filename
                return ExtractVersionFromFilename(exePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"[UpdateManager] Failed to read version from EXE, trying filename");
                // If reading the version resources throws, the file name is still tried, so a
                // version can come from the name alone.
                return ExtractVersionFromFilename(exePath);
            }
        }

        /// <summary>
        /// Hashes the whole file and compares lowercase hex strings; BitConverter output like
        /// "AB-CD-..." becomes "abcd...", and the expected value is lowercased too, so upper- or
        /// lowercase digests both match.
        /// </summary>
        private bool VerifyFileHash(string filePath, string expectedHash)
        {
            try
            {
                using (var sha256 = SHA256.Create())
                using (var stream = File.OpenRead(filePath))
                {
                    byte[] hash = sha256.ComputeHash(stream);
                    string actualHash = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                    bool isValid = actualHash == expectedHash.ToLowerInvariant();
                    _logger.LogInformation($"[UpdateManager] File verification ({Path.GetFileName(filePath)}): {(isValid ? "PASSED" : "FAILED")}");
                    return isValid;
                }
            }
            catch (Exception ex)
            {
                // Any read error counts as a mismatch, so the caller deletes the installer just as
                // for a wrong hash.
                _logger.LogError(ex, $"[UpdateManager] File verification error");
                return false;
            }
        }

        /// <summary>
        /// Starts the updater without a shell or window and does not wait for it to exit; a missing
        /// file is reported as FileNotFoundException so the caller's catch returns false.
        /// </summary>
        private void LaunchUpdater(string updaterPath, string manifestPath)
        {
            if (!File.Exists(updaterPath))
            {
                throw new FileNotFoundException("ServiceUpdater.exe not found", updaterPath);
            }

            var psi = new ProcessStartInfo
            {
                FileName = updaterPath,
                Arguments = $"\"{manifestPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            Process.Start(psi);
            _logger.LogInformation("[UpdateManager] ServiceUpdater launched");
        }

        /// <summary>
        /// Uses the executing assembly's version; the file-version fallback and the 1.0.0 default
        /// apply only when that is null or an error occurs. A default of 1.0.0 means any installer
        /// of version 1.0.1 or above is seen as newer.
        /// </summary>
        private Version GetCurrentVersion()
        {
            // Default version fallback
            var defaultVersion = new Version(1, 0, 0);
            
            try
            {
                // Try to get version from assembly info first
                var assembly = Assembly.GetExecutingAssembly();
                var version = assembly.GetName().Version;
                
                if (version != null)
                {
                    return version;
                }

                // Fallback: try to extract version from executable path
                var exePath = assembly.Location;
                if (File.Exists(exePath))
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(exePath);
                    // Version.TryParse returns false for a null or non-numeric FileVersion, so
                    // such values fall through to the default instead of throwing.
                    if (Version.TryParse(versionInfo.FileVersion, out var fileVersion))
                    {
                        return fileVersion;
                    }
                }

                _logger.LogWarning($"[UpdateManager] Could not determine version - returning default version");
                return defaultVersion;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[UpdateManager] Error getting current version - returning default version");
                return defaultVersion;
            }
        }
    }

    // Update manifest models (simplified for Service Manager only)

    public class UpdateManifest
    {
        /// <summary>
        /// Set with DateTime.UtcNow when the manifest is built, so it is serialized as a UTC time.
        /// </summary>
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Stays null in the object until all checks pass; by the time the manifest is written it
        /// is always filled in.
        /// </summary>
        public ServiceManagerManifestEntry? ServiceManagerInstaller { get; set; }
    }

    public class ServiceManagerManifestEntry
    {
        /// <summary>
        /// Full path inside the update folder, not a relative one, so the updater does not depend
        /// on its own working directory to find the installer.
        /// </summary>
        public string InstallerPath { get; set; } = string.Empty;
        public string OriginalInstallerPath { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
    }
}
