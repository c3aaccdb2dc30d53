/*
 * Returns the stored activation code, or makes a random one and stores it on first use so later
 * calls return the same code.
 */
using System.Security.Cryptography;
using System.Text;
using WebHost;

namespace Reconciliation;

public static class ActivationCodes
{
    public static string GetOrCreateActivationCode()
    {
        string? stored = ActivationStore.GetCode();
        if (!string.IsNullOrWhiteSpace(stored)) return stored;
        string chars = Resources.Messages.ActivationCodeAlphabet();
        byte[] bytes = RandomNumberGenerator.GetBytes(15);
        StringBuilder sb = new();
        for (int i = 0; i < bytes.Length; i++)
        {
            // Fifteen random bytes each pick one alphabet character. A dash before every fifth
            // character after the first gives three groups of five.
            if (i > 0 && i % 5 == 0) sb.Append('-');
            sb.Append(chars[bytes[i] % chars.Length]);
        }
        string generated = sb.ToString();
        ActivationStore.SetCode(generated);
        return generated;
    }

    public static string TryGetActivationCode()
    {
        // Any failure reading the store yields an empty string instead of an exception.
        try { return ActivationStore.GetCode() ?? Resources.Messages.EmptyValue(); } catch { return Resources.Messages.EmptyValue(); }
    }
}
