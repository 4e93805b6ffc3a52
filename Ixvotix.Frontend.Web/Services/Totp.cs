using System.Security.Cryptography;
using System.Text;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>Time-based one-time codes (RFC 6238: HMAC-SHA1, 6 digits, 30 s steps) and the
/// single-use recovery codes of the second factor.</summary>
internal static class Totp
{
    /// <summary>
    /// The RFC 4648 Base32 alphabet. It has no 0, 1, 8 or 9.
    /// </summary>
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// 160 bits, the HMAC-SHA1 block of RFC 4226. In Base32 that is 32 characters.
    /// </summary>
    public static byte[] NewSecret() => RandomNumberGenerator.GetBytes(20);

    /// <summary>The secret in Base32, in groups of four for typing it in by hand.</summary>
    public static string Grouped(byte[] secret) => string.Join(' ', Base32(secret).Chunk(4).Select(x => new string(x)));

    /// <summary>The otpauth address the authenticator app reads from the QR code.</summary>
    public static string Uri(byte[] secret, string account, string issuer) =>
        $"otpauth://totp/{System.Uri.EscapeDataString(issuer)}:{System.Uri.EscapeDataString(account)}?secret={Base32(secret)}&issuer={System.Uri.EscapeDataString(issuer)}&algorithm=SHA1&digits=6&period=30";

    /// <summary>The time step the code belongs to (one step of drift either way), or null; steps up to
    /// lastStep are spent and count no more.</summary>
    public static long? Verify(byte[] secret, string? code, DateTimeOffset now, long? lastStep = null)
    {
        // Spaces are removed, so "123 456" is accepted.
        code = code?.Replace(" ", "", StringComparison.Ordinal).Trim();
        if (code is not { Length: 6 } || !code.All(char.IsAsciiDigit))
            return null;
        var current = now.ToUnixTimeSeconds() / 30;
        // Three steps are checked (±30 s). The earliest matching step is returned.
        for (var step = current - 1; step <= current + 1; step++)
        {
            // Steps up to lastStep are skipped, so a used code cannot be replayed.
            if ((lastStep is null || step > lastStep) && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Code(secret, step)), Encoding.ASCII.GetBytes(code)))
                return step;
        }
        return null;
    }

    private static string Code(byte[] secret, long step)
    {
        // The counter is 8 bytes big-endian, as RFC 4226 requires.
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian)
            Array.Reverse(counter);
        var hash = HMACSHA1.HashData(secret, counter);
        // The offset is 0–15, so offset + 3 is at most 18, inside the 20-byte hash.
        var offset = hash[^1] & 0x0f;
        // The top bit is masked, so the value stays a non-negative 31-bit number.
        var value = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        // For example, 2,001,234 gives "001234".
        return (value % 1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A recovery code: ten Base32 characters as two groups of five.</summary>
    public static string NewRecoveryCode()
    {
        // 7 bytes give 56 bits, which is 12 characters. Keeping 10 leaves 50 random bits.
        var code = Base32(RandomNumberGenerator.GetBytes(7))[..10];
        return code[..5] + "-" + code[5..];
    }

    /// <summary>
    /// The check ignores case and dashes. A 6-digit TOTP code can never pass it.
    /// </summary>
    public static bool IsRecoveryCode(string? code) => Normalized(code) is { Length: 10 } value && value.All(Alphabet.Contains);

    /// <summary>The stored form of a recovery code (SHA-256, hex), independent of case and dashes.</summary>
    public static string HashRecoveryCode(string code) => Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(Normalized(code))));

    private static string Normalized(string? code) =>
        (code ?? "").Replace("-", "", StringComparison.Ordinal).Replace(" ", "", StringComparison.Ordinal).Trim().ToUpperInvariant();

    private static string Base32(byte[] data)
    {
        var text = new StringBuilder();
        // 5 bits go into each character, and the last character is padded with zero bits. No "="
        // is added: 20 bytes give 32 characters, and 7 bytes give 12.
        for (int bit = 0; bit < data.Length * 8; bit += 5)
        {
            var value = 0;
            for (int i = 0; i < 5; i++)
            {
                var position = bit + i;
                value = (value << 1) | (position < data.Length * 8 ? (data[position / 8] >> (7 - position % 8)) & 1 : 0);
            }
            text.Append(Alphabet[value]);
        }
        return text.ToString();
    }
}
