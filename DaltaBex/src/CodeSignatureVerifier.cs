/*
 * Decides whether a file on disk may be trusted as signed by one fixed publisher, and reports the
 * signer certificate's details. The public check reads the signer certificate from the file, has
 * Windows Authenticode confirm that the signature still covers the file's bytes, compares the
 * certificate's simple name with a hard-coded publisher name, and then builds the certificate
 * chain with online revocation. The two flags in the security configuration can switch off the
 * whole check or only the expiry checks. A second method extracts certificate details without
 * doing any of this validation.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace DaltaBex;

/// <summary>
/// Verifies digital signatures for executables, scripts, and downloaded files
/// </summary>
public class CodeSignatureVerifier
{
    private readonly ILogger<CodeSignatureVerifier> _logger;
    /// <summary>
    /// Read on every call, so its two flags take effect per verification rather than at
    /// construction.
    /// </summary>
    private readonly SecurityConfig _securityConfig;
    
    public CodeSignatureVerifier(ILogger<CodeSignatureVerifier> logger, SecurityConfig securityConfig)
    {
        _logger = logger;
        _securityConfig = securityConfig;
    }
    
    /// <summary>
    /// Verifies that a file has a valid digital signature from the expected publisher
    /// </summary>
    /// <param name="filePath">Path to file to verify</param>
    /// <param name="context">Context for logging (e.g., "Service Update", "CLI Access")</param>
    /// <returns>True if signature is valid; otherwise false</returns>
    public bool VerifySignature(string filePath, string context = "")
    {
        var filename = Path.GetFileName(filePath);
        // For example, context "Service Update" and path "C:\x\app.exe" give "Service Update -
        // app.exe"; an empty context gives just "app.exe".
        var contextLabel = string.IsNullOrEmpty(context) ? filename : $"{context} - {filename}";
        
        // The file must exist even when enforcement is off, so a missing file is rejected in both
        // modes.
        if (!File.Exists(filePath))
        {
            _logger.LogError("[CodeSignature] {Label}: File not found", contextLabel);
            return false;
        }
        
        // Check if signature verification is disabled
        if (!_securityConfig.EnforceCodeSigning)
        {
            _logger.LogWarning("[CodeSignature] {Label}: ⚠ Code signing verification DISABLED - allowing unsigned file", contextLabel);
            _logger.LogWarning("[CodeSignature] THIS IS INSECURE - Only for development/testing!");
            // Returns before any certificate is read, so unsigned and tampered files both pass in
            // this mode.
            return true;
        }
        
        try
        {
            _logger.LogInformation("[CodeSignature] {Label}: Verifying signature...", contextLabel);
            
            // Load certificate from file
            X509Certificate cert;
            X509Certificate2 cert2;
            try
            {
                // This only extracts the signer certificate; it does not check that the signature
                // matches the file's current content.
                cert = X509Certificate.CreateFromSignedFile(filePath);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                _logger.LogError("[CodeSignature] {Label}: ✗ File is NOT signed - {Message}", contextLabel, ex.Message);
                return false;
            }
            
            // The certificate alone says nothing of the file's content: the signature must also
            // cover the file as it is now.
            if (!IsAuthenticodeValid(filePath))
            {
                _logger.LogError("[CodeSignature] {Label}: ✗ Signature does not match the file", contextLabel);
                return false;
            }
            
            // Built only after the Authenticode check passes, and the using block below disposes
            // it on every return path.
            cert2 = new X509Certificate2(cert);
            
            using (cert2)
            {
                // Log certificate details
                _logger.LogInformation("[CodeSignature] {Label}: Certificate Subject: {Subject}", contextLabel, cert2.Subject);
                _logger.LogInformation("[CodeSignature] {Label}: Certificate Issuer: {Issuer}", contextLabel, cert2.Issuer);
                _logger.LogInformation("[CodeSignature] {Label}: Valid From: {ValidFrom}", contextLabel, cert2.NotBefore);
                _logger.LogInformation("[CodeSignature] {Label}: Valid Until: {ValidTo}", contextLabel, cert2.NotAfter);
                
                // Check certificate subject (CN = Common Name)
                var subjectName = cert2.GetNameInfo(X509NameType.SimpleName, false);
                _logger.LogInformation("[CodeSignature] {Label}: Certificate CN: {CN}", contextLabel, subjectName);
                
                // Check if certificate is from the expected publisher
                if (!subjectName.Equals("Welvitec Systems, LLC", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogError("[CodeSignature] {Label}: ✗ Invalid publisher", contextLabel);
                    _logger.LogError("[CodeSignature]   Expected CN: Welvitec Systems, LLC");
                    _logger.LogError("[CodeSignature]   Found CN: {CN}", subjectName);
                    return false;
                }
                
                // Verify certificate chain
                var chain = new X509Chain();
                
                // The chain is disposed in the finally block whether Build succeeds, fails or
                // throws.
                try
                {
                    // Configure chain based on security policy
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    // Online mode may fetch revocation data over the network, and ExcludeRoot
                    // checks every certificate in the chain except the self-signed root.
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                    
                    if (!_securityConfig.ValidateCertificateExpiry)
                    {
                        _logger.LogWarning("[CodeSignature] {Label}: ⚠ Certificate expiry check DISABLED", contextLabel);
                        // This also accepts certificates that are not yet valid, not only expired
                        // ones.
                        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
                    }
                    else
                    {
                        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                    }
                    
                    // Build certificate chain
                    bool chainValid = chain.Build(cert2);
                    
                    if (!chainValid)
                    {
                        _logger.LogError("[CodeSignature] {Label}: ✗ Certificate chain validation failed", contextLabel);
                        
                        // Log chain status errors
                        foreach (var status in chain.ChainStatus)
                        {
                            _logger.LogError("[CodeSignature]   - {Status}: {StatusInformation}", status.Status, status.StatusInformation);
                        }
                        
                        // Check if it's just a revocation check failure (offline scenario)
                        var allRevocationErrors = System.Linq.Enumerable.All(
                            chain.ChainStatus,
                            s => s.Status == X509ChainStatusFlags.RevocationStatusUnknown ||
                                 s.Status == X509ChainStatusFlags.OfflineRevocation);

                        // For example, statuses RevocationStatusUnknown and OfflineRevocation
                        // together pass, but adding UntrustedRoot fails, because every status must
                        // be one of the two revocation kinds.
                        if (allRevocationErrors)
                        {
                            _logger.LogWarning("[CodeSignature] {Label}: ⚠ Revocation check failed (possibly offline) - allowing", contextLabel);
                            // Allow if only revocation check failed (offline scenario)
                            return true;
                        }
                        
                        return false;
                    }
                    
                    _logger.LogInformation("[CodeSignature] {Label}: ✓ Valid signature from {Subject}", contextLabel, cert2.Subject);
                    return true;
                }
                finally
                {
                    chain.Dispose();
                }

            }
        }
        catch (Exception ex)
        {
            // Catches failures the inner steps do not handle, such as errors while building the
            // chain, and treats them as unverified.
            _logger.LogError(ex, "[CodeSignature] {Label}: Signature verification error", contextLabel);
            return false;
        }
    }
    
    /// <summary>
    /// Authenticode verification of the file (WinVerifyTrust), which checks its hash against the
    /// signature. Revocation is left to the chain check, which allows an offline revocation check,
    /// and an expired certificate passes here when ValidateCertificateExpiry is off. It exists only
    /// on Windows, so elsewhere every file fails.
    /// </summary>
    private bool IsAuthenticodeValid(string filePath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
        // cbStruct tells the API which structure size it was given. The handle and known-subject
        // fields stay zero, so the API works from the path.
        var fileInfo = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = filePath };
        var pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        // fDeleteOld is false because the block was just allocated and holds nothing to free. The
        // path string is marshalled into unmanaged memory here.
        Marshal.StructureToPtr(fileInfo, pFile, false);
        try
        {
            // dwStateAction and fdwRevocationChecks stay zero; revocation is already switched off
            // through dwProvFlags.
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,     // WTD_UI_NONE
                dwUnionChoice = 1,  // WTD_CHOICE_FILE
                pFile = pFile,
                dwProvFlags = 0x10  // WTD_REVOCATION_CHECK_NONE
            };
            // A zero window handle together with no UI means the call never prompts the user.
            int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            // For example, zero passes. The expired code passes only when
            // ValidateCertificateExpiry is false and fails when it is true. Any other nonzero
            // result fails.
            return result == 0 || (result == unchecked((int)0x800B0101) && !_securityConfig.ValidateCertificateExpiry); // CERT_E_EXPIRED
        }
        finally
        {
            // Frees the unmanaged path string copied by StructureToPtr. It must run before
            // FreeHGlobal, because it reads the structure stored in that block.
            Marshal.DestroyStructure<WinTrustFileInfo>(pFile);
            Marshal.FreeHGlobal(pFile);
        }
    }
    
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);
    
    /// <summary>
    /// The field order must match the native layout, and Unicode makes the path marshal as a
    /// wide-character pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }
    
    /// <summary>
    /// No CharSet is needed because this structure has no string fields. The fields must stay in
    /// native order, since cbStruct reports the full size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
    
    /// <summary>
    /// Gets information about the signature on a file
    /// </summary>
    public SignatureInfo? GetSignatureInfo(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                // Null means the file is missing; any failure to read a certificate instead yields
                // an object with IsSigned false.
                return null;
            }
            
            var cert = X509Certificate.CreateFromSignedFile(filePath);
            var cert2 = new X509Certificate2(cert);
            
            using (cert2)
            {
                return new SignatureInfo
                {
                    Subject = cert2.Subject,
                    Issuer = cert2.Issuer,
                    Thumbprint = cert2.Thumbprint,
                    NotBefore = cert2.NotBefore,
                    NotAfter = cert2.NotAfter,
                    IsSigned = true
                };
            }

        }
        catch
        {
            // The string fields stay empty and the dates stay at their defaults, so callers should
            // check IsSigned before reading them.
            return new SignatureInfo
            {
                IsSigned = false
            };
        }
    }
}

/// <summary>
/// Information about a digital signature
/// </summary>
public class SignatureInfo
{
    /// <summary>
    /// True only when a signer certificate could be read from the file. It implies nothing about
    /// publisher, chain or content.
    /// </summary>
    public bool IsSigned { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string Thumbprint { get; set; } = string.Empty;
    /// <summary>
    /// DateTime.MinValue when the file is unsigned, because these values are only set from a
    /// certificate.
    /// </summary>
    public DateTime NotBefore { get; set; }
    public DateTime NotAfter { get; set; }
}
