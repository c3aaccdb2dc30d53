/*
 * Stores string and decimal settings through SqliteStore, scoped per company: a key is scoped by
 * appending a separator and the trimmed company name. Reads fall back from the scoped key to the
 * bare key and then to a default. When no company is passed, the active company read from
 * SqliteStore is used.
 */
using WebHost;
using Resources;
using Microsoft.Data.Sqlite;
using System;
using System.Globalization;

namespace Reconciliation
{
   public static class SettingStore
   {
      private static string ScopedKey(string key, string company) =>
            key + Messages.cu() + (company ?? Messages.s()).Trim();

      private static string ActiveCompany => (SqliteStore.GetValue(Messages.J()) ?? Messages.s()).Trim();

        /// <summary>
        /// Blank or whitespace stored values count as missing, so for key K and company C it tries
        /// K scoped to C, then bare K, then defaultValue.
        /// </summary>
        public static string GetSetting(string key, string defaultValue = "", string company = null)
      {
         company = string.IsNullOrWhiteSpace(company) ? ActiveCompany : company.Trim();

         if (company.Length > 0)
         {
            string scoped = SqliteStore.GetValue(ScopedKey(key, company));
            if (!string.IsNullOrWhiteSpace(scoped))
               return scoped;
         }

         string value = SqliteStore.GetValue(key);
         if (!string.IsNullOrWhiteSpace(value))
            return value;

         return defaultValue;
      }

        /// <summary>
        /// Writes only the scoped key when a company is known and only the bare key when none is,
        /// so the bare fallback read by GetSetting is never overwritten while a company is active.
        /// </summary>
        public static void SetSetting(string key, string value, string company = null)
      {
         company = string.IsNullOrWhiteSpace(company) ? ActiveCompany : company.Trim();
         if (value == null)
            value = Messages.s();

         if (company.Length > 0)
            SqliteStore.SetValue(ScopedKey(key, company), value);
         else
            SqliteStore.SetValue(key, value);
      }

        /// <summary>
        /// Runs one parameterised command with the company, the key and the key plus a suffix, and
        /// returns its affected-row count. It then stores the company under the bare key directly,
        /// without company scoping.
        /// </summary>
        public static int UpsertSetting(string key, string company)
      {
         if (company == null)
            company = Messages.s();

         using (var connection = SqliteStore.OpenConnection())
         using (var command = connection.CreateCommand())
         {
            command.CommandText = Messages.agF();
            command.Parameters.AddWithValue(Messages.agf(), company);
            command.Parameters.AddWithValue(Messages.dh(), key);
            command.Parameters.AddWithValue(Messages.agG(), key + Messages.agg());
            int removed = command.ExecuteNonQuery();
            SqliteStore.SetValue(key, company);
            return removed;
         }
      }

        public static decimal GetDecimalSetting(string key, decimal defaultValue, string company = null)
      {
         string value = GetSetting(key, Messages.s(), company);
         // Invariant culture with NumberStyles.Any accepts input such as "1,234.5" as 1234.5; a
         // missing or unparsable value gives defaultValue.
         if (!decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal parsed))
            return defaultValue;
         return parsed;
      }

        public static void SetDecimalSetting(string key, decimal value, string company = null)
      {
         SetSetting(key, value.ToString(CultureInfo.InvariantCulture), company);
      }
   }
}
