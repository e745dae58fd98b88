/*
 * Validates and canonicalizes a SHA-256 hex string: surrounding whitespace is trimmed, exactly 64
 * characters are required, and a decode/encode round trip produces one uppercase spelling so
 * differently cased inputs compare equal.
 */
using System;

namespace Dalvotec.Internal;

/// <summary>
/// Normalizes SHA-256 values for local identity comparisons.
/// </summary>
internal static class Sha256Value
{
    /// <summary>
    /// Normalizes a value generated or provided by Dalvotec.
    /// </summary>
    public static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("A SHA-256 value is required.", nameof(value));
        }

        value = value.Trim();
        if (value.Length != 64)
        {
            throw new ArgumentException("The SHA-256 value must contain 64 hexadecimal characters.", nameof(value));
        }

        try
        {
            // Decoding rejects any non-hex character, and re-encoding yields uppercase, so "ab…"
            // and "AB…" normalize identically.
            return Convert.ToHexString(Convert.FromHexString(value));
        }
        catch (FormatException exception)
        {
            throw new ArgumentException("The SHA-256 value must contain 64 hexadecimal characters.", nameof(value), exception);
        }
    }
}
