using System;
using System.Collections.Generic;
using System.Globalization;
using Allocation;
using App.Strings;
using Ledger;
using Microsoft.Data.Sqlite;

namespace App.Accounting
{
	public static class SyncStateStore
    {
        private static string DirtyKey(string name) => StringTable.DirtyKeyPrefix() + name;
        private static string TimestampKey(string name) => StringTable.TimestampKeyPrefix() + name;
        private static string CachedKey(string name) => StringTable.CachedKeyPrefix() + name;
        private static string PinnedKey(string name) => StringTable.PinnedKeyPrefix() + name;
        private static readonly string[] Tables = new string[14]
        {
            StringTable.SyncTable1(),
            StringTable.SyncTable2(),
            StringTable.SyncTable3(),
            StringTable.SyncTable4(),
            StringTable.SyncTable5(),
            StringTable.SyncTable6(),
            StringTable.SyncTable7(),
            StringTable.SyncTable8(),
            StringTable.SyncTable9(),
            StringTable.SyncTable10(),
            StringTable.SyncTable11(),
            StringTable.SyncTable12(),
            StringTable.SyncTable13(),
            StringTable.SyncTable14()
        };
        public static bool IsPinned(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            try { return LocalDatabase.ReadValue(PinnedKey(name)) == StringTable.FlagOn(); }
            catch { return false; }
        }

        public static void SetPinned(string name, bool pinned)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            LocalDatabase.SaveValue(PinnedKey(name), pinned ? StringTable.FlagOn() : StringTable.DecodedString35());
        }

        public static DateTime GetPageMonth(string name)
        {
            if (IsPinned(name)) {
                var booksFrom = FiscalYearService.GetBooksFrom(name);
                if (booksFrom.HasValue)
                    return new DateTime(booksFrom.Value.Year, booksFrom.Value.Month, 1);
            }
            var stored = GetTimestamp(name);
            return stored ?? FiscalYearService.GetFinancialYearStart(DateTime.Today, name);
        }

