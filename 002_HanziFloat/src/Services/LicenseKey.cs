using System.Security.Cryptography;
using System.Text;

namespace HanziFloat.Services;

/// <summary>
/// Offline license keys.
///
/// A key embeds everything needed to verify it locally -- no network ever.
/// Verification uses an HMAC key (see <see cref="MacSecretBase64"/>); language
/// values live in <see cref="LicenseKey.LanguageIndexOf"/> and
/// <see cref="LicenseKey.ProductLineIndexOf"/>.
/// </summary>
/// <remarks>
/// Layout is format version 0x01:
///
///   "{prefix}-1" + base32( payload[5] || MAC[5] )
///
/// payload (5 bytes, little-endian where multi-byte):
///   byte0    product line (hi nibble) | language (lo nibble)
///   bytes1-2 daysSinceEpoch (ushort)  0 = no expiry
///   bytes3-4 customer serial (ushort)
/// </remarks>
public static class LicenseKey
{
    // Crockford base32 (uppercase). 5 bits/char: 10-byte payload+MAC = 80 bits = 16 chars.
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private const string MacSecretBase64 = "REPLACE_WITH_BASE64_MAC_SECRET";

    /// <summary>Normalizes free-typed input: uppercase, alphanumeric only.</summary>
    public static string Normalize(string? raw)
    {
        // Strips dashes, spaces and other separators, so "ab-12 cd" becomes "AB12CD".
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToUpperInvariant(ch));
        }
        return sb.ToString();
    }

    /// <summary>Language code &rarr; key index.</summary>
    public static int LanguageIndexOf(string? langCode) => langCode switch
    {
        "zh" => 1,
        "fr" => 2,
        "es" => 3,
        "it" => 4,
        "de" => 5,
        "en" => 7,
        _    => 0, // unknown
    };

    public static int ProductLineIndexOf(string? appLine) => appLine switch
    {
        "Vocab" => 1,
        _       => 0,
    };

    /// <summary>Validates a raw user-typed key. Never throws.</summary>
    public static LicenseKeyStatus Validate(
        string? rawKey,
        string licensePrefix,
        string langCode,
        string appLine,
        DateTime today,
        out LicenseKeyInfo info,
        out string message)
    {
        info = default;
        message = string.Empty;
        try
        {
            var normalized = Normalize(rawKey);
            // Normalize removes the dash, so the "-1" version marker appears as a bare "1" right
            // after the prefix. A prefix of n characters therefore needs n + 17 characters in
            // total.
            var expectedPrefix = licensePrefix + "1";
            const int bodyChars = 16; // 10-byte payload+MAC
            if (normalized.Length != expectedPrefix.Length + bodyChars)
            {
                message = "License key looks incomplete.";
                return LicenseKeyStatus.InvalidFormat;
            }

            // Correct length, wrong language prefix?
            if (!normalized.StartsWith(licensePrefix, StringComparison.Ordinal))
            {
                message = $"This key is for a different language version (expected \"{expectedPrefix}\").";
                return LicenseKeyStatus.WrongLanguage;
            }

            // With length and prefix already matching, this character is the format version.
            if (normalized[licensePrefix.Length] != '1')
            {
                message = "Unsupported license key format.";
                return LicenseKeyStatus.InvalidFormat;
            }

            // Checked before decoding so that such a build reports this state instead of failing
            // every key as a bad signature.
            if (string.IsNullOrEmpty(MacSecretBase64) ||
                MacSecretBase64.StartsWith("REPLACE", StringComparison.Ordinal))
            {
                message = "License verification key is not configured in this build.";
                return LicenseKeyStatus.NotConfigured;
            }

            const int bodyBytes = 10; // 5-byte payload + 5-byte MAC
            var encoded = normalized.Substring(expectedPrefix.Length);
            var blob = DecodeFixed(encoded, bodyBytes);
            if (blob == null)
            {
                message = "License key has invalid characters or length.";
                return LicenseKeyStatus.InvalidFormat;
            }

            var payload = new byte[5];
            var mac = new byte[5];
            System.Buffer.BlockCopy(blob, 0, payload, 0, payload.Length);
            System.Buffer.BlockCopy(blob, payload.Length, mac, 0, mac.Length);

            // The MAC is verified before any payload field is read, so language, expiry and serial
            // come only from authenticated bytes.
            var expected = ComputeMac(payload);
            // Comparison time doesn't depend on where the bytes differ.
            if (!CryptographicOperations.FixedTimeEquals(mac, expected))
            {
                message = "License key is not valid.";
                return LicenseKeyStatus.BadSignature;
            }

            var productLineIndex = (payload[0] >> 4) & 0x0F;
            var languageIndex = payload[0] & 0x0F;
            var exp = payload[1] | (payload[2] << 8);
            var serial = payload[3] | (payload[4] << 8);

            // The text prefix only sorts keys by language version, while the authenticated
            // language nibble decides.
            int expectedLanguageIndex = LanguageIndexOf(langCode);
            if (languageIndex != expectedLanguageIndex)
            {
                message = "This key is for a different language version.";
                return LicenseKeyStatus.WrongLanguage;
            }

            DateTime? expiresOn = exp == 0 ? null : Epoch.AddDays(exp);

            // The comparison is strictly after, so a key still validates on its expiry day.
            if (expiresOn.HasValue && today.Date > expiresOn.Value.Date)
            {
                message = $"This license expired on {expiresOn.Value:yyyy-MM-dd}.";
                return LicenseKeyStatus.Expired;
            }

            info = new LicenseKeyInfo(1, productLineIndex, languageIndex, expiresOn, serial);
            message = expiresOn.HasValue ? $"Licensed until {expiresOn.Value:yyyy-MM-dd}." : "Licensed permanently.";
            return LicenseKeyStatus.Valid;
        }
        catch (Exception)
        {
            // This also covers a secret that isn't valid base64.
            message = "License key could not be verified.";
            return LicenseKeyStatus.InvalidFormat;
        }
    }

    private static byte[] ComputeMac(byte[] payload)
    {
        var secret = Convert.FromBase64String(MacSecretBase64);
        // The HMAC-SHA256 tag is cut to its first 5 bytes to keep the body at 16 characters.
        var tag = HMACSHA256.HashData(secret, payload);
        var mac = new byte[5];
        System.Buffer.BlockCopy(tag, 0, mac, 0, mac.Length);
        return mac;
    }

    // ---- base32 (Crockford) ------------------------------------------

    /// <summary>Decodes exactly the expected number of bytes; returns null if invalid.</summary>
    private static byte[]? DecodeFixed(string s, int expectedBytes)
    {
        var expectedBits = expectedBytes * 8;
        // The bits must split evenly into 5-bit characters: 10 bytes = 80 bits = 16 characters.
        if (expectedBits % 5 != 0) return null;
        var expectedChars = expectedBits / 5;
        if (s.Length != expectedChars) return null;

        var bytes = new byte[expectedBytes];
        int buffer = 0, bufferedBits = 0, byteCount = 0;
        foreach (var ch in s)
        {
            var v = CharValue(ch);
            if (v < 0) return null;
            buffer = (buffer << 5) | v;
            bufferedBits += 5;
            // Every 8 buffered bits emit one byte. After two characters 10 bits are held, so one
            // byte comes out and 2 bits carry over, with older high bits masked off by & 0xFF.
            if (bufferedBits >= 8)
            {
                bufferedBits -= 8;
                bytes[byteCount++] = (byte)((buffer >> bufferedBits) & 0xFF);
            }
        }
        if (byteCount != expectedBytes) return null;
        return bytes;
    }

    /// <summary>
    /// Tolerant single-char decode: the canonical alphabet plus the
    /// Crockford look-alikes I/L -> 1 and O -> 0.
    /// </summary>
    private static int CharValue(char c)
    {
        // Input arrives uppercased from Normalize. I, L, O and U are absent from the alphabet, and
        // of these only U stays invalid.
        var i = Alphabet.IndexOf(c);
        if (i >= 0) return i;
        return c switch
        {
            'I' => 1,
            'L' => 1,
            'O' => 0,
            _ => -1,
        };
    }

    /// <summary>
    /// Expiry days count from this date, so changing it shifts the expiry of every key already
    /// issued.
    /// </summary>
    private static readonly DateTime Epoch = new(2026, 1, 1);
}

/// <summary>What a validated key unlocks.</summary>
public readonly record struct LicenseKeyInfo(
    int FormatVersion,
    int ProductLineIndex,
    int LanguageIndex,
    DateTime? ExpiresOn,
    int Serial);
