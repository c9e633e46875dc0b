/*
 * Decides whether a file carries an embedded signature whose signer certificate names one fixed
 * publisher and chains to a trusted root, and separately reports that certificate's details.
 * VerifySignature runs its checks in a fixed order: the file must exist, then a config switch may
 * skip everything else, then the signer certificate is extracted, its common name is compared, and
 * its chain is built with online revocation checking. Each failed step logs the reason and returns
 * false. Both SecurityConfig flags are read during each call rather than copied, so later changes
 * to that shared object affect later verifications. GetSignatureInfo repeats only the extraction
 * step.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace DaltaBex;

/// <summary>
/// Verifies digital signatures for executables, scripts, and downloaded files
/// </summary>
public class CodeSignatureVerifier
{
    /// <summary>
    /// Every log line goes through this logger, so the rejection reason is only visible in the log,
    /// not in the bool result.
    /// </summary>
    private readonly ILogger<CodeSignatureVerifier> _logger;
    /// <summary>
    /// Supplies EnforceCodeSigning and ValidateCertificateExpiry.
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
        // The label prefixes every log message, for example context "Service Update" and path
        // "C:\x\app.exe" give "Service Update - app.exe".
        var filename = Path.GetFileName(filePath);
        var contextLabel = string.IsNullOrEmpty(context) ? filename : $"{context} - {filename}";
        
        // A missing file is rejected before the enforcement switch is checked, so it fails even
        // when signing is disabled.
        if (!File.Exists(filePath))
        {
            _logger.LogError("[CodeSignature] {Label}: File not found", contextLabel);
            return false;
        }
        
        // Check if signature verification is disabled
        if (!_securityConfig.EnforceCodeSigning)
        {
            // With enforcement off, any existing file passes without its certificate being read.
            _logger.LogWarning("[CodeSignature] {Label}: ⚠ Code signing verification DISABLED - allowing unsigned file", contextLabel);
            _logger.LogWarning("[CodeSignature] THIS IS INSECURE - Only for development/testing!");
            return true;
        }
        
        try
        {
            _logger.LogInformation("[CodeSignature] {Label}: Verifying signature...", contextLabel);
            
            // Load certificate from file
            X509Certificate cert;
            X509Certificate2 cert2;
            // An unsigned file makes CreateFromSignedFile throw CryptographicException, which this
            // inner catch turns into a logged false. Any other exception reaches the outer catch
            // instead.
            try
            {
                cert = X509Certificate.CreateFromSignedFile(filePath);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                _logger.LogError("[CodeSignature] {Label}: ✗ File is NOT signed - {Message}", contextLabel, ex.Message);
                return false;
            }
            
            // Wrapping the certificate in X509Certificate2 gives access to NotBefore, NotAfter and
            // GetNameInfo, which the base type lacks.
            cert2 = new X509Certificate2(cert);
            
            // Disposing cert2 here also covers the early return when the publisher does not match.
            using (cert2)
            {
                // Log certificate details
                _logger.LogInformation("[CodeSignature] {Label}: Certificate Subject: {Subject}", contextLabel, cert2.Subject);
                _logger.LogInformation("[CodeSignature] {Label}: Certificate Issuer: {Issuer}", contextLabel, cert2.Issuer);
                _logger.LogInformation("[CodeSignature] {Label}: Valid From: {ValidFrom}", contextLabel, cert2.NotBefore);
                _logger.LogInformation("[CodeSignature] {Label}: Valid Until: {ValidTo}", contextLabel, cert2.NotAfter);
                
                // Check certificate subject (CN = Common Name)
                var subjectName = cert2.GetNameInfo(X509NameType.SimpleName, false);
                // The comparison below ignores case, so a name that differs only in letter case
                // still passes, while any other difference, including spacing or punctuation, is
                // rejected.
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
                
                // The finally block disposes the chain on every exit path, including the early
                // returns inside the try.
                try
                {
                    // Configure chain based on security policy
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    // ExcludeRoot checks revocation for the end certificate and the intermediates,
                    // but not for the root.
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                    
                    // IgnoreNotTimeValid lets an expired or not-yet-valid certificate in the chain
                    // pass. NoFlag applies every standard check.
                    if (!_securityConfig.ValidateCertificateExpiry)
                    {
                        _logger.LogWarning("[CodeSignature] {Label}: ⚠ Certificate expiry check DISABLED", contextLabel);
                        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
                    }
                    else
                    {
                        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                    }
                    
                    // Build certificate chain
                    bool chainValid = chain.Build(cert2);
                    
                    // Build returns false if any status in the chain is an error, and ChainStatus
                    // then lists each problem found.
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

                        // Only when every reported status is a revocation-unavailable kind is the
                        // file accepted. If a single other error, such as an untrusted root,
                        // appears alongside these statuses, the file is rejected.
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
                    // Disposing the chain frees the certificates it collected while building.
                    chain.Dispose();
                }

            }
        }
        catch (Exception ex)
        {
            // Any unexpected failure, including one from chain building, is logged with its
            // exception and counts as rejection.
            _logger.LogError(ex, "[CodeSignature] {Label}: Signature verification error", contextLabel);
            return false;
        }
    }
    
    /// <summary>
    /// Gets information about the signature on a file
    /// </summary>
    public SignatureInfo? GetSignatureInfo(string filePath)
    {
        // Returns null only for a missing file. Every other failure gives an object with IsSigned
        // false.
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }
            
            // No publisher or chain check happens here, so IsSigned true means only that a signer
            // certificate could be extracted.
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
            // When IsSigned is false, the string fields stay empty and the dates keep their
            // default values.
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
    /// Set to true only after a signer certificate was successfully read from the file.
    /// </summary>
    public bool IsSigned { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string Thumbprint { get; set; } = string.Empty;
    public DateTime NotBefore { get; set; }
    public DateTime NotAfter { get; set; }
}