        public static void MarkCached(string name, DateTime? month = null, bool pin = false)
        {
            if (string.IsNullOrWhiteSpace(name))
                return;
            LocalDatabase.SaveValue(CachedKey(name), StringTable.FlagOn());

            SetDirty(name, true);
            if (pin)
                SetPinned(name, true);

            if (GetTimestamp(name) == null) {
                SetTimestamp(name, month ?? FiscalYearService.GetFinancialYearStart(DateTime.Today, name));
            }
        }
        private static List<string> GetCachedNames()
        {
            var names = new List<string>();
            try
            {
                using var connection = LocalDatabase.OpenConnection();
                using var command = connection.CreateCommand();
                command.CommandText = StringTable.CachedKeysQuery();
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (reader.IsDBNull(0)) continue;
                    var name = reader.GetString(0).Substring(StringTable.CachedKeyPrefix().Length);
                    if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
                }
            }
            catch (Exception ex) { ServiceGateway.LogError(StringTable.CachedKeysError(), ex); }
            return names;
        }
        public static DateTime? GetTimestamp(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            try
            {
                var value = LocalDatabase.ReadValue(TimestampKey(name));
                if (string.IsNullOrWhiteSpace(value)) { return null; }
                return DateTime.TryParseExact(value, StringTable.MonthFormat(), null, DateTimeStyles.None, out var parsed)? parsed : null;
            }
            catch { return null; }
        }

        public static void SetTimestamp(string name, DateTime month)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            LocalDatabase.SaveValue(TimestampKey(name), new DateTime(month.Year, month.Month, 1).ToString(StringTable.MonthFormat()));
        }

        public static bool IsDirty(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            try { return !string.Equals(LocalDatabase.ReadValue(DirtyKey(name)), StringTable.FlagOn(), StringComparison.Ordinal); }
            catch { return true; }
        }

        public static void SetDirty(string name, bool dirty)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            LocalDatabase.SaveValue(DirtyKey(name), dirty ? StringTable.DecodedString35() : StringTable.FlagOn());
            if (dirty)
            {
                try
                {
                    var license = LicenseService.CheckLicense();
                    if (license.HasAppSerial) BlobClient.SendNotification(license.AppSerial, name);
                }
                catch (Exception ex) { ServiceGateway.LogError(StringTable.CloudCleanupError(), ex); }
            }
        }
        public static List<SyncItem> GetSyncItems()
        {
            var itemsByName = new Dictionary<string, SyncItem>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var connection = LocalDatabase.OpenConnection();
                using var command = connection.CreateCommand();
                command.CommandText = StringTable.SyncItemsQuery();
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (reader.IsDBNull(0)) continue;
                    var name = reader.GetString(0);
                    var count = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                    itemsByName[name] = new SyncItem { Name = name, Count = count, IsLocal = count > 0 };
                }
            }
            catch (Exception ex) { ServiceGateway.LogError(StringTable.SyncItemsError(), ex); }
            // 帶上設定中稍後加入、從未上傳任何訊息的分享組。
            foreach (var name in GetCachedNames())
                if (!itemsByName.ContainsKey(name))
                    itemsByName[name] = new SyncItem { Name = name, Count = 0, IsLocal = false };
            var items = new List<SyncItem>(itemsByName.Values);
            foreach (var item in items)
            {
                item.Dirty = IsDirty(item.Name);
                item.Pinned = IsPinned(item.Name);
                item.LastUpdated = item.Pinned ? GetPageMonth(item.Name) : (GetTimestamp(item.Name) ?? DateTime.MinValue);
            }
            items.Sort((x, y) => string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase));
            return items;
        }
        public static (DateTime?, long) GetSnapshotInfo(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return (null, 0);
            try
            {
                var value = LocalDatabase.ReadValue(StringTable.SnapshotKeyPrefix() + name);
                if (string.IsNullOrWhiteSpace(value)) return (null, 0);
                var parts = value.Split('|');
                if (!DateTime.TryParse(parts[0], null, DateTimeStyles.RoundtripKind, out var taken))
                    return (null, 0);
                long size = 0;
                if (parts.Length > 1) long.TryParse(parts[1], out size);
                return (taken, size);
            }
            catch { return (null, 0); }
        }
        public static bool ContainsItem(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            foreach (var item in GetSyncItems())  if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static string ResetPage(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return StringTable.EmptyNameMessage();
            SetDirty(name, false);

            string cloudResult;
            var license = LicenseService.CheckLicense();
            if (!license.HasAppSerial)
                cloudResult = StringTable.CloudDeletePrefix() + license.ErrorMessage;
            else
            {
                var deleted = BlobClient.DeleteFile(license.AppSerial, name);
                cloudResult = deleted.Succeeded ? StringTable.DecodedString35() : StringTable.CloudDeletePrefix() + deleted.Message;
            }
            var localResult = DeleteRecords(name);
            try
            {
                LocalDatabase.SaveValue(CachedKey(name), StringTable.DecodedString35());
                LocalDatabase.SaveValue(DirtyKey(name), StringTable.DecodedString35());
                LocalDatabase.SaveValue(TimestampKey(name), StringTable.DecodedString35());
                LocalDatabase.SaveValue(PinnedKey(name), StringTable.DecodedString35());
            }
            catch { /* best-effort */ }
            return localResult.StartsWith(StringTable.DeleteSucceededPrefix(), StringComparison.OrdinalIgnoreCase) ? localResult + cloudResult
                : StringTable.DeleteFailedPrefix() + (cloudResult == StringTable.DecodedString35() ? StringTable.CloudDeleteDone() : cloudResult);
        }

        public static string DeleteRecords(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return StringTable.EmptyNameMessage();
            try
            {
                using var connection = LocalDatabase.OpenConnection();
                using var transaction = connection.BeginTransaction();
                foreach (var table in Tables)
                {
                    using var command = connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText = StringTable.DeleteFromPrefix() + table + StringTable.DeleteWhereSuffix();
                    command.Parameters.AddWithValue(StringTable.NameParameter(), name);
                    try { _= command.ExecuteNonQuery(); } catch (SqliteException) { /* 表不存在（舊版資料庫）— 靜默略過 */ }
                }
                transaction.Commit();
                return StringTable.RecordsDeletedMessage();
            }
            catch (Exception ex)
            {
                ServiceGateway.LogError(StringTable.DeleteRecordsError(), ex);
                return StringTable.DeleteRecordsFailedPrefix() + ex.Message;
            }
        }

        public class SyncItem
        {
            public string Name { get; set; } = StringTable.DecodedString35();
            public int Count { get; set; }
            public bool Dirty { get; set; } = true;
            public DateTime LastUpdated { get; set; }
            public bool Pinned { get; set; }
            public bool IsLocal { get; set; }
        }
    }
}
