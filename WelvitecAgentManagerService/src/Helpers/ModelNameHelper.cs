namespace Welvitec.AgentManager.Service.Helpers
{
    /// <summary>
    /// Normalizes raw device model tokens into friendlier display names (e.g. "CONCIERGE_10" -> "Concierge 10").
    /// </summary>
    public static class ModelNameHelper
    {
        /// <summary>
        /// Converts a raw model token such as "CONCIERGE_10" into the formatted display name "Concierge 10".
        /// </summary>
        /// <param name="rawModelName">The raw model string, with '_' and '-' possible as word separators.</param>
        /// <returns>
        /// The formatted display name, or the original value when <paramref name="rawModelName"/> is blank.
        /// Word boundaries created by '_'/'-' become single spaces. Alphabetic words are title-cased
        /// except acronyms ("ABC", "VBC") which stay upper-case; numeric words are passed through.
        /// </returns>
        public static string FormatDisplayName(string rawModelName)
        {
            // Null, empty and whitespace input is returned unchanged, which can be null.
            if (string.IsNullOrWhiteSpace(rawModelName))
            {
                return rawModelName;
            }

            // Split on '_' or '-' first, then space-join so results can't accidentally contain
            // '-' separators from the original (e.g. "COMBO_5F-G2" must become "Combo 5F G2"
            // even though 'F' and 'G2' were separated only by a hyphen, not an underscore).
            var words = rawModelName
                .Replace('-', '_')
                .Split('_', StringSplitOptions.RemoveEmptyEntries);

            // Separators only ("_-_") leave words empty, so the result is an empty string rather
            // than the input.
            for (var i = 0; i < words.Length; i++)
            {
                var word = words[i];
                // All() returns true only for non-empty words, and the split never yields empty
                // entries. A word like "5F" is not all digits, so it is title-cased to "5f".
                if (word.All(char.IsDigit))
                {
                    // Numeric tokens pass through unchanged (e.g. "10").
                    continue;
                }

                // Because every word here has at least one character, word[0] is safe. For
                // example, "G2" gives "G2" and "COMBO" gives "Combo".
                words[i] = word.Equals("ABC", StringComparison.OrdinalIgnoreCase)
                        || word.Equals("VBC", StringComparison.OrdinalIgnoreCase)
                    ? word.ToUpperInvariant()
                    : char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant();
            }

            return string.Join(' ', words);
        }
    }
}
