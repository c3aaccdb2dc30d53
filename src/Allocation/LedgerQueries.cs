/*
 * Keeps per-company accounting data in a local SQLite database reached through LocalDatabase:
 * ledger name lists, vouchers, bill items, valuations, bill rows, ledger masters, and a few
 * settings held as stored values. Most readers open their own connection and run a query whose
 * text comes from StringTable, with the company id bound as a parameter. They then map each row
 * into a model. Most savers delete a company's rows and reinsert the given list inside one
 * transaction. Bill rows are identified by the composite key BuildBillKey makes, which
 * MergeBillRows, SaveBillKeys, DeleteBillKeys and the nested GroupMatcher all rebuild, so a change
 * to that key format has to stay in step across them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using App.Accounting;
using App.Strings;
using Ledger;
using Microsoft.Data.Sqlite;
using TaldeTor.Models;

namespace Allocation;

/// <summary>
/// Each public method opens and disposes its own connection, so no two calls share a transaction.
/// The only static data are the readonly key arrays and SQL fragments below.
/// </summary>
public static class LedgerQueries
{
    /// <summary>
    /// SQL fragment giving a ledger's group in lower case. It uses BuiltInGroup when that is
    /// neither NULL nor equal to '', otherwise ParentGroup. For example, BuiltInGroup 'Sundry
    /// Debtors' gives 'sundry debtors'. A NULL BuiltInGroup with ParentGroup 'Trade Debtors' gives
    /// 'trade debtors'.
    /// </summary>
    private const string GroupExpression = "LOWER(COALESCE(NULLIF(BuiltInGroup,''), ParentGroup))";
    /// <summary>
    /// SQL predicate for debtors. When BuiltInGroup has a value, the ledger qualifies only if that
    /// value is exactly 'sundry debtors', ignoring case. Otherwise any ParentGroup containing
    /// 'debtor' qualifies. So ParentGroup 'Overseas Debtors' matches when BuiltInGroup is empty,
    /// but not when BuiltInGroup names some other group.
    /// </summary>
    private const string IsDebtorExpression = "(CASE WHEN COALESCE(BuiltInGroup,'') <> '' THEN LOWER(BuiltInGroup) = 'sundry debtors' ELSE LOWER(ParentGroup) LIKE '%debtor%' END)";
    /// <summary>
    /// Same rule as IsDebtorExpression for creditors: an exact 'sundry creditors' built-in group,
    /// otherwise 'creditor' anywhere in ParentGroup.
    /// </summary>
    private const string IsCreditorExpression = "(CASE WHEN COALESCE(BuiltInGroup,'') <> '' THEN LOWER(BuiltInGroup) = 'sundry creditors' ELSE LOWER(ParentGroup) LIKE '%creditor%' END)";

    /// <summary>
    /// Group names ResolveDefaultGroup refuses to return. A stored value is trimmed and lower-cased
    /// before the lookup, so an entry here can only match if it is itself lower case.
    /// </summary>
    private static readonly string[] IgnoredGroupNames = new string[] { StringTable.DecodedString331(), StringTable.DecodedString332(), StringTable.DecodedString333(), StringTable.DecodedString334(), StringTable.DecodedString335() };
    /// <summary>
    /// Stored-value keys ResolveDefaultGroup tries, in this order, first scoped to the company and
    /// then unscoped. The first entry is the key GetPreferredGroup and SavePreferredGroup use; the
    /// second is the one SaveDefaultGroup writes.
    /// </summary>
    private static readonly string[] DefaultGroupKeys = new string[] { StringTable.DecodedString170(), StringTable.DecodedString169(), StringTable.DecodedString336() };
    private static readonly string[] LegacyGroupKeys = new string[] { StringTable.DecodedString337(), StringTable.DecodedString338(), StringTable.DecodedString339() };

    /// <summary>
    /// Returns column 0 of every row the query yields, in query order. A blank company id returns
    /// an empty list without touching the database.
    /// </summary>
    public static List<string> GetLedgerNamesByGroup(string companyId)
    {
        var names = new List<string>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return names;
        }
        // Connection, command and reader are all disposed on leaving these blocks, including when
        // an exception escapes.
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            // The query text and parameter name come from StringTable; the company id is bound as
            // a parameter, not concatenated into the SQL.
            command.CommandText = StringTable.DecodedString43();
            command.Parameters.AddWithValue(StringTable.DecodedString44(), companyId);
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // GetString throws on a NULL value, so a row with a NULL name ends the read
                    // with an exception rather than adding null.
                    names.Add(reader.GetString(0));
                }
                return names;
            }
        }
    }

    /// <summary>
    /// Same shape as GetLedgerNamesByGroup, with a second parameter bound to the parent exactly as
    /// passed, untrimmed.
    /// </summary>
    public static List<string> GetLedgerNamesByGroupAndParent(string companyId, string parent)
    {
        var names = new List<string>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return names;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString45();
            command.Parameters.AddWithValue(StringTable.DecodedString44(), companyId);
            // The parent parameter has its own name from StringTable, distinct from the company
            // parameter used by every reader here.
            command.Parameters.AddWithValue(StringTable.DecodedString46(), parent);
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    names.Add(reader.GetString(0));
                }
                return names;
            }
        }
    }

    /// <summary>
    /// Runs its own query first. Only when that yields no names does it return
    /// GetLedgerNamesByParent instead, so an empty result from both gives an empty list.
    /// </summary>
    public static List<string> GetLedgerNamesOrFallback(string companyId)
    {
        var names = new List<string>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return names;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString47();
            command.Parameters.AddWithValue(StringTable.DecodedString44(), companyId);
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    names.Add(reader.GetString(0));
                }
                // The fallback call opens a second connection while this method's connection and
                // reader are still open inside the using blocks.
                return names.Count > 0 ? names : GetLedgerNamesByParent(companyId);
            }
        }
    }

    /// <summary>
    /// Uses a different query from GetLedgerNamesByGroup and doubles as the fallback for
    /// GetLedgerNamesOrFallback.
    /// </summary>
    public static List<string> GetLedgerNamesByParent(string companyId)
    {
        var names = new List<string>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return names;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString48();
            command.Parameters.AddWithValue(StringTable.DecodedString44(), companyId);
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    names.Add(reader.GetString(0));
                }
                return names;
            }
        }
    }

    /// <summary>
    /// Writes the snapshot by hand as compact JSON and stores it as one value under
    /// UsageSnapshotKey. A blank company id saves nothing. Rows are written as positional arrays
    /// [name, debit usage, credit usage, total vouchers] rather than objects, and LoadUsageSnapshot
    /// reads them back by position, so the order here must not change.
    /// </summary>
    public static void SaveUsageSnapshot(string companyId, LedgerUsageSnapshot snapshot)
    {
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return;
        }
        // A null snapshot is saved as a new empty one, so a later load still finds valid JSON.
        if (snapshot == null)
        {
            snapshot = new LedgerUsageSnapshot();
        }
        using (var stream = new MemoryStream())
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WritePropertyName(StringTable.DecodedString49());
            writer.WriteStartArray();
            // A null Rows list writes an empty array instead of failing.
            foreach (LedgerUsageRow row in snapshot.Rows ?? new List<LedgerUsageRow>())
            {
                writer.WriteStartArray();
                // A null ledger name is written as the same fallback text LoadUsageSnapshot
                // substitutes when a name is absent.
                writer.WriteStringValue(row.LedgerName ?? StringTable.DecodedString35());
                writer.WriteNumberValue(row.DebitUsage);
                writer.WriteNumberValue(row.CreditUsage);
                writer.WriteNumberValue(row.TotalVch);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
            // The two totals follow the rows array under their own property names, which
            // LoadUsageSnapshot looks up with the same StringTable entries.
            writer.WriteNumber(StringTable.DecodedString50(), snapshot.TotalCount);
            writer.WriteNumber(StringTable.DecodedString51(), snapshot.MaxUsage);
            writer.WriteEndObject();
            // Flush must run before ToArray because Utf8JsonWriter buffers its output; without it,
            // the stream could be missing the tail of the JSON.
            writer.Flush();
            // LocalDatabase.SaveValue takes text, so the UTF-8 bytes are decoded back into a
            // string before storing.
            LocalDatabase.SaveValue(UsageSnapshotKey(companyId), Encoding.UTF8.GetString(stream.ToArray()));
        }
    }

    /// <summary>
    /// Reverses SaveUsageSnapshot. A blank id or no stored value gives an empty snapshot.
    /// </summary>
    public static LedgerUsageSnapshot LoadUsageSnapshot(string companyId)
    {
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return new LedgerUsageSnapshot();
        }
        string json = LocalDatabase.ReadValue(UsageSnapshotKey(companyId));
        if (string.IsNullOrWhiteSpace(json))
        {
            return new LedgerUsageSnapshot();
        }
        // Any failure inside, such as malformed JSON, a non-array row, a non-numeric cell or a
        // non-integer total, discards everything read so far and returns an empty snapshot.
        try
        {
            var snapshot = new LedgerUsageSnapshot();
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                JsonElement root = document.RootElement;
                // Missing properties are tolerated: no rows property leaves the list empty, and
                // absent totals keep their defaults.
                if (root.TryGetProperty(StringTable.DecodedString49(), out JsonElement rows))
                {
                    foreach (JsonElement item in rows.EnumerateArray())
                    {
                        var values = new List<JsonElement>();
                        foreach (JsonElement value in item.EnumerateArray())
                        {
                            values.Add(value);
                        }
                        // Cells are read by position, and positions past the array's end take
                        // defaults. So a row ["Cash", 5] loads with DebitUsage 5 and with
                        // CreditUsage and TotalVch 0. This relies on a new LedgerUsageSnapshot
                        // having a non-null Rows list; otherwise the catch below returns an empty
                        // one.
                        snapshot.Rows.Add(new LedgerUsageRow
                        {
                            LedgerName = values.Count <= 0 ? StringTable.DecodedString35() : values[0].GetString() ?? StringTable.DecodedString35(),
                            DebitUsage = values.Count > 1 ? values[1].GetDouble() : 0d,
                            CreditUsage = values.Count > 2 ? values[2].GetDouble() : 0d,
                            TotalVch = values.Count > 3 ? values[3].GetDouble() : 0d
                        });
                    }
                }
                if (root.TryGetProperty(StringTable.DecodedString50(), out JsonElement total))
                {
                    // GetInt32 throws for a number with a fraction or outside the int range, which
                    // sends control to the catch and loses the whole snapshot.
                    snapshot.TotalCount = total.GetInt32();
                }
                if (root.TryGetProperty(StringTable.DecodedString51(), out JsonElement max))
                {
                    snapshot.MaxUsage = max.GetInt32();
                }
                return snapshot;
            }
        }
        catch
        {
            // Returns a fresh empty snapshot, never a partially filled one.
            return new LedgerUsageSnapshot();
        }
    }

    /// <summary>
    /// Maps each voucher row to a VoucherDetail by column name. Date keeps the raw stored text, and
    /// DisplayDate reformats it through TextHelper.ParseDate, falling back to the fixed text when
    /// parsing gives null. The due date and allocations are decoded by TryParseStoredDate and
    /// ParseAllocations.
    /// </summary>
    public static List<VoucherDetail> GetVouchers(string companyId)
    {
        var vouchers = new List<VoucherDetail>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return vouchers;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString52();
            command.Parameters.AddWithValue(StringTable.DecodedString44(), companyId);
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The raw date is read once and feeds both Date and DisplayDate. A NULL column
                    // arrives as DBNull, whose ToString gives an empty string rather than null.
                    string rawDate = reader[StringTable.DecodedString53()]?.ToString();
                    vouchers.Add(new VoucherDetail
                    {
                        Id = Convert.ToInt32(reader[StringTable.DecodedString54()]),
                        Date = rawDate,
                        DisplayDate = TextHelper.ParseDate(rawDate)?.ToString(StringTable.DecodedString55()) ?? StringTable.DecodedString35(),
                        VoucherType = reader[StringTable.DecodedString56()]?.ToString(),
                        VoucherNumber = reader[StringTable.DecodedString57()]?.ToString(),
                        LedgerName = reader[StringTable.DecodedString58()]?.ToString(),
                        ItemName = reader[StringTable.DecodedString59()]?.ToString(),
                        Amount = Convert.ToDouble(reader[StringTable.DecodedString60()]),
                        Rate = Convert.ToDouble(reader[StringTable.DecodedString61()]),
                        Discount = Convert.ToDouble(reader[StringTable.DecodedString62()]),
                        NetAmount = Convert.ToDouble(reader[StringTable.DecodedString63()]),
                        Freight = Convert.ToDouble(reader[StringTable.DecodedString64()]),
                        Penalty = Convert.ToDouble(reader[StringTable.DecodedString65()]),
                        Interest = Convert.ToDouble(reader[StringTable.DecodedString66()]),
                        Tax = Convert.ToDouble(reader[StringTable.DecodedString67()]),
                        Currency = reader[StringTable.DecodedString68()]?.ToString(),
                        Unit = reader[StringTable.DecodedString69()]?.ToString(),
                        Godown = reader[StringTable.DecodedString70()]?.ToString(),
                        Batch = reader[StringTable.DecodedString71()]?.ToString(),
                        Memo = reader[StringTable.DecodedString72()]?.ToString(),
                        DueDate = TryParseStoredDate(reader[StringTable.DecodedString73()]?.ToString(), out DateTime dueDate) ? dueDate : (DateTime?)null,
                        Party = reader[StringTable.DecodedString74()]?.ToString(),
                        Quantity = Convert.ToDouble(reader[StringTable.DecodedString75()]),
                        Allocations = ParseAllocations(reader[StringTable.DecodedString76()]?.ToString()),
                        LookupKey = reader[StringTable.DecodedString77()]?.ToString() ?? StringTable.DecodedString78(),
                        Notes = reader[StringTable.DecodedString79()]?.ToString()
                    });
                }
                return vouchers;
            }
        }
    }

    /// <summary>
    /// Replaces a company's vouchers by deleting every stored voucher for the id and then inserting
    /// each one. Commit runs only after the last insert, so an exception part way disposes the
    /// transaction uncommitted. There is no blank-id check, unlike the readers.
    /// </summary>
    public static void SaveVouchers(string companyId, List<VoucherDetail> vouchers)
    {
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            using (SqliteCommand delete = connection.CreateCommand())
            {
                delete.CommandText = StringTable.DecodedString80();
                delete.Parameters.AddWithValue(StringTable.DecodedString44(), companyId);
                delete.ExecuteNonQuery();
            }
            // Each voucher gets a fresh command, and all parameters are bound again per row.
            foreach (VoucherDetail voucher in vouchers)
            {
                using (SqliteCommand insert = connection.CreateCommand())
                {
                    insert.CommandText = StringTable.DecodedString81();
                    insert.Parameters.AddWithValue(StringTable.DecodedString44(), companyId);
                    insert.Parameters.AddWithValue(StringTable.DecodedString82(), voucher.Date ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString83(), voucher.VoucherType ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString84(), voucher.VoucherNumber ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString85(), voucher.LedgerName ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString86(), voucher.ItemName ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString87(), voucher.Amount);
                    insert.Parameters.AddWithValue(StringTable.DecodedString88(), voucher.Rate);
                    insert.Parameters.AddWithValue(StringTable.DecodedString89(), voucher.Discount);
                    insert.Parameters.AddWithValue(StringTable.DecodedString90(), voucher.NetAmount);
                    insert.Parameters.AddWithValue(StringTable.DecodedString91(), voucher.Freight);
                    insert.Parameters.AddWithValue(StringTable.DecodedString92(), voucher.Penalty);
                    insert.Parameters.AddWithValue(StringTable.DecodedString93(), voucher.Interest);
                    insert.Parameters.AddWithValue(StringTable.DecodedString94(), voucher.Tax);
                    insert.Parameters.AddWithValue(StringTable.DecodedString95(), voucher.Currency ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString96(), voucher.Unit ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString97(), voucher.Godown ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString98(), voucher.Batch ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString99(), voucher.Memo ?? StringTable.DecodedString35());
                    // A Quantity of zero or less is stored as the Amount instead. For example,
                    // Quantity 0 with Amount 250 stores 250, so a later read cannot tell the two
                    // cases apart.
                    insert.Parameters.AddWithValue(StringTable.DecodedString100(), voucher.Quantity > 0d ? voucher.Quantity : voucher.Amount);
                    // Allocations are stored as a JSON array of string arrays; see
                    // SerializeAllocations.
                    insert.Parameters.AddWithValue(StringTable.DecodedString101(), SerializeAllocations(voucher.Allocations));
                    insert.Parameters.AddWithValue(StringTable.DecodedString102(), voucher.LookupKey ?? StringTable.DecodedString78());
                    insert.Parameters.AddWithValue(StringTable.DecodedString103(), voucher.Notes ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString104(), voucher.Party ?? StringTable.DecodedString35());
                    // The due date is written in the first format TryParseStoredDate accepts,
                    // under invariant culture, so GetVouchers parses it back. A null due date is
                    // stored as SQL NULL rather than text.
                    insert.Parameters.AddWithValue(StringTable.DecodedString105(), (object)voucher.DueDate?.ToString(StringTable.DecodedString106(), CultureInfo.InvariantCulture) ?? DBNull.Value);
                    insert.ExecuteNonQuery();
                }
            }
            // Commit comes after the loop, so the delete and all inserts are meant to land
            // together.
            transaction.Commit();
        }
    }

    /// <summary>
    /// Reads bill items into BillSummary objects. Several columns named as in GetVouchers fill
    /// different properties here: the column GetVouchers reads as VoucherType fills Party, and the
    /// one it reads as Discount fills Amount.
    /// </summary>
    public static List<BillSummary> GetVoucherItems(string companyId)
    {
        var items = new List<BillSummary>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return items;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString107();
            command.Parameters.AddWithValue(StringTable.DecodedString44(), companyId);
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    string rawDate = reader[StringTable.DecodedString53()]?.ToString();
                    // The date handling, allocation parsing and LookupKey fallback match
                    // GetVouchers, so both readers show dates and allocations the same way.
                    items.Add(new BillSummary
                    {
                        Id = Convert.ToInt32(reader[StringTable.DecodedString54()]),
                        Date = rawDate,
                        DisplayDate = TextHelper.ParseDate(rawDate)?.ToString(StringTable.DecodedString55()) ?? StringTable.DecodedString35(),
                        Party = reader[StringTable.DecodedString56()]?.ToString(),
                        VoucherNumber = reader[StringTable.DecodedString57()]?.ToString(),
                        LedgerName = reader[StringTable.DecodedString108()]?.ToString(),
                        Amount = Convert.ToDouble(reader[StringTable.DecodedString62()]),
                        Unit = reader[StringTable.DecodedString69()]?.ToString(),
                        Currency = reader[StringTable.DecodedString68()]?.ToString(),
                        Reference = reader[StringTable.DecodedString109()]?.ToString(),
                        Allocations = ParseAllocations(reader[StringTable.DecodedString76()]?.ToString()),
                        LookupKey = reader[StringTable.DecodedString77()]?.ToString() ?? StringTable.DecodedString78(),
                        Tag = reader[StringTable.DecodedString79()]?.ToString()
                    });
                }
                return items;
            }
        }
    }

    /// <summary>
    /// Same delete-then-insert replacement as SaveVouchers, for bill items.
    /// </summary>
    public static void SaveVoucherItems(string companyId, List<BillSummary> items)
    {
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            using (SqliteCommand delete = connection.CreateCommand())
            {
                delete.CommandText = StringTable.DecodedString110();
                delete.Parameters.AddWithValue(StringTable.DecodedString44(), companyId);
                delete.ExecuteNonQuery();
            }
            foreach (BillSummary item in items)
            {
                using (SqliteCommand insert = connection.CreateCommand())
                {
                    insert.CommandText = StringTable.DecodedString111();
                    insert.Parameters.AddWithValue(StringTable.DecodedString44(), companyId);
                    insert.Parameters.AddWithValue(StringTable.DecodedString82(), item.Date ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString83(), item.Party ?? StringTable.DecodedString35());
                    // A null voucher number uses a different fallback text from the other text
                    // columns.
                    insert.Parameters.AddWithValue(StringTable.DecodedString84(), item.VoucherNumber ?? StringTable.DecodedString112());
                    // A blank ledger name is replaced by CashLedger.GetPrimaryLedger(null). A
                    // non-blank one is trimmed, so reads return the trimmed form.
                    insert.Parameters.AddWithValue(StringTable.DecodedString113(), string.IsNullOrWhiteSpace(item.LedgerName) ? CashLedger.GetPrimaryLedger(null) : item.LedgerName.Trim());
                    insert.Parameters.AddWithValue(StringTable.DecodedString89(), item.Amount);
                    insert.Parameters.AddWithValue(StringTable.DecodedString96(), item.Unit ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString95(), item.Currency ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString114(), item.Reference ?? StringTable.DecodedString35());
                    // The same allocation encoding as vouchers, so GetVoucherItems can decode it
                    // with ParseAllocations.
                    insert.Parameters.AddWithValue(StringTable.DecodedString101(), SerializeAllocations(item.Allocations));
                    insert.Parameters.AddWithValue(StringTable.DecodedString102(), item.LookupKey ?? StringTable.DecodedString78());
                    insert.Parameters.AddWithValue(StringTable.DecodedString103(), item.Tag ?? StringTable.DecodedString35());
                    insert.ExecuteNonQuery();
                }
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Reads bill references into LedgerEntry objects. AmountDecimals is the only nullable number
    /// and becomes null for a NULL column; the other numeric columns must hold values or Convert
    /// throws. Start and end dates go through TryParseStoredDate, so text in none of its formats
    /// becomes null rather than failing.
    /// </summary>
    public static List<LedgerEntry> GetBillReferences(string companyId)
    {
        var entries = new List<LedgerEntry>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return entries;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString115();
            command.Parameters.AddWithValue(StringTable.DecodedString44(), companyId);
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    entries.Add(new LedgerEntry
                    {
                        Id = Convert.ToInt32(reader[StringTable.DecodedString54()]),
                        Name = reader[StringTable.DecodedString59()]?.ToString(),
                        BillName = reader[StringTable.DecodedString116()]?.ToString(),
                        GroupName = reader[StringTable.DecodedString117()]?.ToString(),
                        ParentName = reader[StringTable.DecodedString118()]?.ToString(),
                        LedgerName = reader[StringTable.DecodedString58()]?.ToString(),
                        Address = reader[StringTable.DecodedString119()]?.ToString(),
                        State = reader[StringTable.DecodedString120()]?.ToString(),
                        AmountDecimals = reader[StringTable.DecodedString121()] is DBNull ? (int?)null : Convert.ToInt32(reader[StringTable.DecodedString121()]),
                        Amount = Convert.ToDouble(reader[StringTable.DecodedString122()]),
                        Credit = Convert.ToDouble(reader[StringTable.DecodedString123()]),
                        Balance = Convert.ToDouble(reader[StringTable.DecodedString124()]),
                        Email = reader[StringTable.DecodedString125()]?.ToString(),
                        City = reader[StringTable.DecodedString70()]?.ToString(),
                        Region = reader[StringTable.DecodedString71()]?.ToString(),
                        StartDate = TryParseStoredDate(reader[StringTable.DecodedString73()]?.ToString(), out DateTime startDate) ? startDate : (DateTime?)null,
                        EndDate = TryParseStoredDate(reader[StringTable.DecodedString126()]?.ToString(), out DateTime endDate) ? endDate : (DateTime?)null
                    });
                }
                return entries;
            }
        }
    }

    /// <summary>
    /// Reads stock rows into LedgerSummary objects. Beyond type conversion there is no
    /// transformation, and NULL numeric columns throw.
    /// </summary>
    public static List<LedgerSummary> GetStockRecords(string companyId)
    {
        var records = new List<LedgerSummary>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return records;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString127();
            command.Parameters.AddWithValue(StringTable.DecodedString44(), companyId);
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    records.Add(new LedgerSummary
                    {
                        Id = Convert.ToInt32(reader[StringTable.DecodedString54()]),
                        PartyName = reader[StringTable.DecodedString128()]?.ToString(),
                        Source = reader[StringTable.DecodedString117()]?.ToString(),
                        State = reader[StringTable.DecodedString129()]?.ToString(),
                        Gstin = reader[StringTable.DecodedString130()]?.ToString(),
                        Quantity = Convert.ToDouble(reader[StringTable.DecodedString131()]),
                        UnitPrice = Convert.ToDouble(reader[StringTable.DecodedString132()]),
                        Total = Convert.ToDouble(reader[StringTable.DecodedString122()]),
                        Status = reader[StringTable.DecodedString133()]?.ToString()
                    });
                }
                return records;
            }
        }
    }

    /// <summary>
    /// Reads closing rows into AccountRecord objects by column name. Amount is the only numeric
    /// column besides Id.
    /// </summary>
    public static List<AccountRecord> GetClosingRecords(string companyId)
    {
        var records = new List<AccountRecord>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return records;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString134();
            command.Parameters.AddWithValue(StringTable.DecodedString44(), companyId);
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    records.Add(new AccountRecord
                    {
                        Id = Convert.ToInt32(reader[StringTable.DecodedString54()]),
                        PartyName = reader[StringTable.DecodedString56()]?.ToString(),
                        LedgerName = reader[StringTable.DecodedString69()]?.ToString(),
                        GroupName = reader[StringTable.DecodedString135()]?.ToString(),
                        Amount = Convert.ToDouble(reader[StringTable.DecodedString62()]),
                        Category = reader[StringTable.DecodedString136()]?.ToString(),
                        Notes = reader[StringTable.DecodedString137()]?.ToString()
                    });
                }
                return records;
            }
        }
    }

    /// <summary>
    /// Before reading, runs eight fixed statements on the same connection, on every call. Each one
    /// sits in its own try with errors swallowed, so one failing statement affects neither the
    /// others nor the query that follows.
    /// </summary>
    public static List<TrialBalance> GetValuations(string companyId)
    {
        var valuations = new List<TrialBalance>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return valuations;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        {
            using (SqliteCommand migration = connection.CreateCommand())
            {
                string[] statements = new string[]
                {
                    StringTable.DecodedString138(), StringTable.DecodedString139(), StringTable.DecodedString140(), StringTable.DecodedString141(),
                    StringTable.DecodedString142(), StringTable.DecodedString143(), StringTable.DecodedString144(), StringTable.DecodedString145()
                };
                foreach (string statement in statements)
                {
                    // One command object is reused for all eight statements, and only its text
                    // changes between them.
                    migration.CommandText = statement;
                    try
                    {
                        migration.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                }
            }
            // The query runs on the same connection after the statements above, so it sees
            // whatever they changed.
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = StringTable.DecodedString146();
                command.Parameters.AddWithValue(StringTable.DecodedString44(), companyId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Balances and Totals are JSON maps decoded by ParseAmountMap into
                        // case-insensitive dictionaries. Currency is read from the same column
                        // other readers map to LookupKey, with the same fallback.
                        valuations.Add(new TrialBalance
                        {
                            Id = Convert.ToInt32(reader[StringTable.DecodedString54()]),
                            ItemName = reader[StringTable.DecodedString147()]?.ToString(),
                            OpeningValue = Convert.ToDouble(reader[StringTable.DecodedString148()]),
                            InwardValue = Convert.ToDouble(reader[StringTable.DecodedString149()]),
                            OutwardValue = Convert.ToDouble(reader[StringTable.DecodedString150()]),
                            ClosingValue = Convert.ToDouble(reader[StringTable.DecodedString151()]),
                            OpeningQuantity = Convert.ToDouble(reader[StringTable.DecodedString152()]),
                            ClosingQuantity = Convert.ToDouble(reader[StringTable.DecodedString153()]),
                            Balances = ParseAmountMap(reader[StringTable.DecodedString154()]?.ToString()),
                            Totals = ParseAmountMap(reader[StringTable.DecodedString155()]?.ToString()),
                            Currency = reader[StringTable.DecodedString77()]?.ToString() ?? StringTable.DecodedString78()
                        });
                    }
                    return valuations;
                }
            }
        }
    }

    /// <summary>
    /// Replaces a company's valuations the same way SaveVouchers replaces vouchers. The two amount
    /// maps go through SerializeAmountMap, which writes a sentinel for empty maps that
    /// ParseAmountMap recognizes.
    /// </summary>
    public static void SaveValuations(string companyId, List<TrialBalance> valuations)
    {
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            using (SqliteCommand delete = connection.CreateCommand())
            {
                delete.CommandText = StringTable.DecodedString156();
                delete.Parameters.AddWithValue(StringTable.DecodedString44(), companyId);
                delete.ExecuteNonQuery();
            }
            foreach (TrialBalance valuation in valuations)
            {
                using (SqliteCommand insert = connection.CreateCommand())
                {
                    insert.CommandText = StringTable.DecodedString157();
                    insert.Parameters.AddWithValue(StringTable.DecodedString44(), companyId);
                    insert.Parameters.AddWithValue(StringTable.DecodedString158(), valuation.ItemName ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString159(), valuation.OpeningValue);
                    insert.Parameters.AddWithValue(StringTable.DecodedString160(), valuation.InwardValue);
                    insert.Parameters.AddWithValue(StringTable.DecodedString161(), valuation.OutwardValue);
                    insert.Parameters.AddWithValue(StringTable.DecodedString162(), valuation.ClosingValue);
                    insert.Parameters.AddWithValue(StringTable.DecodedString163(), valuation.OpeningQuantity);
                    insert.Parameters.AddWithValue(StringTable.DecodedString164(), valuation.ClosingQuantity);
                    insert.Parameters.AddWithValue(StringTable.DecodedString165(), SerializeAmountMap(valuation.Balances));
                    insert.Parameters.AddWithValue(StringTable.DecodedString166(), SerializeAmountMap(valuation.Totals));
                    // Currency is bound under the parameter name the voucher and item saves use
                    // for LookupKey.
                    insert.Parameters.AddWithValue(StringTable.DecodedString102(), valuation.Currency ?? StringTable.DecodedString78());
                    insert.ExecuteNonQuery();
                }
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Accepts exactly three formats under invariant culture: the one SaveVouchers writes due dates
    /// in, a second one that GetBillRows also uses, and the display format used for DisplayDate.
    /// Any other layout returns false.
    /// </summary>
    private static bool TryParseStoredDate(string text, out DateTime value)
    {
        return DateTime.TryParseExact(text ?? StringTable.DecodedString35(), new string[] { StringTable.DecodedString106(), StringTable.DecodedString167(), StringTable.DecodedString55() }, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }

    /// <summary>
    /// Builds a company-scoped key as key, separator, then the trimmed company id. A null id
    /// contributes the fallback text instead.
    /// </summary>
    private static string ScopedKey(string key, string companyId)
    {
        return key + StringTable.DecodedString168() + (companyId ?? StringTable.DecodedString35()).Trim();
    }

    /// <summary>
    /// The current company id, read as a stored value and trimmed. Methods with an optional company
    /// id fall back to it when theirs is blank.
    /// </summary>
    private static string CurrentCompanyId => (LocalDatabase.ReadValue(StringTable.DecodedString16()) ?? StringTable.DecodedString35()).Trim();

    /// <summary>
    /// Returns the first stored group value that is not blank after placeholder decoding and whose
    /// trimmed lower-case form is not in IgnoredGroupNames. If nothing qualifies, it returns the
    /// fallback text.
    /// </summary>
    public static string ResolveDefaultGroup(string companyId = null)
    {
        // An explicit id is trimmed; a blank one is replaced by CurrentCompanyId, which may itself
        // be blank.
        companyId = string.IsNullOrWhiteSpace(companyId) ? CurrentCompanyId : companyId.Trim();
        var keys = new List<string>();
        if (companyId.Length > 0)
        {
            // Scoped keys are tried first, and only when a company id is known.
            foreach (string key in DefaultGroupKeys)
            {
                keys.Add(ScopedKey(key, companyId));
            }
        }
        // Unscoped keys are always appended, so a company without its own setting inherits the
        // global one. With three keys and a known company, at most six lookups are made.
        keys.AddRange(DefaultGroupKeys);
        foreach (string key in keys)
        {
            string value = TextHelper.DecodePlaceholders(LocalDatabase.ReadValue(key) ?? StringTable.DecodedString35());
            if (!string.IsNullOrWhiteSpace(value) && Array.IndexOf(IgnoredGroupNames, value.Trim().ToLowerInvariant()) < 0)
            {
                // Returns the trimmed value in its stored case, although the ignore check was
                // case-insensitive.
                return value.Trim();
            }
        }
        return StringTable.DecodedString35();
    }

    /// <summary>
    /// Writes only the company-scoped form of the second default-group key. With no company id at
    /// all nothing is saved. A null group is saved as the trimmed fallback text.
    /// </summary>
    public static void SaveDefaultGroup(string group, string companyId = null)
    {
        companyId = string.IsNullOrWhiteSpace(companyId) ? CurrentCompanyId : companyId.Trim();
        if (companyId.Length == 0)
        {
            return;
        }
        LocalDatabase.SaveValue(ScopedKey(StringTable.DecodedString169(), companyId), (group ?? StringTable.DecodedString35()).Trim());
    }

    /// <summary>
    /// Reads the scoped value first, then the unscoped one, each placeholder-decoded and trimmed.
    /// Unlike ResolveDefaultGroup, it applies no ignore list and makes the scoped lookup even when
    /// no company id is known.
    /// </summary>
    public static string GetPreferredGroup(string companyId = null)
    {
        companyId = string.IsNullOrWhiteSpace(companyId) ? CurrentCompanyId : companyId.Trim();
        string value = TextHelper.DecodePlaceholders(LocalDatabase.ReadValue(ScopedKey(StringTable.DecodedString170(), companyId)) ?? StringTable.DecodedString35()).Trim();
        if (value.Length > 0)
        {
            return value;
        }
        return TextHelper.DecodePlaceholders(LocalDatabase.ReadValue(StringTable.DecodedString170()) ?? StringTable.DecodedString35()).Trim();
    }

    /// <summary>
    /// Saves the trimmed group under the company-scoped key when a company is known. The unscoped
    /// key is touched only when the group is blank, and is then cleared to the fallback text; a
    /// non-blank group never overwrites the global value.
    /// </summary>
    public static void SavePreferredGroup(string group, string companyId = null)
    {
        companyId = string.IsNullOrWhiteSpace(companyId) ? CurrentCompanyId : companyId.Trim();
        group = (group ?? StringTable.DecodedString35()).Trim();
        if (companyId.Length > 0)
        {
            LocalDatabase.SaveValue(ScopedKey(StringTable.DecodedString170(), companyId), group);
        }
        if (group.Length == 0)
        {
            LocalDatabase.SaveValue(StringTable.DecodedString170(), StringTable.DecodedString35());
        }
    }

    /// <summary>
    /// Runs one fixed statement with no parameters, so no company id narrows it, unlike the
    /// per-company methods.
    /// </summary>
    public static void ClearCache()
    {
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString171();
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads every row the fixed query returns, with no company parameter. The five integer columns
    /// must not be NULL because Convert.ToInt32 throws on DBNull.
    /// </summary>
    public static List<DataRecord> GetSettingsList()
    {
        var records = new List<DataRecord>();
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString172();
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    records.Add(new DataRecord
                    {
                        Title = reader[StringTable.DecodedString173()]?.ToString(),
                        Category = reader[StringTable.DecodedString57()]?.ToString(),
                        Quantity = Convert.ToInt32(reader[StringTable.DecodedString174()]),
                        Rank = Convert.ToInt32(reader[StringTable.DecodedString175()]),
                        Year = Convert.ToInt32(reader[StringTable.DecodedString176()]),
                        Offset = Convert.ToInt32(reader[StringTable.DecodedString177()]),
                        Total = Convert.ToInt32(reader[StringTable.DecodedString178()]),
                        Author = reader[StringTable.DecodedString179()]?.ToString(),
                        Notes = reader[StringTable.DecodedString180()]?.ToString()
                    });
                }
                return records;
            }
        }
    }

    /// <summary>
    /// Decodes the JSON written by SerializeAllocations: a list of string arrays, each holding
    /// name, bill type, amount and side. Positions past an array's end take defaults, and an amount
    /// that does not parse under invariant culture becomes 0. For example, [["Inv-1","New
    /// Ref","1200.5"]] gives amount 1200.5 and the fallback side.
    /// </summary>
    private static List<BillAllocation> ParseAllocations(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<BillAllocation>();
        }
        try
        {
            List<string[]> rows = JsonSerializer.Deserialize<List<string[]>>(json);
            // The list is accepted only when it has rows and the first row has at least two
            // values. Otherwise an empty list comes back, even if later rows are complete.
            if (rows != null && rows.Count > 0 && rows[0].Length >= 2)
            {
                return rows.ConvertAll(values => new BillAllocation
                {
                    Name = values.Length != 0 ? values[0] : StringTable.DecodedString35(),
                    BillType = values.Length > 1 ? values[1] : StringTable.DecodedString35(),
                    Amount = values.Length > 2 && double.TryParse(values[2], NumberStyles.Any, CultureInfo.InvariantCulture, out double amount) ? amount : 0d,
                    Side = values.Length > 3 ? values[3] : StringTable.DecodedString35()
                });
            }
            return new List<BillAllocation>();
        }
        catch
        {
            // Malformed JSON, a non-string element or a null inner array ends up here and yields
            // an empty list rather than an error.
            return new List<BillAllocation>();
        }
    }

    /// <summary>
    /// Writes each allocation as four strings, with the amount formatted under invariant culture so
    /// ParseAllocations reads it back on any machine: 1200.5 is written as "1200.5", never
    /// "1200,5". Null or empty lists store the fallback text instead of JSON.
    /// </summary>
    private static string SerializeAllocations(List<BillAllocation> allocations)
    {
        if (allocations == null || allocations.Count == 0)
        {
            return StringTable.DecodedString35();
        }
        return JsonSerializer.Serialize(allocations.ConvertAll(allocation => new string[]
        {
            allocation.Name ?? StringTable.DecodedString35(),
            allocation.BillType ?? StringTable.DecodedString35(),
            allocation.Amount.ToString(CultureInfo.InvariantCulture),
            allocation.Side ?? StringTable.DecodedString35()
        }));
    }

    /// <summary>
    /// Returns a case-insensitive dictionary parsed from a JSON object of numbers. The sentinel
    /// that SerializeAmountMap writes for empty maps short-circuits to an empty result without
    /// parsing, and any parse error also gives an empty one.
    /// </summary>
    private static Dictionary<string, double> ParseAmountMap(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json == StringTable.DecodedString181())
        {
            return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        }
        try
        {
            Dictionary<string, double> parsed = JsonSerializer.Deserialize<Dictionary<string, double>>(json);
            var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (parsed != null)
            {
                foreach (KeyValuePair<string, double> pair in parsed)
                {
                    // Copying through the indexer into a case-insensitive dictionary collapses
                    // keys that differ only in case: {"Cash":1,"CASH":2} yields a single entry
                    // with value 2.
                    result[pair.Key] = pair.Value;
                }
            }
            return result;
        }
        catch
        {
            return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Null or empty maps store the sentinel that ParseAmountMap checks for. Other maps are
    /// serialized with default JsonSerializer settings.
    /// </summary>
    private static string SerializeAmountMap(Dictionary<string, double> amounts)
    {
        if (amounts == null || amounts.Count == 0)
        {
            return StringTable.DecodedString181();
        }
        return JsonSerializer.Serialize(amounts);
    }

    /// <summary>
    /// Reads vouchers stored under a derived id, the company id plus a fixed suffix, so they never
    /// mix with rows GetVouchers returns for the plain id.
    /// </summary>
    public static List<VoucherDetail> GetVouchersByKey(string companyId)
    {
        return GetVouchers(companyId + StringTable.DecodedString182());
    }

    /// <summary>
    /// Writer counterpart of GetVouchersByKey. Both append the same suffix, so they address the
    /// same rows.
    /// </summary>
    public static void SaveVouchersByKey(string companyId, List<VoucherDetail> vouchers)
    {
        SaveVouchers(companyId + StringTable.DecodedString182(), vouchers);
    }

    /// <summary>
    /// Key of the usage snapshot value: a fixed prefix plus the company id as given, untrimmed, so
    /// " A" and "A" name different snapshots.
    /// </summary>
    private static string UsageSnapshotKey(string companyId)
    {
        return StringTable.DecodedString183() + companyId;
    }

    /// <summary>
    /// Maps each bill row to a UsageReport. Code is set to the requested company id rather than
    /// read from the row. No blank-id check is made, and a null id is bound as the fallback text.
    /// </summary>
    public static List<UsageReport> GetBillRows(string companyId)
    {
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString184();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId ?? StringTable.DecodedString35());
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                var rows = new List<UsageReport>();
                while (reader.Read())
                {
                    string rawDate = reader[StringTable.DecodedString53()]?.ToString() ?? StringTable.DecodedString35();
                    // A date that does not match the single accepted format leaves parsed at
                    // default(DateTime). The Period line treats that as failure and shows the raw
                    // text unchanged.
                    DateTime.TryParseExact(rawDate, StringTable.DecodedString167(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed);
                    // IsPosted and IsLocked are true only for the stored value 1; any other
                    // integer reads as false. Lines is decoded by UsageLineSerializer. Department
                    // stays null when the column is not a string, such as NULL.
                    rows.Add(new UsageReport
                    {
                        Number = Convert.ToInt32(reader[StringTable.DecodedString54()]),
                        Code = companyId,
                        Title = rawDate,
                        Period = parsed != default(DateTime) ? parsed.ToString(StringTable.DecodedString55()) : rawDate,
                        Owner = reader[StringTable.DecodedString68()]?.ToString() ?? StringTable.DecodedString35(),
                        Total = Convert.ToDouble(reader[StringTable.DecodedString186()]),
                        Tax = Convert.ToDouble(reader[StringTable.DecodedString187()]),
                        Discount = Convert.ToDouble(reader[StringTable.DecodedString188()]),
                        Currency = reader[StringTable.DecodedString189()]?.ToString() ?? StringTable.DecodedString35(),
                        Reference = reader[StringTable.DecodedString108()]?.ToString() ?? StringTable.DecodedString35(),
                        Description = reader[StringTable.DecodedString190()]?.ToString() ?? StringTable.DecodedString35(),
                        Balance = Convert.ToDouble(reader[StringTable.DecodedString191()]),
                        IsPosted = Convert.ToInt32(reader[StringTable.DecodedString192()]) == 1,
                        IsLocked = Convert.ToInt32(reader[StringTable.DecodedString193()]) == 1,
                        Region = reader[StringTable.DecodedString57()]?.ToString() ?? StringTable.DecodedString35(),
                        Token = reader[StringTable.DecodedString77()]?.ToString() ?? StringTable.DecodedString78(),
                        Label = reader[StringTable.DecodedString79()]?.ToString() ?? StringTable.DecodedString35(),
                        Lines = UsageLineSerializer.Deserialize(reader[StringTable.DecodedString194()] as string),
                        Department = reader[StringTable.DecodedString195()] as string
                    });
                }
                return rows;
            }
        }
    }

    /// <summary>
    /// Replaces a company's bill rows in one transaction. Each inserted row's number is written
    /// back into row.Number, so the caller's list objects change.
    /// </summary>
    public static void SaveBillRows(string companyId, List<UsageReport> rows)
    {
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            using (SqliteCommand delete = connection.CreateCommand())
            {
                delete.CommandText = StringTable.DecodedString196();
                delete.Parameters.AddWithValue(StringTable.DecodedString185(), companyId ?? StringTable.DecodedString35());
                delete.ExecuteNonQuery();
            }
            foreach (UsageReport row in rows)
            {
                using (SqliteCommand insert = connection.CreateCommand())
                {
                    insert.CommandText = StringTable.DecodedString197();
                    // The company id is bound under a different parameter name here than in the
                    // delete above.
                    insert.Parameters.AddWithValue(StringTable.DecodedString198(), companyId ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString199(), row.Title ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString200(), row.Owner ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString201(), row.Total);
                    insert.Parameters.AddWithValue(StringTable.DecodedString202(), row.Tax);
                    insert.Parameters.AddWithValue(StringTable.DecodedString203(), row.Discount);
                    insert.Parameters.AddWithValue(StringTable.DecodedString204(), row.Currency ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString205(), row.Reference ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString206(), row.Description ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString207(), row.Balance);
                    insert.Parameters.AddWithValue(StringTable.DecodedString208(), row.IsPosted ? 1 : 0);
                    insert.Parameters.AddWithValue(StringTable.DecodedString209(), row.IsLocked ? 1 : 0);
                    insert.Parameters.AddWithValue(StringTable.DecodedString210(), row.Region ?? StringTable.DecodedString35());
                    insert.Parameters.AddWithValue(StringTable.DecodedString211(), row.Token ?? StringTable.DecodedString78());
                    insert.Parameters.AddWithValue(StringTable.DecodedString212(), row.Label ?? StringTable.DecodedString35());
                    // Null serialized lines and a blank Department are stored as SQL NULL.
                    // GetBillRows then reads Department back as null.
                    insert.Parameters.AddWithValue(StringTable.DecodedString213(), (object)UsageLineSerializer.Serialize(row.Lines) ?? DBNull.Value);
                    insert.Parameters.AddWithValue(StringTable.DecodedString214(), !string.IsNullOrWhiteSpace(row.Department) ? row.Department : (object)DBNull.Value);
                    insert.ExecuteNonQuery();
                    using (SqliteCommand lastId = connection.CreateCommand())
                    {
                        lastId.CommandText = StringTable.DecodedString215();
                        // After each insert, a fixed scalar query runs on the same connection, and
                        // its result becomes the row's number before the next row is inserted.
                        row.Number = Convert.ToInt32(lastId.ExecuteScalar());
                    }
                }
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Adds rows not already stored and returns three counts (added, duplicates, existing). A row
    /// whose BuildBillKey is in the stored key set counts as existing. A key seen earlier in this
    /// batch counts as a duplicate. Otherwise a database check by title, total, tax and owner can
    /// still mark it a duplicate, and only then is it inserted. Example: rows A, A, B with A stored
    /// and B new give (1, 0, 2).
    /// </summary>
    public static (int, int, int) MergeBillRows(string companyId, List<UsageReport> rows)
    {
        companyId = companyId ?? StringTable.DecodedString35();
        // Null or empty input returns (0, 0, 0) without opening a connection.
        if (rows == null || rows.Count == 0)
        {
            return (0, 0, 0);
        }
        // The stored key set is loaded on its own connection before the transaction starts, so
        // rows inserted during this merge are not in it; seen covers repeats within the batch.
        HashSet<string> knownKeys = GetBillKeySet(companyId);
        int added = 0;
        int duplicates = 0;
        int existing = 0;
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            // seen ignores case while the stored key set is ordinal, so two batch keys differing
            // only in case count as duplicates yet are not found as existing.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (UsageReport row in rows)
            {
                string key = BuildBillKey(row.Title, row.Total, row.Tax, row.Owner);
                // The stored-set test comes first, so a stored key repeated in the batch counts as
                // existing each time, never as a duplicate.
                if (knownKeys.Contains(key))
                {
                    existing++;
                }
                else if (!seen.Add(key))
                {
                    duplicates++;
                }
                else
                {
                    using (SqliteCommand check = connection.CreateCommand())
                    {
                        check.Transaction = transaction;
                        check.CommandText = StringTable.DecodedString216();
                        check.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
                        check.Parameters.AddWithValue(StringTable.DecodedString199(), row.Title ?? StringTable.DecodedString35());
                        check.Parameters.AddWithValue(StringTable.DecodedString201(), row.Total);
                        check.Parameters.AddWithValue(StringTable.DecodedString202(), row.Tax);
                        string owner = (row.Owner ?? StringTable.DecodedString35()).Trim();
                        // The owner is trimmed and cut to 50 characters, the same treatment
                        // BuildBillKey gives it, so the check compares what a key would contain.
                        check.Parameters.AddWithValue(StringTable.DecodedString200(), owner.Length > 50 ? owner.Substring(0, 50) : owner);
                        if (Convert.ToInt32(check.ExecuteScalar()) > 0)
                        {
                            duplicates++;
                            continue;
                        }
                    }
                    using (SqliteCommand insert = connection.CreateCommand())
                    {
                        insert.Transaction = transaction;
                        insert.CommandText = StringTable.DecodedString217();
                        insert.Parameters.AddWithValue(StringTable.DecodedString198(), companyId);
                        insert.Parameters.AddWithValue(StringTable.DecodedString199(), row.Title ?? StringTable.DecodedString35());
                        insert.Parameters.AddWithValue(StringTable.DecodedString200(), row.Owner ?? StringTable.DecodedString35());
                        insert.Parameters.AddWithValue(StringTable.DecodedString201(), row.Total);
                        insert.Parameters.AddWithValue(StringTable.DecodedString202(), row.Tax);
                        insert.Parameters.AddWithValue(StringTable.DecodedString203(), row.Discount);
                        insert.Parameters.AddWithValue(StringTable.DecodedString204(), row.Currency ?? StringTable.DecodedString35());
                        insert.Parameters.AddWithValue(StringTable.DecodedString205(), row.Reference ?? StringTable.DecodedString35());
                        // Description, balance, the posted and locked flags, region, token and
                        // label are not taken from the row. New rows get fixed defaults here,
                        // whereas SaveBillRows stores the row's own values.
                        insert.Parameters.AddWithValue(StringTable.DecodedString206(), StringTable.DecodedString35());
                        insert.Parameters.AddWithValue(StringTable.DecodedString207(), 0d);
                        insert.Parameters.AddWithValue(StringTable.DecodedString208(), 0);
                        insert.Parameters.AddWithValue(StringTable.DecodedString209(), 0);
                        insert.Parameters.AddWithValue(StringTable.DecodedString210(), StringTable.DecodedString35());
                        insert.Parameters.AddWithValue(StringTable.DecodedString211(), StringTable.DecodedString78());
                        insert.Parameters.AddWithValue(StringTable.DecodedString212(), StringTable.DecodedString35());
                        insert.ExecuteNonQuery();
                        added++;
                    }
                }
            }
            transaction.Commit();
            // The counts are returned only after commit. An exception before that leaves the
            // transaction uncommitted and returns nothing.
            return (added, duplicates, existing);
        }
    }

    /// <summary>
    /// Updates one row by its id with a status and a note. No company id is involved. A null status
    /// uses a different fallback text from a null note.
    /// </summary>
    public static void SaveBillNote(int rowId, string status, string note = "")
    {
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString218();
            command.Parameters.AddWithValue(StringTable.DecodedString219(), status ?? StringTable.DecodedString78());
            command.Parameters.AddWithValue(StringTable.DecodedString220(), note ?? StringTable.DecodedString35());
            command.Parameters.AddWithValue(StringTable.DecodedString221(), rowId);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Builds the bill identity key: title, total, tax and owner joined by one separator. Both
    /// numbers use one fixed format string, and the owner is trimmed and cut to its first 50
    /// characters. So a 60-character owner and the same owner with different last 10 characters
    /// give the same key. The title is used untrimmed, and a null title adds nothing.
    /// </summary>
    public static string BuildBillKey(string title, double total, double tax, string owner)
    {
        string reference = (owner ?? StringTable.DecodedString35()).Trim();
        if (reference.Length > 50)
        {
            reference = reference.Substring(0, 50);
        }
        string separator = StringTable.DecodedString222();
        string format = StringTable.DecodedString223();
        return title + separator + total.ToString(format) + separator + tax.ToString(format) + separator + reference;
    }

    /// <summary>
    /// Matches rows against the company's stored bill keys and fills in what those keys carry.
    /// Returns the number of matched rows, not the number of descriptions filled.
    /// </summary>
    public static int ApplyLedgerGroups(string companyId, List<UsageReport> rows)
    {
        // Rows whose Token already holds either of two marker values are left out. Matched rows
        // get the second marker below, so a later call skips them.
        List<UsageReport> openRows = rows.Where(row => row.Token != StringTable.CachedString497() && row.Token != StringTable.DecodedString224()).ToList();
        // GroupMatcher tries exact keys first, then prefix matches on a normalized owner. Each
        // pair carries the stored key it matched, which is also the key of the stored assignments.
        List<(UsageReport Row, string Key)> matches = new GroupMatcher(GetBillKeySet(companyId)).MatchRows(openRows);
        Dictionary<string, (string, string)> assignments = LoadLedgerAssignments(companyId);
        foreach ((UsageReport row, string key) in matches)
        {
            row.Token = StringTable.DecodedString224();
            // A stored assignment only fills a blank description. A row that already has one keeps
            // it and its lines.
            if (string.IsNullOrWhiteSpace(row.Description) && assignments.TryGetValue(key, out (string Ledger, string Lines) assignment) && !string.IsNullOrWhiteSpace(assignment.Ledger))
            {
                row.Description = assignment.Ledger;
                List<UsageLine> lines = UsageLineSerializer.Deserialize(assignment.Lines);
                // A single stored line is not copied, so Lines is replaced only for assignments
                // split over several lines.
                if (lines != null && lines.Count > 1)
                {
                    row.Lines = lines;
                }
            }
        }
        // Matched rows still without a description go on to ApplyBillMatches; unmatched rows are
        // left unchanged.
        ApplyBillMatches(companyId, matches.Select(match => match.Row).Where(row => string.IsNullOrWhiteSpace(row.Description)).ToList());
        return matches.Count;
    }

    /// <summary>
    /// Loads stored assignments keyed by bill key, compared ordinally to agree with the key sets.
    /// Column 0 is the key, 1 the ledger and 2 the serialized lines. A repeated key keeps the last
    /// row read, and a NULL in any column throws from GetString.
    /// </summary>
    private static Dictionary<string, (string, string)> LoadLedgerAssignments(string companyId)
    {
        var assignments = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString225();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId ?? StringTable.DecodedString35());
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    assignments[reader.GetString(0)] = (reader.GetString(1), reader.GetString(2));
                }
                return assignments;
            }
        }
    }

    private static string NormalizeReference(string text)
    {
        var builder = new StringBuilder((text ?? StringTable.DecodedString35()).Length);
        string upper = (text ?? StringTable.DecodedString35()).ToUpperInvariant();
        foreach (char c in upper)
        {
            if (char.IsLetterOrDigit(c) || c == '@')
            {
                builder.Append(c);
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Fills descriptions from stored allocation lines, one title at a time. A row qualifies for a
    /// candidate key when one of that key's lines names the row's Reference with an amount within
    /// 0.005 of the row's Tax, or of Total when Tax is not positive. The candidate's remaining
    /// lines become the row's description or split, provided all surviving candidates agree on
    /// them.
    /// </summary>
    public static void ApplyBillMatches(string companyId, List<UsageReport> rows)
    {
        // Null or empty input returns at once, without opening a connection.
        if (rows == null || rows.Count == 0)
        {
            return;
        }
        try
        {
            using (SqliteConnection connection = LocalDatabase.OpenConnection())
            {
                // Rows are grouped by title, with a null title treated as the fallback text, and
                // one query runs per distinct title.
                foreach (IGrouping<string, UsageReport> group in rows.GroupBy(row => row.Title ?? StringTable.DecodedString35()))
                {
                    // Both maps are rebuilt for every title and compare keys ignoring case.
                    var candidates = new Dictionary<string, List<(string, double)>>(StringComparer.OrdinalIgnoreCase);
                    var referenceByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = StringTable.DecodedString226();
                        command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId ?? StringTable.DecodedString35());
                        command.Parameters.AddWithValue(StringTable.DecodedString227(), group.Key);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string key = reader.GetString(0);
                                if (!candidates.TryGetValue(key, out List<(string, double)> lines))
                                {
                                    candidates[key] = lines = new List<(string, double)>();
                                }
                                // NULL names become the fallback text and NULL amounts 0. Amounts
                                // are stored as absolute values, so a stored -500 matches a row
                                // amount of 500.
                                lines.Add((reader.IsDBNull(1) ? StringTable.DecodedString35() : reader.GetString(1), reader.IsDBNull(2) ? 0d : Math.Abs(reader.GetDouble(2))));
                                // When a key has several rows, the reference from the last one
                                // read wins.
                                referenceByKey[key] = reader.GetString(3);
                            }
                        }
                    }
                    // A key consumed by an earlier row of this title cannot be matched again, so
                    // two identical rows cannot take the same candidate.
                    var usedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (UsageReport row in group)
                    {
                        // The candidate's lines other than those naming the row's Reference,
                        // dropping lines with a zero-length name; these are what the row receives.
                        List<(string, double)> OtherLines(List<(string, double)> lines) =>
                            lines.Where(x => !SameName(x.Item1, row.Reference) && x.Item1.Length > 0).ToList();

                        // A positive Tax takes precedence: Tax 18 with Total 118 compares against
                        // 18, while Tax 0 with Total 118 compares against 118.
                        double amount = row.Tax > 0d ? row.Tax : row.Total;
                        // The 0.005 tolerance absorbs rounding, so a stored 118.004 matches 118
                        // but 118.01 does not.
                        List<KeyValuePair<string, List<(string, double)>>> matching = candidates
                            .Where(c => !usedKeys.Contains(c.Key) && c.Value.Any(x => SameName(x.Item1, row.Reference) && Math.Abs(x.Item2 - amount) < 0.005))
                            .ToList();
                        // The owner is normalized the same way as the stored references below, so
                        // only letters, digits and '@' take part in the comparison.
                        string owner = NormalizeReference(row.Owner);
                        // Rows whose normalized owner has fewer than 12 characters are never
                        // assigned anything. For the rest, a candidate survives only if its
                        // normalized reference also has at least 12 characters and one of the two
                        // is a prefix of the other, for example 'ABCDEFGHIJKL' and
                        // 'ABCDEFGHIJKLMN'.
                        if (owner.Length >= 12)
                        {
                            matching = matching.Where(c =>
                            {
                                if (referenceByKey.TryGetValue(c.Key, out string reference))
                                {
                                    string normalized = NormalizeReference(reference);
                                    if (normalized.Length >= 12)
                                    {
                                        return normalized.StartsWith(owner, StringComparison.Ordinal) || owner.StartsWith(normalized, StringComparison.Ordinal);
                                    }
                                }
                                return false;
                            }).ToList();
                            // All surviving candidates must give the same AllocationSignature for
                            // their other lines. If any two disagree, the row is left unchanged
                            // rather than picking one.
                            if (matching.Count != 0 && matching.Select(c => AllocationSignature(OtherLines(c.Value))).Distinct().Count() == 1)
                            {
                                List<(string, double)> others = OtherLines(matching[0].Value);
                                // A candidate with no other lines assigns nothing and leaves its
                                // keys free for later rows.
                                if (others.Count != 0)
                                {
                                    // Every agreeing candidate is marked used, not only the first,
                                    // so later rows of this title cannot reuse any of them.
                                    foreach (KeyValuePair<string, List<(string, double)>> candidate in matching)
                                    {
                                        usedKeys.Add(candidate.Key);
                                    }
                                    if (others.Count == 1)
                                    {
                                        // A single remaining line becomes the description, and the
                                        // row's Lines stay as they were.
                                        row.Description = others[0].Item1;
                                    }
                                    else
                                    {
                                        row.Lines = others.Select(x => new UsageLine { Name = x.Item1, Amount = x.Item2 }).ToList();
                                        // With several lines, the description is the name with the
                                        // largest amount. OrderByDescending is stable, so among
                                        // equal amounts the line listed first wins.
                                        row.Description = others.OrderByDescending(x => x.Item2).First().Item1;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged and the method returns normally. Rows updated before the
            // failure keep their changes.
            ServiceGateway.LogError(StringTable.DecodedString228(), ex);
        }
    }

    /// <summary>
    /// For each group the query lists, counts how many of the given rows match that group's keys,
    /// using a fresh GroupMatcher per group. Groups with no matches are dropped, and the rest are
    /// ordered by count, highest first. Each group is matched independently, so one row can be
    /// counted under several groups.
    /// </summary>
    public static List<(string, int)> CountMatchesByGroup(string companyId, List<UsageReport> rows)
    {
        var keysByGroup = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString229();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId ?? StringTable.DecodedString35());
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Group names are merged ignoring case, so 'Sales' and 'SALES' share one key
                    // list.
                    string group = reader.GetString(0);
                    if (!keysByGroup.TryGetValue(group, out List<string> keys))
                    {
                        keysByGroup[group] = keys = new List<string>();
                    }
                    keys.Add(reader.GetString(1));
                }
            }
        }
        var counts = new List<(string, int)>();
        foreach ((string group, List<string> keys) in keysByGroup)
        {
            // MatchByKnownKeys applies both the exact and the prefix pass, so loose owner matches
            // count too.
            int count = new GroupMatcher(keys).MatchByKnownKeys(rows).Count;
            if (count > 0)
            {
                counts.Add((group, count));
            }
        }
        return counts.OrderByDescending(entry => entry.Item2).ToList();
    }

    /// <summary>
    /// Stores each row's bill key with its description. Serialized lines are stored only for rows
    /// with several lines. These are the assignments LoadLedgerAssignments reads back for
    /// ApplyLedgerGroups.
    /// </summary>
    public static void SaveBillKeys(string companyId, IEnumerable<UsageReport> rows)
    {
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            foreach (UsageReport row in rows)
            {
                // The key is rebuilt with BuildBillKey, so it only lines up with later lookups
                // while the row's title, amounts and owner stay the same.
                string key = BuildBillKey(row.Title, row.Total, row.Tax, row.Owner);
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = StringTable.DecodedString230();
                    command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId ?? StringTable.DecodedString35());
                    command.Parameters.AddWithValue(StringTable.DecodedString231(), key);
                    command.Parameters.AddWithValue(StringTable.DecodedString232(), row.Description ?? StringTable.DecodedString35());
                    command.Parameters.AddWithValue(StringTable.DecodedString219(), row.HasMultipleLines ? UsageLineSerializer.Serialize(row.Lines) : StringTable.DecodedString35());
                    command.ExecuteNonQuery();
                }
            }
            // All writes share one transaction, committed after the last row.
            transaction.Commit();
        }
    }

    /// <summary>
    /// Inserts an override for a ledger only when none exists yet, so the first saved group wins
    /// and an existing override is never changed here. A blank company, ledger or group makes this
    /// a no-op.
    /// </summary>
    public static void SaveLedgerOverride(string companyId, string ledgerName, string group, string parent, bool isConfirmed, bool isPending = false)
    {
        if (string.IsNullOrWhiteSpace(companyId) || string.IsNullOrWhiteSpace(ledgerName) || string.IsNullOrWhiteSpace(group))
        {
            return;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        {
            using (SqliteCommand check = connection.CreateCommand())
            {
                check.CommandText = StringTable.DecodedString233();
                check.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
                check.Parameters.AddWithValue(StringTable.DecodedString234(), ledgerName);
                // ExecuteScalar returns null only when the check finds no row. A row whose first
                // column is NULL returns DBNull, which still counts as existing.
                if (check.ExecuteScalar() != null)
                {
                    return;
                }
            }
            using (SqliteCommand insert = connection.CreateCommand())
            {
                insert.CommandText = StringTable.DecodedString235();
                insert.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
                insert.Parameters.AddWithValue(StringTable.DecodedString234(), ledgerName);
                insert.Parameters.AddWithValue(StringTable.DecodedString232(), group);
                // A null parent is stored as SQL NULL, not as the fallback text used by the other
                // ledger writes.
                insert.Parameters.AddWithValue(StringTable.DecodedString210(), (object)parent ?? DBNull.Value);
                // Status is one of three fixed texts. Confirmed takes precedence over pending, and
                // neither flag gives the third. GetLedgerFlags compares its status column against
                // the confirmed and pending texts.
                insert.Parameters.AddWithValue(StringTable.DecodedString236(), isConfirmed ? StringTable.DecodedString239() : isPending ? StringTable.DecodedString238() : StringTable.DecodedString237());
                insert.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Runs its own write for the mapping, then records a confirmed override. SaveLedgerOverride
    /// never updates, so an override saved earlier with another group or status stays as it was.
    /// </summary>
    public static void SaveLedgerMapping(string companyId, string ledgerName, string group, string parent)
    {
        if (string.IsNullOrWhiteSpace(companyId) || string.IsNullOrWhiteSpace(ledgerName) || string.IsNullOrWhiteSpace(group))
        {
            return;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString240();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
            command.Parameters.AddWithValue(StringTable.DecodedString234(), ledgerName);
            command.Parameters.AddWithValue(StringTable.DecodedString232(), group);
            command.ExecuteNonQuery();
        }
        SaveLedgerOverride(companyId, ledgerName, group, parent, true, false);
    }

    /// <summary>
    /// Reads flag rows where column 4 holds a status text. Each of the three booleans is true when
    /// that column equals its own text, ignoring case, and a NULL status leaves all three false.
    /// Columns 0 to 2 are read without NULL checks.
    /// </summary>
    public static List<ExportOptions> GetLedgerFlags(string companyId)
    {
        var flags = new List<ExportOptions>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return flags;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString241();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    flags.Add(new ExportOptions
                    {
                        Version = reader.GetInt32(0),
                        FilePath = reader.GetString(1),
                        FileName = reader.GetString(2),
                        Delimiter = reader.IsDBNull(3) ? StringTable.DecodedString35() : reader.GetString(3),
                        IncludeHeader = !reader.IsDBNull(4) && string.Equals(reader.GetString(4), StringTable.DecodedString239(), StringComparison.OrdinalIgnoreCase),
                        IncludeTotals = !reader.IsDBNull(4) && string.Equals(reader.GetString(4), StringTable.DecodedString242(), StringComparison.OrdinalIgnoreCase),
                        IncludeEmpty = !reader.IsDBNull(4) && string.Equals(reader.GetString(4), StringTable.DecodedString238(), StringComparison.OrdinalIgnoreCase),
                        Precision = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                        Encoding = reader.IsDBNull(6) ? StringTable.DecodedString35() : reader.GetString(6)
                    });
                }
                return flags;
            }
        }
    }

    /// <summary>
    /// Serializes the lines first. When UsageLineSerializer.SerializeWithShares returns null, or
    /// the company or ledger is blank, nothing is written. A null parent is stored as the fallback
    /// text.
    /// </summary>
    public static void SaveGroupAllocations(string companyId, string ledgerName, string parent, List<UsageLine> lines)
    {
        string json = UsageLineSerializer.SerializeWithShares(lines);
        if (string.IsNullOrWhiteSpace(companyId) || string.IsNullOrWhiteSpace(ledgerName) || json == null)
        {
            return;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString243();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
            command.Parameters.AddWithValue(StringTable.DecodedString234(), ledgerName);
            command.Parameters.AddWithValue(StringTable.DecodedString210(), parent ?? StringTable.DecodedString35());
            command.Parameters.AddWithValue(StringTable.DecodedString232(), json);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes a ledger option with only the company, ledger and parent bound. A blank company or
    /// ledger skips it.
    /// </summary>
    public static void SaveLedgerOption(string companyId, string ledgerName, string parent)
    {
        if (string.IsNullOrWhiteSpace(companyId) || string.IsNullOrWhiteSpace(ledgerName))
        {
            return;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString244();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
            command.Parameters.AddWithValue(StringTable.DecodedString234(), ledgerName);
            command.Parameters.AddWithValue(StringTable.DecodedString210(), parent ?? StringTable.DecodedString35());
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Builds one section per row from heading, subheading, serialized lines and footer. Rows whose
    /// lines decode to null are skipped, and a NULL subheading or footer becomes the fallback text.
    /// </summary>
    public static List<UsageSection> GetLedgerAllocations(string companyId)
    {
        var sections = new List<UsageSection>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return sections;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString245();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    List<UsageLine> lines = UsageLineSerializer.Deserialize(reader.IsDBNull(2) ? null : reader.GetString(2));
                    if (lines != null)
                    {
                        sections.Add(new UsageSection
                        {
                            Heading = reader.GetString(0),
                            Subheading = reader.IsDBNull(1) ? StringTable.DecodedString35() : reader.GetString(1),
                            Entries = lines,
                            Footer = reader.IsDBNull(3) ? StringTable.DecodedString35() : reader.GetString(3)
                        });
                    }
                }
                return sections;
            }
        }
    }

    /// <summary>
    /// Updates one row by id with the trimmed group. A blank group is ignored.
    /// </summary>
    public static void UpdateLedgerNote(int rowId, string group)
    {
        if (string.IsNullOrWhiteSpace(group))
        {
            return;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString246();
            command.Parameters.AddWithValue(StringTable.DecodedString232(), group.Trim());
            command.Parameters.AddWithValue(StringTable.DecodedString221(), rowId);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Runs two fixed statements for the ledger, first then second, and commits after both. A blank
    /// company or ledger does nothing.
    /// </summary>
    public static void ReplaceLedgerGroupName(string companyId, string ledgerName)
    {
        if (string.IsNullOrWhiteSpace(companyId) || string.IsNullOrWhiteSpace(ledgerName))
        {
            return;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            using (SqliteCommand first = connection.CreateCommand())
            {
                first.CommandText = StringTable.DecodedString247();
                first.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
                first.Parameters.AddWithValue(StringTable.DecodedString234(), ledgerName);
                first.ExecuteNonQuery();
            }
            using (SqliteCommand second = connection.CreateCommand())
            {
                second.CommandText = StringTable.DecodedString248();
                second.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
                second.Parameters.AddWithValue(StringTable.DecodedString234(), ledgerName);
                second.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Deletes one row by id, with no company check.
    /// </summary>
    public static void DeleteLedgerRow(int rowId)
    {
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString249();
            command.Parameters.AddWithValue(StringTable.DecodedString221(), rowId);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Removes stored bill keys for the given rows, rebuilding each key with BuildBillKey. A row
    /// whose title, amounts or owner changed since SaveBillKeys therefore no longer matches, and
    /// its old key stays.
    /// </summary>
    public static void DeleteBillKeys(string companyId, IEnumerable<UsageReport> rows)
    {
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            foreach (UsageReport row in rows)
            {
                string key = BuildBillKey(row.Title, row.Total, row.Tax, row.Owner);
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = StringTable.DecodedString250();
                    command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId ?? StringTable.DecodedString35());
                    command.Parameters.AddWithValue(StringTable.DecodedString231(), key);
                    command.ExecuteNonQuery();
                }
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Returns the company's stored bill keys as an ordinal set, the exact-match set used by
    /// MergeBillRows and ApplyLedgerGroups. Repeated keys in storage collapse into one entry.
    /// </summary>
    public static HashSet<string> GetBillKeySet(string companyId)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString251();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId ?? StringTable.DecodedString35());
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    keys.Add(reader.GetString(0));
                }
                return keys;
            }
        }
    }

    /// <summary>
    /// Fetches ledger masters through ServiceGateway, parses them and replaces the company's stored
    /// ledgers, returning how many were parsed. A blank id, a response containing the fixed marker
    /// text (compared ignoring case), or a parse that yields nothing returns 0 and leaves the
    /// stored ledgers untouched.
    /// </summary>
    public static int ImportLedgerXml(string companyId)
    {
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return 0;
        }
        // The company id passes through TextHelper.EncodePlaceholders before it is placed between
        // the two fixed request parts.
        string response = ServiceGateway.SendWithDefaultTimeout(StringTable.DecodedString252() + TextHelper.EncodePlaceholders(companyId) + StringTable.DecodedString253());
        if (!string.IsNullOrWhiteSpace(response) && response.IndexOf(StringTable.DecodedString254(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // The marker case is logged with fixed texts rather than thrown.
            ServiceGateway.LogError(StringTable.DecodedString255(), new Exception(StringTable.DecodedString256()));
            return 0;
        }
        List<LedgerMaster> ledgers = ParseLedgers(companyId, response);
        if (ledgers.Count == 0)
        {
            return 0;
        }
        // Replacement happens only after a non-empty parse, so a failed or empty fetch does not
        // clear existing ledgers.
        SaveLedgers(companyId, ledgers);
        return ledgers.Count;
    }

    /// <summary>
    /// Keeps only characters XML 1.0 allows: tab, line feed, carriage return, U+0020 to U+D7FF,
    /// U+E000 to U+FFFD, and properly paired surrogates. So U+0001, U+FFFE and a lone high
    /// surrogate are dropped, while a surrogate pair such as an emoji is copied intact.
    /// </summary>
    private static string StripInvalidXmlChars(string text)
    {
        // Null or empty text is returned as given.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        var builder = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\t' || c == '\n' || c == '\r' || (c >= ' ' && c <= '\uD7FF') || (c >= '\uE000' && c <= '\uFFFD'))
            {
                builder.Append(c);
            }
            else if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                builder.Append(c).Append(text[i + 1]);
                // Skips the low surrogate that was just appended with its pair.
                i++;
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Parses the response into LedgerMaster objects, one for each element whose local name matches
    /// StringTable.LedgerElementName ignoring case, at any depth and in any namespace. Elements
    /// without a name are skipped. Any exception is logged, and the ledgers parsed so far are
    /// returned, so a failure part way gives a partial list.
    /// </summary>
    private static List<LedgerMaster> ParseLedgers(string companyId, string xml)
    {
        var ledgers = new List<LedgerMaster>();
        if (string.IsNullOrWhiteSpace(xml))
        {
            return ledgers;
        }
        try
        {
            string cleaned = StripInvalidXmlChars(xml);
            // Character checking is off in the reader; StripInvalidXmlChars has already removed
            // the characters XML forbids.
            var settings = new XmlReaderSettings { CheckCharacters = false };
            XDocument document;
            using (var text = new StringReader(cleaned))
            using (XmlReader reader = XmlReader.Create(text, settings))
            {
                document = XDocument.Load(reader);
            }
            // One local-time stamp is taken for the whole batch, so every ledger from this import
            // shares it.
            string importedAt = DateTime.Now.ToString(StringTable.DecodedString257());
            foreach (XElement element in document.Descendants().Where(e => e.Name.LocalName.Equals(StringTable.LedgerElementName(), StringComparison.OrdinalIgnoreCase)))
            {
                // The name comes from an attribute first, and falls back to a child element of the
                // same name when that is blank.
                string name = (string)element.Attribute(StringTable.DecodedString258()) ?? StringTable.DecodedString35();
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = ChildValue(element, StringTable.DecodedString258());
                }
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // Only the name, address, built-in group and contact person pass through
                    // TextHelper.DecodePlaceholders; the other fields are stored as read.
                    // IsBillWise is true only when its child text equals a fixed text, ignoring
                    // case.
                    var ledger = new LedgerMaster
                    {
                        CompanyId = companyId,
                        Name = TextHelper.DecodePlaceholders(name),
                        ParentGroup = ChildValue(element, StringTable.DecodedString259()),
                        Address = TextHelper.DecodePlaceholders(ChildValue(element, StringTable.DecodedString260())),
                        BuiltInGroup = TextHelper.DecodePlaceholders(ChildValue(element, StringTable.DecodedString261())),
                        State = ChildValue(element, StringTable.DecodedString262()),
                        Pincode = ChildValue(element, StringTable.DecodedString263()),
                        Mobile = ChildValue(element, StringTable.DecodedString264()),
                        Gstin = ChildValue(element, StringTable.DecodedString265()),
                        Pan = ChildValue(element, StringTable.DecodedString266()),
                        Phone = ChildValue(element, StringTable.DecodedString267()),
                        MailingName = ChildValue(element, StringTable.DecodedString268()),
                        Fax = ChildValue(element, StringTable.DecodedString269()),
                        GstType = ChildValue(element, StringTable.DecodedString270()),
                        Email = ChildValue(element, StringTable.DecodedString271()),
                        Country = ChildValue(element, StringTable.DecodedString272()),
                        ContactPerson = TextHelper.DecodePlaceholders(ChildValue(element, StringTable.DecodedString273())),
                        CreditPeriod = ChildValue(element, StringTable.DecodedString274()),
                        BankName = ChildValue(element, StringTable.DecodedString275()),
                        AccountNumber = ChildValue(element, StringTable.DecodedString276()),
                        Website = ChildValue(element, StringTable.DecodedString277()),
                        Remarks = ChildValue(element, StringTable.DecodedString278()),
                        IsBillWise = ChildValue(element, StringTable.DecodedString279()).Equals(StringTable.DecodedString280(), StringComparison.OrdinalIgnoreCase),
                        ImportedAt = importedAt
                    };
                    // Occurrences of a fixed text are removed, then the value is parsed with any
                    // number style under invariant culture. A value that still fails leaves
                    // OpeningBalance at its default.
                    if (double.TryParse(ChildValue(element, StringTable.DecodedString281()).Replace(StringTable.DecodedString282(), StringTable.DecodedString35()), NumberStyles.Any, CultureInfo.InvariantCulture, out double opening))
                    {
                        ledger.OpeningBalance = opening;
                    }
                    ledgers.Add(ledger);
                }
            }
        }
        catch (Exception ex)
        {
            ServiceGateway.LogError(StringTable.DecodedString283(), ex);
        }
        return ledgers;
    }

    /// <summary>
    /// Returns the trimmed text of the first direct child whose local name matches ignoring case,
    /// or the fallback text when there is none. XElement.Value joins all nested text, so a child
    /// with sub-elements yields their combined text.
    /// </summary>
    private static string ChildValue(XElement element, string name)
    {
        XElement child = element.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (child != null)
        {
            return (child.Value ?? StringTable.DecodedString35()).Trim();
        }
        return StringTable.DecodedString35();
    }

    /// <summary>
    /// Deletes the company's ledgers, then inserts the new ones with a single prepared command, and
    /// commits after the last insert. The command's parameters are created once and reassigned for
    /// each ledger.
    /// </summary>
    private static void SaveLedgers(string companyId, List<LedgerMaster> ledgers)
    {
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            using (SqliteCommand delete = connection.CreateCommand())
            {
                delete.Transaction = transaction;
                delete.CommandText = StringTable.DecodedString284();
                delete.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
                delete.ExecuteNonQuery();
            }
            using (SqliteCommand insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = StringTable.DecodedString285();
                // Each parameter is declared once with an explicit SQLite type; only its Value
                // changes inside the loop.
                SqliteParameter companyParam = insert.Parameters.Add(StringTable.DecodedString44(), SqliteType.Text);
                SqliteParameter nameParam = insert.Parameters.Add(StringTable.DecodedString286(), SqliteType.Text);
                SqliteParameter parentParam = insert.Parameters.Add(StringTable.DecodedString287(), SqliteType.Text);
                SqliteParameter addressParam = insert.Parameters.Add(StringTable.DecodedString288(), SqliteType.Text);
                SqliteParameter stateParam = insert.Parameters.Add(StringTable.DecodedString289(), SqliteType.Text);
                SqliteParameter pincodeParam = insert.Parameters.Add(StringTable.DecodedString290(), SqliteType.Text);
                SqliteParameter panParam = insert.Parameters.Add(StringTable.DecodedString291(), SqliteType.Text);
                SqliteParameter gstinParam = insert.Parameters.Add(StringTable.DecodedString292(), SqliteType.Text);
                SqliteParameter gstTypeParam = insert.Parameters.Add(StringTable.DecodedString293(), SqliteType.Text);
                SqliteParameter phoneParam = insert.Parameters.Add(StringTable.DecodedString294(), SqliteType.Text);
                SqliteParameter faxParam = insert.Parameters.Add(StringTable.DecodedString295(), SqliteType.Text);
                SqliteParameter creditPeriodParam = insert.Parameters.Add(StringTable.DecodedString296(), SqliteType.Text);
                SqliteParameter mailingNameParam = insert.Parameters.Add(StringTable.DecodedString297(), SqliteType.Text);
                SqliteParameter bankNameParam = insert.Parameters.Add(StringTable.DecodedString298(), SqliteType.Text);
                SqliteParameter accountNumberParam = insert.Parameters.Add(StringTable.DecodedString299(), SqliteType.Text);
                SqliteParameter websiteParam = insert.Parameters.Add(StringTable.DecodedString300(), SqliteType.Text);
                SqliteParameter remarksParam = insert.Parameters.Add(StringTable.DecodedString301(), SqliteType.Text);
                SqliteParameter aliasParam = insert.Parameters.Add(StringTable.DecodedString302(), SqliteType.Text);
                SqliteParameter emailParam = insert.Parameters.Add(StringTable.DecodedString303(), SqliteType.Text);
                SqliteParameter contactParam = insert.Parameters.Add(StringTable.DecodedString304(), SqliteType.Text);
                SqliteParameter countryParam = insert.Parameters.Add(StringTable.DecodedString305(), SqliteType.Text);
                SqliteParameter openingParam = insert.Parameters.Add(StringTable.DecodedString306(), SqliteType.Real);
                SqliteParameter billWiseParam = insert.Parameters.Add(StringTable.DecodedString307(), SqliteType.Integer);
                SqliteParameter mobileParam = insert.Parameters.Add(StringTable.DecodedString308(), SqliteType.Text);
                SqliteParameter builtInGroupParam = insert.Parameters.Add(StringTable.DecodedString309(), SqliteType.Text);
                // Ledgers with a blank name are skipped, and the loop continues.
                foreach (LedgerMaster ledger in ledgers)
                {
                    if (string.IsNullOrWhiteSpace(ledger.Name))
                    {
                        continue;
                    }
                    // Every parameter is reassigned on each pass, so no value carries over from
                    // the previous ledger.
                    companyParam.Value = companyId;
                    nameParam.Value = ledger.Name;
                    parentParam.Value = ledger.ParentGroup ?? StringTable.DecodedString35();
                    addressParam.Value = ledger.Address ?? StringTable.DecodedString35();
                    stateParam.Value = ledger.State ?? StringTable.DecodedString35();
                    pincodeParam.Value = ledger.Pincode ?? StringTable.DecodedString35();
                    panParam.Value = ledger.Pan ?? StringTable.DecodedString35();
                    gstinParam.Value = ledger.Gstin ?? StringTable.DecodedString35();
                    gstTypeParam.Value = ledger.GstType ?? StringTable.DecodedString35();
                    phoneParam.Value = ledger.Phone ?? StringTable.DecodedString35();
                    faxParam.Value = ledger.Fax ?? StringTable.DecodedString35();
                    creditPeriodParam.Value = ledger.CreditPeriod ?? StringTable.DecodedString35();
                    mailingNameParam.Value = ledger.MailingName ?? StringTable.DecodedString35();
                    bankNameParam.Value = ledger.BankName ?? StringTable.DecodedString35();
                    accountNumberParam.Value = ledger.AccountNumber ?? StringTable.DecodedString35();
                    websiteParam.Value = ledger.Website ?? StringTable.DecodedString35();
                    remarksParam.Value = ledger.Remarks ?? StringTable.DecodedString35();
                    aliasParam.Value = ledger.Alias ?? StringTable.DecodedString35();
                    emailParam.Value = ledger.Email ?? StringTable.DecodedString35();
                    contactParam.Value = ledger.ContactPerson ?? StringTable.DecodedString35();
                    countryParam.Value = ledger.Country ?? StringTable.DecodedString35();
                    openingParam.Value = ledger.OpeningBalance;
                    billWiseParam.Value = ledger.IsBillWise ? 1 : 0;
                    mobileParam.Value = ledger.Mobile;
                    builtInGroupParam.Value = ledger.BuiltInGroup ?? StringTable.DecodedString35();
                    insert.ExecuteNonQuery();
                }
                // Commit sits inside the insert's using block but covers the earlier delete too,
                // since both commands belong to the transaction.
                transaction.Commit();
            }
        }
    }

    /// <summary>
    /// Returns column 0 of each row from a fixed group query. A blank company id returns an empty
    /// list.
    /// </summary>
    public static List<string> GetGroupNames(string companyId)
    {
        var names = new List<string>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return names;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString310();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    names.Add(reader.GetString(0));
                }
                return names;
            }
        }
    }

    /// <summary>
    /// Same pattern as GetGroupNames with a different fixed query.
    /// </summary>
    public static List<string> GetRelatedGroupNames(string companyId)
    {
        var names = new List<string>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return names;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString311();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    names.Add(reader.GetString(0));
                }
                return names;
            }
        }
    }

    /// <summary>
    /// Reads every currency row, with no company filter. DecimalPlaces keeps only the digit
    /// characters of column 2, so '2 dp' becomes '2'. FormalName is trimmed, and all four columns
    /// must be non-NULL for GetString.
    /// </summary>
    public static List<CurrencyRecord> GetCurrencies()
    {
        var currencies = new List<CurrencyRecord>();
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString312();
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    currencies.Add(new CurrencyRecord
                    {
                        Name = reader.GetString(0),
                        Symbol = reader.GetString(1),
                        DecimalPlaces = new string(reader.GetString(2).Where(char.IsDigit).ToArray()),
                        FormalName = reader.GetString(3).Trim()
                    });
                }
                return currencies;
            }
        }
    }

    /// <summary>
    /// Finds stored keys through a query bound to a fixed text plus the company id. Each key is cut
    /// down to its middle: the length of one fixed prefix is removed from the front, and the length
    /// of ScopedKey's separator plus the id from the back. Keys whose middle is empty are skipped.
    /// The cut uses lengths only, so every returned key must be at least that long or Substring
    /// throws.
    /// </summary>
    public static List<string> GetNamesWithPrefix(string companyId)
    {
        var names = new List<string>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return names;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString313();
            command.Parameters.AddWithValue(StringTable.DecodedString234(), string.Concat(StringTable.DecodedString314(), companyId));
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    string key = reader.GetString(0);
                    string prefix = StringTable.DecodedString315();
                    // The id here is untrimmed, whereas ScopedKey trims it, so an id with
                    // surrounding spaces changes how many characters are removed.
                    string name = key.Substring(prefix.Length, key.Length - prefix.Length - string.Concat(StringTable.DecodedString168(), companyId).Length);
                    if (name.Length > 0)
                    {
                        names.Add(name);
                    }
                }
                return names;
            }
        }
    }

    /// <summary>
    /// Returns ledgers that belong to any of the given groups. A missing company id or no groups
    /// returns an empty list without a query.
    /// </summary>
    public static List<string> GetLedgersInGroups(string companyId, params string[] groups)
    {
        var names = new List<string>();
        if (string.IsNullOrWhiteSpace(companyId) || groups == null || groups.Length == 0)
        {
            return names;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            var parameterNames = new List<string>();
            for (int i = 0; i < groups.Length; i++)
            {
                // One parameter per group, named with a fixed prefix and its index, so three
                // groups give names ending 0, 1 and 2. A null group name is bound as the fallback
                // text.
                parameterNames.Add(StringTable.DecodedString316() + i);
                command.Parameters.AddWithValue(StringTable.DecodedString316() + i, groups[i] ?? StringTable.DecodedString35());
            }
            // The command text is assembled from fixed parts around a joined list of those
            // parameter names. Only names, never group values, enter the SQL text.
            command.CommandText = StringTable.DecodedString317()
                + StringTable.DecodedString318()
                + StringTable.DecodedString319()
                + string.Join(StringTable.DecodedString282(), parameterNames.Select(p => StringTable.GroupParameterPrefix() + p + StringTable.CachedString593()))
                + StringTable.DecodedString320();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    names.Add(reader.GetString(0));
                }
                return names;
            }
        }
    }

    /// <summary>
    /// Reads ledger masters by column position 0 to 14, so the query's column order must match
    /// these indexes. A NULL opening balance becomes 0 and a NULL bill-wise flag false, while any
    /// non-zero flag counts as true. CompanyId comes from the argument.
    /// </summary>
    public static List<LedgerMaster> GetLedgerRecords(string companyId)
    {
        var ledgers = new List<LedgerMaster>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return ledgers;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString321();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    ledgers.Add(new LedgerMaster
                    {
                        Id = reader.GetInt32(0),
                        CompanyId = companyId,
                        Name = reader.GetString(1),
                        ParentGroup = reader[2]?.ToString(),
                        Address = reader[3]?.ToString(),
                        State = reader[4]?.ToString(),
                        Pincode = reader[5]?.ToString(),
                        Gstin = reader[6]?.ToString(),
                        Phone = reader[7]?.ToString(),
                        Email = reader[8]?.ToString(),
                        ContactPerson = reader[9]?.ToString(),
                        Country = reader[10]?.ToString(),
                        OpeningBalance = reader.IsDBNull(11) ? 0d : reader.GetDouble(11),
                        IsBillWise = !reader.IsDBNull(12) && reader.GetInt32(12) != 0,
                        ImportedAt = reader[13]?.ToString(),
                        BuiltInGroup = reader[14]?.ToString()
                    });
                }
                return ledgers;
            }
        }
    }

    /// <summary>
    /// Returns debtor names, optionally narrowed by a trimmed parent. When the narrowed query finds
    /// nothing, it retries once without the filter, so a parent with no debtors yields all debtors
    /// instead of an empty list.
    /// </summary>
    public static List<string> GetDebtorNames(string companyId, string parent = null)
    {
        var names = new List<string>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return names;
        }
        parent = (parent ?? StringTable.DecodedString35()).Trim();
        bool filtered = parent.Length > 0;
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            // The filter fragment is inserted between the two fixed parts only when a parent is
            // given, and its parameter is bound only then.
            command.CommandText = StringTable.DecodedString322() + (filtered ? StringTable.DecodedString323() : StringTable.DecodedString35()) + StringTable.DecodedString324();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
            if (filtered)
            {
                command.Parameters.AddWithValue(StringTable.DecodedString211(), parent);
            }
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    names.Add(reader.GetString(0));
                }
                if (names.Count == 0 && filtered)
                {
                    // The retry passes null, which makes filtered false, so the recursion stops
                    // after one level.
                    return GetDebtorNames(companyId, null);
                }
                return names;
            }
        }
    }

    /// <summary>
    /// Mirror of GetDebtorNames for creditors, with the same single fallback from a filtered to an
    /// unfiltered query.
    /// </summary>
    public static List<string> GetCreditorNames(string companyId, string parent = null)
    {
        var names = new List<string>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return names;
        }
        parent = (parent ?? StringTable.DecodedString35()).Trim();
        bool filtered = parent.Length > 0;
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString325() + (filtered ? StringTable.DecodedString323() : StringTable.DecodedString35()) + StringTable.DecodedString326();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
            if (filtered)
            {
                command.Parameters.AddWithValue(StringTable.DecodedString211(), parent);
            }
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    names.Add(reader.GetString(0));
                }
                if (names.Count == 0 && filtered)
                {
                    return GetCreditorNames(companyId, null);
                }
                return names;
            }
        }
    }

    /// <summary>
    /// Builds one filter per ledger row. Credits are included when column 3 is non-blank or when
    /// the lower-cased group name in column 2 contains either of two fixed texts. The debit and
    /// voided flags are true for any non-zero value in columns 4 and 5.
    /// </summary>
    public static List<ReportFilter> GetLedgerProfiles(string companyId)
    {
        var profiles = new List<ReportFilter>();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return profiles;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString327();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    string groupName = reader.GetString(2).ToLowerInvariant();
                    profiles.Add(new ReportFilter
                    {
                        Account = reader.GetString(0),
                        Category = reader.GetString(1),
                        IncludeCredits = reader.GetString(3).Trim().Length > 0 || groupName.Contains(StringTable.DecodedString328()) || groupName.Contains(StringTable.DecodedString329()),
                        IncludeDebits = Convert.ToInt32(reader[4]) != 0,
                        IncludeVoided = Convert.ToInt32(reader[5]) != 0
                    });
                }
                return profiles;
            }
        }
    }

    /// <summary>
    /// Returns the first column of the first row when it is a string. No row, a NULL or a
    /// non-string value gives null, as does a blank company id.
    /// </summary>
    public static string FindLedgerField(string companyId)
    {
        if (string.IsNullOrWhiteSpace(companyId))
        {
            return null;
        }
        using (SqliteConnection connection = LocalDatabase.OpenConnection())
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = StringTable.DecodedString330();
            command.Parameters.AddWithValue(StringTable.DecodedString185(), companyId);
            return command.ExecuteScalar() as string;
        }
    }

    internal static bool SameName(string left, string right)
    {
        // Trims both sides and compares ignoring case by ordinal rules, so ' cash ' equals 'CASH'.
        // A null side is replaced by the fallback text first.
        return string.Equals((left ?? StringTable.DecodedString35()).Trim(), (right ?? StringTable.DecodedString35()).Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds an order-independent fingerprint of allocation lines. Each line becomes its trimmed
    /// upper-case name, a separator and its amount in a fixed format, and the pieces are sorted
    /// ordinally before joining. So [("b", 10), ("A", 5)] and [("a", 5), ("B", 10)] give the same
    /// signature.
    /// </summary>
    internal static string AllocationSignature(List<(string, double)> lines)
    {
        return string.Join(StringTable.DecodedString222(), lines
            .Select(x => x.Item1.Trim().ToUpperInvariant() + StringTable.AmountSeparator() + x.Item2.ToString(StringTable.GetString949()))
            .OrderBy(text => text, StringComparer.Ordinal));
    }

    /// <summary>
    /// Matches bill rows to a fixed set of stored keys, first exactly and then by a looser owner
    /// comparison. The constructor is the only place state is built. MatchRows does not change that
    /// state, so one instance can serve several calls.
    /// </summary>
    private sealed class GroupMatcher
    {
        private readonly HashSet<string> knownKeys;
        /// <summary>
        /// Prefix index: the first three key parts, rejoined with BuildBillKey's separator, map to
        /// the full keys and their normalized fourth part.
        /// </summary>
        private readonly Dictionary<string, List<(string Key, string Reference)>> keysByPrefix = new Dictionary<string, List<(string Key, string Reference)>>(StringComparer.Ordinal);

        public GroupMatcher(IEnumerable<string> keys)
        {
            // Keys are copied into an ordinal set, so exact matching is case-sensitive, as with
            // GetBillKeySet.
            knownKeys = new HashSet<string>(keys, StringComparer.Ordinal);
            foreach (string key in knownKeys)
            {
                // Splitting on '|' with a limit of 4 leaves any further '|' inside the fourth
                // part, so that part keeps the rest of the key whole.
                string[] parts = key.Split('|', 4, StringSplitOptions.None);
                // Keys with fewer than four parts take part in exact matching only.
                if (parts.Length >= 4)
                {
                    string prefix = parts[0] + StringTable.DecodedString222() + parts[1] + StringTable.DecodedString222() + parts[2];
                    if (!keysByPrefix.TryGetValue(prefix, out List<(string Key, string Reference)> entries))
                    {
                        keysByPrefix[prefix] = entries = new List<(string Key, string Reference)>();
                    }
                    // The fourth part is stored normalized, so the prefix pass compares it
                    // directly with a normalized owner.
                    entries.Add((key, Normalize(parts[3])));
                }
            }
        }

        /// <summary>
        /// Same matching as MatchRows, returning only the rows: exact matches first, then prefix
        /// matches.
        /// </summary>
        public List<UsageReport> MatchByKnownKeys(List<UsageReport> rows)
        {
            return MatchRows(rows).Select(match => match.Row).ToList();
        }

        /// <summary>
        /// Makes two passes over the rows. The first takes rows whose full key exists, in input
        /// order; identical rows all match the same key there. The second tries each remaining row
        /// against keys that share its title, total and tax, and accepts the first unused candidate
        /// that passes the owner test.
        /// </summary>
        public List<(UsageReport Row, string Key)> MatchRows(List<UsageReport> rows)
        {
            var matched = new List<(UsageReport Row, string Key)>();
            var usedKeys = new HashSet<string>(StringComparer.Ordinal);
            var unmatched = new List<UsageReport>();
            foreach (UsageReport row in rows)
            {
                string key = BuildBillKey(row.Title, row.Total, row.Tax, row.Owner);
                if (knownKeys.Contains(key))
                {
                    matched.Add((row, key));
                    // Recording exact matches as used means a prefix match in the second pass
                    // cannot take a key an exact match already claimed.
                    usedKeys.Add(key);
                }
                else
                {
                    unmatched.Add(row);
                }
            }
            foreach (UsageReport row in unmatched)
            {
                string separator = StringTable.DecodedString222();
                string format = StringTable.DecodedString223();
                // Built like the first three parts of BuildBillKey, so it finds keys for the same
                // title and amounts stored with a different owner text.
                string prefix = row.Title + separator + row.Total.ToString(format) + separator + row.Tax.ToString(format);
                if (keysByPrefix.TryGetValue(prefix, out List<(string Key, string Reference)> candidates))
                {
                    string baseKey = Normalize(row.Owner);
                    // Both the normalized owner and the stored reference need at least 20
                    // characters, and one must start with the other. Example: owner 'abc def ghi
                    // jkl mno pqr 12' normalizes to the 20 characters 'ABCDEFGHIJKLMNOPQR12',
                    // which is long enough; shorter owners never match loosely.
                    if (baseKey.Length >= 20)
                    {
                        (string Key, string Reference) match = candidates.FirstOrDefault(x =>
                            !usedKeys.Contains(x.Key)
                            && x.Reference.Length >= 20
                            && (baseKey.StartsWith(x.Reference, StringComparison.Ordinal) || x.Reference.StartsWith(baseKey, StringComparison.Ordinal)));
                        // FirstOrDefault on a tuple list gives a default tuple with a null Key
                        // when nothing qualifies, which this test detects.
                        if (match.Key != null)
                        {
                            // The key is marked used so a later unmatched row with the same prefix
                            // cannot take it too.
                            usedKeys.Add(match.Key);
                            matched.Add((row, match.Key));
                        }
                    }
                }
            }
            return matched;
        }

        /// <summary>
        /// Same normalization as NormalizeReference: upper case under invariant culture, keeping
        /// letters, digits and '@'.
        /// </summary>
        private static string Normalize(string text)
        {
            var builder = new StringBuilder((text ?? StringTable.DecodedString35()).Length);
            string upper = (text ?? StringTable.DecodedString35()).ToUpperInvariant();
            foreach (char c in upper)
            {
                if (char.IsLetterOrDigit(c) || c == '@')
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }
    }
}
