/*
 * Stores a few string settings under the current user's registry, encrypted with AES-CBC using a
 * key derived by PBKDF2 from a machine id. Each setter trims or defaults its input, then
 * WriteValue encrypts it with a fresh random IV. Each getter goes through ReadValue, which tries
 * every machine id candidate in turn. If a value only decrypts under a later candidate, it is
 * rewritten under the current key. Derived keys and the candidate list are cached statically.
 * ActivityLog appends timestamped lines to a file under local application data, with writes
 * serialized by one lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using App.Strings;
using Microsoft.Win32;

namespace App.Accounting
{
    public static class SecureSettings
    {
        private const string RegistryKeyPath = "Software\\TaldeTor\\Settings";

        public const string DefaultServerUrl = "http://localhost:9000";

        /// <summary>
        /// Set only when the candidate list is non-empty, so an empty result is rebuilt on the next
        /// call. Volatile so other threads see the assigned list. Concurrent first calls may each
        /// build a list; the last assignment wins.
        /// </summary>
        private static volatile IReadOnlyList<string> cachedMachineIds;

        /// <summary>
        /// Salt for the PBKDF2 key derivation in GetKey.
        /// </summary>
        private static readonly byte[] KeySalt = Encoding.UTF8.GetBytes(StringTable.GetString2903());

        /// <summary>
        /// Mixed with the machine id to derive the fixed IV used by unprefixed entries in
        /// TryDecrypt.
        /// </summary>
        private static readonly byte[] IvSalt = Encoding.UTF8.GetBytes(StringTable.GetString2904());

        /// <summary>
        /// Keyed by machine id, with null mapped to a fixed string. Each derivation costs 10000
        /// HMAC rounds, so it runs once per id.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte[]> KeyCache = new ConcurrentDictionary<string, byte[]>();

        private const string EncryptedPrefix = "v2:";

        public static string LoadPrimaryValue()
        {
            // Falls back to the string-table default when ReadValue yields null or empty text,
            // which covers missing, unreadable and undecryptable entries.
            string s = ReadValue(StringTable.GetString2896());
            if (!string.IsNullOrEmpty(s))
            {
                return s;
            }

            return StringTable.GetString2897();
        }

        public static void SavePrimaryValue(string PartyLedgerSql)
        {
            // Null input stores the same default that LoadPrimaryValue falls back to; other input
            // is trimmed first.
            WriteValue(StringTable.GetString2896(), PartyLedgerSql?.Trim() ?? StringTable.GetString2897());
        }

        public static string LoadSecondaryValue()
        {
            return ReadValue(StringTable.GetString2898());
        }

        public static void SaveSecondaryValue(string sql)
        {
            WriteValue(StringTable.GetString2898(), sql?.Trim() ?? StringTable.DecodedString35());
        }

        public static string LoadTertiaryValue()
        {
            return ReadValue(StringTable.GetString2899());
        }

        public static void SaveTertiaryValue(string sql)
        {
            // Unlike the other setters, the value is stored without trimming.
            WriteValue(StringTable.GetString2899(), sql ?? StringTable.DecodedString35());
        }

        public static string LoadQuaternaryValue()
        {
            return ReadValue(StringTable.GetString2900());
        }

        public static void SaveQuaternaryValue(string sql)
        {
            WriteValue(StringTable.GetString2900(), sql?.Trim() ?? StringTable.DecodedString35());
        }

        private static string ReadValue(string subKey)
        {
            string text;
            try
            {
                using RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(StringTable.GetString2901());
                text = registryKey?.GetValue(subKey) as string;
            }
            catch
            {
                // Registry errors never escape; the caller gets the fixed fallback string.
                return StringTable.DecodedString35();
            }

            if (string.IsNullOrEmpty(text))
            {
                return StringTable.DecodedString35();
            }

            // Candidates are tried in order, and the first successful decryption wins.
            IReadOnlyList<string> machineIdCandidates = GetMachineIdCandidates();
            for (int i = 0; i < machineIdCandidates.Count; i++)
            {
                if (TryDecrypt(text, machineIdCandidates[i], out var plaintext))
                {
                    // A match at i > 0 means the value was written under a non-first id.
                    // Re-encrypting it with the current key means later reads succeed on the first
                    // candidate. A failed rewrite is ignored and the plaintext is still returned.
                    if (i > 0)
                    {
                        try
                        {
                            using RegistryKey registryKey2 = Registry.CurrentUser.CreateSubKey(StringTable.GetString2901());
                            registryKey2?.SetValue(subKey, Encrypt(plaintext));
                        }
                        catch
                        {
                        }
                    }

                    return plaintext;
                }
            }

            return StringTable.DecodedString35();
        }

        /// <summary>
        /// Returns true only when a non-empty value exists and no candidate id decrypts it. A
        /// missing value or a registry error counts as false.
        /// </summary>
        public static bool HasUndecryptableValue(string subKey)
        {
            string text;
            try
            {
                using RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(StringTable.GetString2901());
                text = registryKey?.GetValue(subKey) as string;
            }
            catch
            {
                return false;
            }

            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            foreach (string item in GetMachineIdCandidates())
            {
                if (TryDecrypt(text, item, out var _))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool HasInvalidQuaternaryValue()
        {
            return HasUndecryptableValue(StringTable.GetString2900());
        }

        /// <summary>
        /// Every save produces new ciphertext because Encrypt generates a random IV. Exceptions are
        /// swallowed, so a failed save is silent.
        /// </summary>
        private static void WriteValue(string subKey, string value)
        {
            try
            {
                using RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(StringTable.GetString2901());
                registryKey?.SetValue(subKey, Encrypt(value));
            }
            catch
            {
            }
        }

        private static byte[] GetCurrentKey()
        {
            return GetKey(MachineIdentity.GetMachineId());
        }

        private static byte[] GetKey(string machineId)
        {
            return KeyCache.GetOrAdd(machineId ?? StringTable.DecodedString35(), (string id) =>
            {
                // net48 has no Rfc2898DeriveBytes.Pbkdf2 (and its constructor refuses salts under 8 bytes):
                // PBKDF2-HMAC-SHA256 over the UTF-8 id, 10000 iterations, one 32-byte block.
                using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(id));
                // This is PBKDF2's U1 = HMAC(salt || INT(1)), with the big-endian block index 1.
                // The key starts as U1, and the loop XORs in U2 through U10000. The 32-byte
                // SHA-256 output gives an AES-256 key.
                byte[] block = hmac.ComputeHash([.. KeySalt, 0, 0, 0, 1]), key = (byte[])block.Clone();
                for (int i = 1; i < 10000; i++)
                {
                    block = hmac.ComputeHash(block);
                    for (int j = 0; j < key.Length; j++) key[j] ^= block[j];
                }
                return key;
            });
        }

        private static IReadOnlyList<string> GetMachineIdCandidates()
        {
            IReadOnlyList<string> readOnlyList = cachedMachineIds;
            if (readOnlyList != null)
            {
                return readOnlyList;
            }

            List<string> list = new List<string>();
            try
            {
                // Primary id first. If it throws, the fallback id becomes the first candidate.
                list.Add(MachineIdentity.GetMachineId());
            }
            catch
            {
            }

            try
            {
                string text = MachineIdentity.GetFallbackMachineId();
                // The fallback is added only if it is non-blank and differs from the primary id,
                // so one id is never tried twice.
                if (!string.IsNullOrWhiteSpace(text) && !list.Contains(text))
                {
                    list.Add(text);
                }
            }
            catch
            {
            }

            list.RemoveAll(string.IsNullOrWhiteSpace);
            if (list.Count > 0)
            {
                cachedMachineIds = list;
            }

            return list;
        }

        private static bool TryDecrypt(string encrypted, string machineId, out string plaintext)
        {
            // Preset so the out parameter holds the fallback string on every failure path.
            plaintext = StringTable.DecodedString35();
            try
            {
                using Aes aes = Aes.Create();
                aes.Key = GetKey(machineId);
                aes.Mode = CipherMode.CBC;
                byte[] array;
                // Prefixed entries are base64 of the 16-byte IV followed by the ciphertext, as
                // laid out by Encrypt.
                if (encrypted.StartsWith(StringTable.GetString2902()))
                {
                    byte[] array2 = Convert.FromBase64String(encrypted.Substring(StringTable.GetString2902().Length));
                    // At least one byte of ciphertext must follow the IV. For example, 48 decoded
                    // bytes split into a 16-byte IV and 32 bytes of ciphertext.
                    if (array2.Length <= 16)
                    {
                        return false;
                    }

                    byte[] array3 = new byte[16];
                    array = new byte[array2.Length - 16];
                    Buffer.BlockCopy(array2, 0, array3, 0, 16);
                    Buffer.BlockCopy(array2, 16, array, 0, array.Length);
                    aes.IV = array3;
                }
                else
                {
                    // Unprefixed entries hold only ciphertext. Their IV is the first 16 bytes of
                    // SHA-256(IvSalt || UTF-8 machine id), so it depends on the id.
                    array = Convert.FromBase64String(encrypted);
                    byte[] array4 = SHA256.HashData([.. IvSalt, .. Encoding.UTF8.GetBytes(machineId)]);
                    byte[] array5 = new byte[16];
                    Array.Copy(array4, array5, 16);
                    aes.IV = array5;
                }

                using ICryptoTransform cryptoTransform = aes.CreateDecryptor();
                // A wrong key normally fails the default PKCS7 padding check. That throws, and the
                // catch reports it as false.
                plaintext = Encoding.UTF8.GetString(cryptoTransform.TransformFinalBlock(array, 0, array.Length));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Always uses the current machine id's key and the prefixed format, so the prefixed branch
        /// of TryDecrypt reads it back.
        /// </summary>
        private static string Encrypt(string plaintext)
        {
            byte[] key = GetCurrentKey();
            using Aes aes = Aes.Create();
            aes.Key = key;
            aes.Mode = CipherMode.CBC;
            aes.GenerateIV();
            using ICryptoTransform cryptoTransform = aes.CreateEncryptor();
            byte[] bytes = Encoding.UTF8.GetBytes(plaintext);
            byte[] array = cryptoTransform.TransformFinalBlock(bytes, 0, bytes.Length);
            // Layout is IV then ciphertext. For example, a 5-byte plaintext pads to one 16-byte
            // block, giving 32 bytes and 44 base64 characters after the prefix.
            byte[] array2 = new byte[16 + array.Length];
            Buffer.BlockCopy(aes.IV, 0, array2, 0, 16);
            Buffer.BlockCopy(array, 0, array2, 16, array.Length);
            return StringTable.GetString2902() + Convert.ToBase64String(array2);
        }
    }

    /// <summary>
    /// Each public method differs only in the level string it passes to Write.
    /// </summary>
    internal static class ActivityLog
    {
        private static readonly object SyncRoot = new object();

        public static void LogPrimary(string message, string details)
        {
            Write(StringTable.GetString2905(), message, details);
        }

        public static void LogSecondary(string message, string details)
        {
            Write(StringTable.GetString2906(), message, details);
        }

        public static void LogTertiary(string message, string details)
        {
            Write(StringTable.GetString2907(), message, details);
        }

        private static void Write(string level, string message, string details)
        {
            try
            {
                // The lock serializes appends within the process, so concurrent lines do not
                // interleave. The directory is created on each call, so a deleted folder is
                // recreated.
                lock (SyncRoot)
                {
                    string path = GetLogPath();
                    string directoryName = Path.GetDirectoryName(path);
                    if (!string.IsNullOrWhiteSpace(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }

                    // The format arguments are the local timestamp, level, message, details (null
                    // becomes empty) and a trailing newline.
                    string value = string.Format(StringTable.GetString2908(), DateTime.Now.ToString(StringTable.DecodedString257()), level, message, details ?? string.Empty, Environment.NewLine);
                    File.AppendAllText(path, value, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        private static string GetLogPath()
        {
            // Resolves to two nested folders under the user's LocalApplicationData, followed by
            // the file name.
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString2909(), StringTable.GetString2910()), StringTable.GetString2911());
        }
    }
}
