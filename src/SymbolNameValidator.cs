using System;
using System.Text.RegularExpressions;

namespace BriviTro
{
    /// <summary>
    /// Only "IMKBH" symbols are normalised or pattern-checked; every other prefix passes through
    /// unchanged.
    /// </summary>
    public static class SymbolNameValidator
    {
        private static readonly Regex _validRegex =
            new Regex(@"^[A-Za-z0-9_-]+$", RegexOptions.Compiled);

        /// <summary>
        /// Sembolü gerekli ise normalize eder (örn. IMKB için uppercase).
        /// </summary>
        public static string NormalizeSymbol(string symbol, string prefix)
        {
            // Null becomes an empty string, so IsValidSymbol on the result returns false.
            if (symbol == null) return string.Empty;
            // IMKB için uppercase normalize; VIOP için orijinal bırak
            if (prefix == "IMKBH")
                return symbol.Trim().ToUpperInvariant();
            // VIOP için: değişiklik yapma
            return symbol; // preserve original bytes (caller should not modify)
        }

        /// <summary>
        /// For IMKBH, " thyao " is trimmed and upper-cased to "THYAO", then must be only letters,
        /// digits, '_' or '-'.
        /// </summary>
        public static bool IsValidSymbol(string symbol, string prefix)
        {
            if (string.IsNullOrWhiteSpace(symbol)) return false;
            // Sadece IMKBH için regex uygula (mevcut davranış korunuyor)
            if (prefix != "IMKBH") return true;

            // trim before normalization for IMKB
            symbol = NormalizeSymbol(symbol, prefix);
            return _validRegex.IsMatch(symbol);
        }
    }
}
