using NATS.NKeys;

namespace Welvitec.AgentManager.Service.Helpers;

/// <summary>
/// Provides helper methods for generating and managing NATS NKeys for UC User accounts.
/// </summary>
public static class NKeyHelper
{
    /// <summary>
    /// Generates a new NKey pair for a UC User account.
    /// Returns both the public key (for storage) and seed (for NATS credentials).
    /// </summary>
    /// <returns>A tuple containing the public key and seed (private key)</returns>
    /// <exception cref="InvalidOperationException">Thrown when key generation fails</exception>
    public static (string publicKey, string seed) GenerateUserKeyPair()
    {
        try
        {
            // Disposing the pair clears its key material. The seed string returned here is a
            // separate copy owned by the caller.
            using var keyPair = KeyPair.CreatePair(PrefixByte.User);
            var publicKey = keyPair.GetPublicKey();
            var seed = keyPair.GetSeed();
            return (publicKey, seed);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to generate NATS NKey pair", ex);
        }
    }

    /// <summary>
    /// Validates if a string is a valid NKey (either public key or seed).
    /// </summary>
    /// <param name="nkey">The NKey string to validate</param>
    /// <returns>True if valid, false otherwise</returns>
    public static bool ValidateNKey(string nkey)
    {
        if (string.IsNullOrWhiteSpace(nkey))
            return false;

        try
        {
            // Try to parse as a seed first
            if (nkey.StartsWith("SU", StringComparison.Ordinal) || // User seed
                nkey.StartsWith("SA", StringComparison.Ordinal) || // Account seed
                nkey.StartsWith("SO", StringComparison.Ordinal) || // Operator seed
                nkey.StartsWith("SC", StringComparison.Ordinal))   // Cluster seed
            {
                using var _ = KeyPair.FromSeed(nkey);
                return true;
            }

            // Try to parse as a public key
            if (nkey.StartsWith("U", StringComparison.Ordinal) ||  // User public key
                nkey.StartsWith("A", StringComparison.Ordinal) ||  // Account public key
                nkey.StartsWith("O", StringComparison.Ordinal) ||  // Operator public key
                nkey.StartsWith("C", StringComparison.Ordinal))    // Cluster public key
            {
                // FromPublicKey throws on a bad checksum or an invalid encoding. The catch below
                // turns that into false.
                using var _ = KeyPair.FromPublicKey(nkey);
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Formats an NKey (public key + seed) in the format that should be stored
    /// in the protobuf message. The protobuf stores only the public key, but
    /// NATS credentials require both.
    /// </summary>
    /// <param name="publicKey">The NKey public key</param>
    /// <param name="seed">The NKey seed (for NATS credentials file)</param>
    /// <returns>Combined format for storage</returns>
    public static string FormatForStorage(string publicKey, string seed)
    {
        // The public key is line 1 and the seed is line 2. Anything that splits this value depends
        // on the "\n" separator.
        return $"{publicKey}\n{seed}";
    }

    /// <summary>
    /// Formats only the seed portion for NATS credentials file.
    /// </summary>
    /// <param name="seed">The NKey seed</param>
    /// <returns>Formatted seed for credentials file</returns>
    public static string FormatSeedForCredentials(string seed)
    {
        // The closing line has six dashes on each side, while the opening line has five.
        return $"-----BEGIN USER NKEY SEED-----\n{seed}\n------END USER NKEY SEED------";
    }
}
