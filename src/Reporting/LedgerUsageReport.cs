/*
 * Loads a company's ledger usage snapshot, drops excluded accounts, works out surplus, deficit and
 * percent for each remaining row, and writes them as JSON state with a flag per row and a totals
 * row. Build fills the fields that WriteState reads, so the JSON reflects whatever the last Build
 * produced, and before any Build the row list is empty. The constructor and OnMessage only call
 * Tick.
 */
using System.Text.Json;
using Bridge;
using Reconciliation;
using WebHost;

namespace Reporting;

public sealed class LedgerUsageReport : BridgeControl
{
    /// <summary>
    /// Holds figures that are already worked out, so WriteState does no arithmetic except the
    /// totals.
    /// </summary>
    private sealed class ReportRow
    {
        public string Name;
        public double Billed;
        public double Paid;
        public double Outstanding;
        public double Surplus;
        public double Deficit;
        public double Percent;
    }

    /// <summary>
    /// WriteState also uses this to pick the row flag, and falls back to Oj() when it is null.
    /// </summary>
    private string? cashAccount;
    private string numberFormat;
    private int usedCount;
    private int totalCount;
    private List<ReportRow> rows = new();

    public LedgerUsageReport() : base(Resources.Messages.BOS())
    {
        Tick();
    }

    protected override void Build()
    {
        string company = SqliteStore.GetValue(Resources.Messages.J());
        cashAccount = CashAccounts.SelectAccount(company);
        numberFormat = DecimalSettings.BuildNumberFormat(company);
        TaldeTor.Models.LedgerUsageSnapshot snapshot = LedgerStore.LoadLedgerUsage(company);
        // Names are compared without regard to case, and a null list counts as empty.
        HashSet<string> excluded = new HashSet<string>(CashAccounts.ListAccounts(company) ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(cashAccount))
        {
            excluded.Add(cashAccount);
        }

        // Keeps the set non-empty by adding Oj() when no accounts were listed and no cash account
        // was selected.
        if (excluded.Count == 0)
        {
            excluded.Add(Resources.Messages.Oj());
        }

        // Names are trimmed only for the exclusion check: the stored Name keeps its spacing, and a
        // null name becomes s(). Surplus is Billed minus Outstanding, floored at zero, and Deficit
        // is the overshoot, so at most one is non-zero: Billed 100 with Outstanding 130 gives
        // Surplus 0 and Deficit 30. Percent is Outstanding over Paid, rounded to two places, and 0
        // when Paid is zero or negative. Rows sort by largest Deficit first, then smallest
        // Surplus.
        rows = snapshot.Rows
            .Where(row => !excluded.Contains((row.LedgerName ?? Resources.Messages.s()).Trim()))
            .Select(row => new ReportRow
            {
                Name = row.LedgerName ?? Resources.Messages.s(),
                Billed = row.DebitUsage,
                Paid = row.CreditUsage,
                Outstanding = row.TotalVch,
                Surplus = Math.Max(row.DebitUsage - row.TotalVch, 0.0),
                Deficit = row.TotalVch > row.DebitUsage ? row.TotalVch - row.DebitUsage : 0.0,
                Percent = row.CreditUsage <= 0.0 ? 0.0 : Math.Round(row.TotalVch / row.CreditUsage * 100.0, 2)
            })
            .OrderByDescending(row => row.Deficit)
            .ThenBy(row => row.Surplus)
            .ToList();
        // Both counts come straight from the snapshot and ignore the exclusion filter.
        usedCount = snapshot.TotalCount;
        totalCount = snapshot.MaxUsage;
    }

    private string Format(double value)
    {
        return value.ToString(numberFormat, System.Globalization.CultureInfo.CurrentCulture);
    }

    protected override void WriteState(Utf8JsonWriter writer)
    {
        writer.WriteString(Resources.Messages.ny(), cashAccount ?? Resources.Messages.s());
        writer.WriteNumber(Resources.Messages.BOs(), usedCount);
        writer.WriteNumber(Resources.Messages.BOT(), totalCount);
        writer.WriteStartArray(Resources.Messages.acW());
        foreach (ReportRow row in rows)
        {
            writer.WriteStartObject();
            writer.WriteString(Resources.Messages.aIp(), row.Name);
            writer.WriteString(Resources.Messages.Uq(), Format(row.Billed));
            writer.WriteString(Resources.Messages.Ben(), Format(row.Paid));
            writer.WriteString(Resources.Messages.BOt(), Format(row.Outstanding));
            writer.WriteString(Resources.Messages.BlM(), Format(row.Surplus));
            writer.WriteString(Resources.Messages.BOU(), Format(row.Deficit));
            // Percent is written twice: as text in the BOV() format, and as a raw number.
            writer.WriteString(Resources.Messages.BOu(), row.Percent.ToString(Resources.Messages.BOV(), System.Globalization.CultureInfo.CurrentCulture));
            writer.WriteNumber(Resources.Messages.BdR(), row.Percent);
            // The tests run in order and the first match wins. A name equal to the cash account
            // gets ny(). Otherwise Percent of 90 or more gets BEk(), even with a deficit.
            // Otherwise any deficit gets BdP(). Otherwise Surplus under 10, including zero, gets
            // BEk(). Anything left gets s(). For example, Percent 50, Deficit 0 and Surplus 4 give
            // BEk().
            writer.WriteString(Resources.Messages.BOv(), string.Equals(row.Name, cashAccount ?? Resources.Messages.Oj(), StringComparison.OrdinalIgnoreCase) ? Resources.Messages.ny() : (row.Percent >= 90.0 ? Resources.Messages.BEk() : (row.Deficit > 0.0 ? Resources.Messages.BdP() : (row.Surplus < 10.0 ? Resources.Messages.BEk() : Resources.Messages.s()))));
            writer.WriteEndObject();
        }

        // Appended only when rows exist and marked with Vz() set to true, this row sums the
        // unrounded values. Its percent text is s(), and it writes no numeric percent and no flag.
        if (rows.Count > 0)
        {
            writer.WriteStartObject();
            writer.WriteBoolean(Resources.Messages.Vz(), true);
            writer.WriteString(Resources.Messages.aIp(), Resources.Messages.ME());
            writer.WriteString(Resources.Messages.Uq(), Format(rows.Sum(row => row.Billed)));
            writer.WriteString(Resources.Messages.Ben(), Format(rows.Sum(row => row.Paid)));
            writer.WriteString(Resources.Messages.BOt(), Format(rows.Sum(row => row.Outstanding)));
            writer.WriteString(Resources.Messages.BlM(), Format(rows.Sum(row => row.Surplus)));
            writer.WriteString(Resources.Messages.BOU(), Format(rows.Sum(row => row.Deficit)));
            writer.WriteString(Resources.Messages.BOu(), Resources.Messages.s());
            writer.WriteEndObject();
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Only this exact action and value pair calls Tick, and any other message is ignored.
    /// </summary>
    protected override void OnMessage(string action, string value)
    {
        if (action == Resources.Messages.Bdo() && value == Resources.Messages.BOW())
        {
            Tick();
        }
    }
}
