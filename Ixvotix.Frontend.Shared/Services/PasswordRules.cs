/*
 * Checks a new password against three rules in a fixed order and returns the key of the first rule
 * it breaks, or null if it passes. The rules are length, then weakness, then containing the
 * username. Weakness covers a case-insensitive blocklist, two or fewer distinct characters, or a
 * run with a constant step of one character code.
 */
using System.Collections.Frozen;

namespace Ixvotix.Frontend.Shared.Services;

/// <summary>Server-independent policy used when an account is created or its password changes.
/// Existing accounts are not disabled; login and administration complete their mandatory change.</summary>
public static class PasswordRules
{
    public const int MinimumLength = 10;
    public const int MaximumLength = 512;

    /// <summary>Returns a localization key for the first rule the password violates.</summary>
    public static string? Problem(string password, string? username = null)
    {
        // Both too short and too long map to the same key. A null password also ends here.
        if (password is null || password.Length is < MinimumLength or > MaximumLength)
        {
            return "PasswordTooShort";
        }
        // "abababab12" has four distinct characters, so it passes this test. "aaaaabbbbb" has only
        // two, so it fails.
        if (Common.Contains(password) || password.Distinct().Count() <= 2 || IsSequence(password))
        {
            return "PasswordTooCommon";
        }
        // Usernames shorter than three characters are not checked, so very short names cannot
        // reject most passwords.
        if (username is { Length: >= 3 } && password.Contains(username.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return "PasswordContainsName";
        }
        return null;
    }

    /// <summary>Rejects a run such as 12345678 or fedcba, including long extensions.</summary>
    private static bool IsSequence(string password)
    {
        // Difference of character codes, e.g. '2' - '1' = 1.
        int Step(int index) => password[index + 1] - password[index];

        // The length check has already guaranteed at least ten characters, so index 1 exists.
        var step = Step(0);
        if (Math.Abs(step) != 1)
        {
            return false;
        }
        // Every following step must equal the first. "9876543210" keeps a step of -1 and is
        // rejected, while "1234567899" breaks at the end and passes.
        for (var index = 1; index < password.Length - 1; index++)
        {
            if (Step(index) != step)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Case-insensitive, so "PASSWORD123" matches "password123".
    /// </summary>
    private static readonly System.Collections.Frozen.FrozenSet<string> Common =
        new[]
        {
            "1234567890", "12345678910", "123456789a", "1q2w3e4r5t", "1qaz2wsx3edc", "abcdefghij", "asdfghjkl1",
            "passwort123", "password123", "password12", "password1!", "passwort1!", "qwertyuiop", "qwertzuiop",
            "qwertz1234", "qwerty1234", "iloveyou12", "letmein123", "welcome123", "willkommen", "willkommen1",
            "hallo12345", "hallo123456", "sommer2024", "sommer2025", "sommer2026", "winter2025", "winter2026",
            "fussball12", "fußball123", "schalke04!", "dortmund09", "bayern1900", "admin12345", "administrator",
            "changeme123", "ixvotix12345", "sortysorty", "0987654321", "1111111111", "0000000000", "superman123",
            "dragon1234", "monkey1234", "football12", "baseball12", "princess12", "sunshine12", "trustno1234",
            "starwars12", "master1234", "geheim1234", "geheimnis1", "kennwort12", "passwort12",
            "passwort1234", "password1234", "zaq12wsxcde", "asdf123456", "qwer123456", "1q2w3e4r5t6y",
            "a1b2c3d4e5", "123qweasdzxc"
        }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
}
