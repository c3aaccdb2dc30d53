/*
 * Returns a stored reference code, creating and saving one the first time it is needed.
 * GetCodeOrDefault only reads the stored code and never creates one.
 */
using System.Security.Cryptography;
using System.Text;
using App.Accounting;
using App.Strings;

namespace Allocation;

public static class ReferenceCodes
{
    public static string GetOrCreateCode()
    {
        var stored = SecureSettings.LoadTertiaryValue();
        if (!string.IsNullOrWhiteSpace(stored))
            return stored;

        var bytes = RandomNumberGenerator.GetBytes(15);
        var builder = new StringBuilder();
        for (int index = 0; index < bytes.Length; index++)
        {
            // Fifteen bytes with a dash before every fifth index give three groups of five
            // characters.
            if (index > 0 && index % 5 == 0) builder.Append('-');
            // Each byte picks one character of the GetString950 alphabet by remainder.
            builder.Append(StringTable.GetString950()[bytes[index] % StringTable.GetString950().Length]);
        }
        string code = builder.ToString();
        SecureSettings.SaveTertiaryValue(code);
        return code;
    }

    public static string GetCodeOrDefault()
    {
        try
        {
            return SecureSettings.LoadTertiaryValue() ?? StringTable.DecodedString35();
        }
        catch
        {
            // Any read failure gives the DecodedString35 value instead of an exception.
            return StringTable.DecodedString35();
        }
    }
}
