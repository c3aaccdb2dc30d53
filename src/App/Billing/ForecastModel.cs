/*
 * Keeps a monthly worksheet in memory. Load turns ledger records into an ordered column list and
 * string rows, computing each group's amount from rates, and WriteState serialises the month,
 * year, rates, columns and rows for the web view. OnMessage takes edits and commands from that
 * view: an edit updates one cell and Recalc recomputes that row's two amounts, while commands
 * fetch a month's figures, save the sheet, clear it or post it. Collect turns rows back into
 * records for saving and posting. LoadOverrides rereads rate settings on every use, so a changed
 * rate applies at the next calculation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Bridge;
using Reconciliation;
using Reporting2;
using WebHost;
using Msg = Resources.Messages;

namespace App.Billing {
    public sealed class ForecastModel : BridgeControl {
        /// <summary>
        /// Column definitions in display order; every row array is indexed by position in this
        /// list, so rows must be rebuilt whenever it changes.
        /// </summary>
        private readonly List<ColumnInfo>   _cols = new();
        private readonly List<string[]>     _rows = new();
        /// <summary>
        /// Zero-based month (0 to 11), starting at the current month; GenerateReport adds one
        /// before using it.
        /// </summary>
        private int     _mo         = DateTime.Today.Month - 1;
        private int     _yr         = DateTime.Today.Year;

        public ForecastModel() : base(Msg.BtL()) { Tick(); }

        protected override void Build()
        {
            var company = SqliteStore.GetValue(Msg.J());
            // Fills columns and rows from the stored ledger summaries for the company saved in
            // settings.
            Load(LedgerStore.LoadLedgerSummaries(company));
        }

        // ── column definitions ────────────────────────────────────────────────
        private void Load(List<ForecastRecord> allRecords)
        {
            // Collect every extra item key across all records
            var allKeys = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in allRecords) {
                foreach (var k in r.PrimaryExtras.Keys) allKeys.Add(k);
                foreach (var k in r.SecondaryExtras.Keys) allKeys.Add(k);
            }
            _cols.Clear();

            // Layout: name, three primary quantities, one column per primary extra key, primary
            // amount, three secondary quantities, one per secondary extra key, secondary amount,
            // status. The row loop below must write cells in exactly this order.
            AddColumn(Msg.bN(),  Msg.bN(),   false);
            AddColumn(Msg.cL(),  Msg.Btl(),  true);
            AddColumn(Msg.cl(),  Msg.BtM(),  true);
            AddColumn(Msg.cM(),  Msg.Btm(),  true);

            foreach (var key in allKeys)
                AddColumn(Msg.BtN() + key, Msg.Btn() + key, true, true);

            AddColumn(Msg.BtO(), Msg.Bto(),  false);

            AddColumn(Msg.cm(),  Msg.BtP(),  true);
            AddColumn(Msg.cN(),  Msg.Btp(),  true);
            AddColumn(Msg.cn(),  Msg.BtQ(),  true);

            foreach (var key in allKeys)
                AddColumn(Msg.Btq() + key, Msg.BTq() + key, true, true);

            // Totals and status
            AddColumn(Msg.BtR(), Msg.Btr(),  false);
            AddColumn(Msg.bZ(),  Msg.bZ(),   false);

            // Rates are read once for the whole load; the extra keys only get rates if factor
            // columns exist, which is why the columns are built before this call.
            var overrides = LoadOverrides();

            // Build data rows
            _rows.Clear();

            foreach (var r in allRecords)
            {
                // The amounts are written back onto the record as well as into the row; with the
                // default rates 3, 6 and 1, quantities 2, 1 and 4 give 6 + 6 + 4 = 16, which
                // rounds to 20.
                r.PrimaryAmount   = Round10(Apply(r.PrimaryA, r.PrimaryB, r.PrimaryC, r.PrimaryExtras, overrides));
                r.SecondaryAmount = Round10(Apply(r.SecondaryA, r.SecondaryB, r.SecondaryC, r.SecondaryExtras, overrides));

                var row = new string[_cols.Count];
                int c = 0;
                row[c++] = r.Name;
                row[c++] = Fmt(r.PrimaryA);
                row[c++] = Fmt(r.PrimaryB);
                row[c++] = Fmt(r.PrimaryC);
                foreach (var k in allKeys)
                    row[c++] = r.PrimaryExtras.TryGetValue(k, out var v) ? Fmt(v) : Msg.s();
                row[c++] = FmtD(r.PrimaryAmount);
                row[c++] = Fmt(r.SecondaryA);
                row[c++] = Fmt(r.SecondaryB);
                row[c++] = Fmt(r.SecondaryC);
                foreach (var k in allKeys)
                    row[c++] = r.SecondaryExtras.TryGetValue(k, out var v) ? Fmt(v) : Msg.s();
                row[c++] = FmtD(r.SecondaryAmount);
                row[c++] = r.Status;

                _rows.Add(row);
            }
        }

        private void AddColumn(string key, string label, bool editable, bool isFactor = false)
        {
            // The stored flag is the negation of the argument; the edit handler refuses columns
            // whose flag is set, so columns added with editable true are the ones that accept
            // edits.
            _cols.Add(new ColumnInfo { Key = key, Label = label, IsEditable = !editable, IsFactor = isFactor });
        }

        private int IndexOf(string key)
        {
            // Exact ordinal match on the key; returns the first match, or -1 when no column has
            // that key.
            return _cols.FindIndex(c => c.Key == key);
        }

        private string CellValue(string[] row, string key)
        {
            int idx = IndexOf(key);
            // Unknown keys and rows shorter than the column list read as the blank value instead
            // of throwing.
            if (idx < 0 || idx >= row.Length) return Msg.s();
            return row[idx] ?? Msg.s();
        }

        // ── payload ───────────────────────────────────────────────────────────
        protected override void WriteState(Utf8JsonWriter w)
        {
            w.WriteNumber(Msg.oH(), _mo);
            w.WriteNumber(Msg.BtS(), _yr);

            // Each rate goes out as a two-element array of name and value.
            w.WriteStartArray(Msg.BSJ());
            foreach (var kv in LoadOverrides())
            {
                w.WriteStartArray();
                // Keys of up to three characters are shown with only the first letter upper case,
                // so "abc" becomes "Abc"; longer keys are sent unchanged.
                w.WriteStringValue(kv.Key.Length <= 3
                    ? char.ToUpper(kv.Key[0]) + kv.Key.Substring(1).ToLowerInvariant()
                    : kv.Key);
                w.WriteNumberValue(kv.Value);
                w.WriteEndArray();
            }
            w.WriteEndArray();

            w.WriteStartArray(Msg.aqO());
            foreach (var c in _cols)
            {
                w.WriteStartObject();
                w.WriteString(Msg.aIp(),  c.Key);
                w.WriteString(Msg.BBp(),  c.Label);
                w.WriteBoolean(Msg.BRK(), c.IsEditable);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray(Msg.acW());
            for (int i = 0; i < _rows.Count; i++)
            {
                w.WriteStartObject();
                // The row's position is sent so that later edit messages can address it by index.
                w.WriteNumber(Msg.aoZ(), i);
                w.WriteStartArray(Msg.aoz());
                foreach (var cell in _rows[i])
                    w.WriteStringValue(cell ?? Msg.s());
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }

        protected override void OnMessage(string t, string p)
        {
            if (t == Msg.Bdo())
            {
                // Commands are ignored while any bridge control is running a job, so a second
                // report, save, clear or post cannot start over one in progress.
                if (BridgeControl.IsAnyActive()) return;
                if (p == Msg.Bts())    GenerateReport();
                if (p == Msg.Beo())    Export();
                // Clearing empties only the rows; the columns stay until the next load.
                if (p == Msg.BMN())    { _rows.Clear(); Refresh(); }
                if (p == Msg.dJ())     Sync();
            }
            else if (t == Msg.oH())
            {
                // Out-of-range or unparseable months are ignored, but the view is refreshed either
                // way so it shows the month actually kept.
                if (int.TryParse(p, out var m) && m >= 0 && m < 12) _mo = m;
                Refresh();
            }
            else if (t == Msg.BtS())
            {
                // The year is clamped rather than rejected, so 2050 is stored as 2040 and 2015 as
                // 2020.
                if (int.TryParse(p, out var y)) _yr = Math.Max(2020, Math.Min(2040, y));
                Refresh();
            }
            else if (t == Msg.BEd())
            {
                // The payload is "row:column:value"; splitting into at most three parts lets the
                // value contain colons, so "3:key:1:2" sets the cell to "1:2".
                var parts = p.Split(':', 3);
                if (parts.Length != 3 || !int.TryParse(parts[0], out int r2) || r2 < 0 || r2 >= _rows.Count) return;
                var colIdx2 = IndexOf(parts[1]);
                if (colIdx2 < 0 || _cols[colIdx2].IsEditable) return;
                _rows[r2][colIdx2] = parts[2].Trim();
                // Only the edited row's amounts are recalculated; other rows keep their values.
                Recalc(r2); Refresh();
            }
        }

        // ── report ────────────────────────────────────────────────────────────
        private async void GenerateReport()
        {
            var company = SqliteStore.GetValue(Msg.J());
            if (string.IsNullOrWhiteSpace(company)) { Post(Msg.Brv(), Msg.apn(), false); return; }

            // GetMonthName takes a 1-based month, hence the conversion from the zero-based field.
            int month = _mo + 1;
            int year  = _yr;
            var monthName = CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(month);
            SetActive(true);
            try
            {
                var answer = await PromptAsync($"{Msg.BZw()}{monthName}{Msg.t()}{year}{Msg.aUQ()}",
                    Msg.BZX() + company + Msg.BZx(), Msg.BZY(), null, Msg.BFs(), false);
                // Anything other than the confirming answer, including closing the prompt,
                // abandons the report.
                if (answer != Msg.ar()) return;

                var rates = LoadOverrides();
                var result = await StartJobAsync($"{Msg.BZy()}{monthName}{Msg.t()}{year}", 0,
                    (progress, token) => ReportExporter.BuildRecords(company, month, year, rates, PromptValue));
                if (result.IsCancelled) return;
                if (result.HasFailed) { Post(Msg.BZZ(), result.ErrorMessage, true); return; }
                // A cancelled run, a failed run or a result of the wrong type leaves the current
                // sheet unchanged; the finally block still clears the active flag.
                if (result.Value is not List<ForecastRecord> records) return;

                // Load rebuilds the columns too, because the new records may carry different extra
                // keys.
                Load(records);
                Refresh();
                Post(Msg.BZz(), $"{monthName}{Msg.t()}{year}{Msg.By()}{records.Count}{Msg.BzA()}", false);
            }
            finally
            {
                SetActive(false);
            }
        }

        /// <summary>
        /// Loops until the user enters a non-negative number or leaves by any button other than the
        /// confirming one, which returns null to the caller.
        /// </summary>
        private double? PromptValue(string key)
        {
            string error = null;
            // Holds the last entry so the dialog reopens pre-filled with it after an invalid
            // attempt.
            string value = Msg.s();
            while (true)
            {
                var id = Msg.BtT() + key;
                var builder = new BridgeControl.MessageBuilder(id, $"{Msg.Btt()}{key}{Msg.BtU()}{Msg.Btu()}{key}{Msg.BtV()}", false)
                    .Options(Msg.Ps(), Msg.vg(), new (string, object)[] {
                        (Msg.BG(),  Msg.Btv() + key + Msg.BtW()),
                        (Msg.BEC(), value),
                        (Msg.Bem(), Msg.nX()),
                        (Msg.BEd(), true)
                    });
                // After a failed parse, the error text from the previous pass is shown above the
                // input.
                if (error != null)
                    builder.Emphasis(error, Msg.BEk());
                builder.Emphasis(Msg.Btw() + key + Msg.BtX(), Msg.BkZ())
                    .Action(Msg.aEA(), Msg.Btx(), Msg.BEN(), true, false, false, null, null, null)
                    .Action(Msg.ar(), Msg.BtY(), Msg.Bds(), true, false, false, Msg.vg(), null, null);

                var (button, reader) = SendAndWait(Msg.Bty(), builder);
                if (button != Msg.ar()) return null;

                value = reader.GetString(Msg.vg()).Trim();
                // Two substrings are removed before parsing with invariant culture; a negative
                // result is treated as invalid and asks again.
                if (double.TryParse(value.Replace(Msg.nr(), Msg.s()).Replace(Msg.Eg(), Msg.s()).Trim(),
                        NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) && amount >= 0d)
                    return amount;

                error = $"{Msg.pF()}{value}{Msg.BtZ()}{key}{Msg.Btz()}";
            }
        }

        // ── export ────────────────────────────────────────────────────────────
        private void Export()
        {
            var company = SqliteStore.GetValue(Msg.J());
            if (string.IsNullOrWhiteSpace(company)) { Post(Msg.Brv(), Msg.apn(), false); return; }

            // Saves the current cell contents as records, via Collect, under the selected company.
            LedgerStore.SaveLedgerSummaries(company, Collect());
            Post(Msg.BnI(), $"{Msg.BUA()}{_rows.Count}{Msg.BUa()}", false);
        }

        // ── sync ──────────────────────────────────────────────────────────────
        private async void Sync()
        {
            var company = SqliteStore.GetValue(Msg.J());
            if (string.IsNullOrWhiteSpace(company)) { Post(Msg.Brv(), Msg.apn(), false); return; }
            // The active flag is cleared in finally so a failed import does not block later
            // commands.
            SetActive(true);
            try
            {
                await ImportAsync(company);
            }
            finally
            {
                SetActive(false);
            }
        }

        private async Task ImportAsync(string company)
        {
            // Posting stops unless the class step reports success.
            if (!await ApplyClassesAsync(company, new[] { Msg.Bv() })) return;

            var firstAccount  = WageAccounts.ResolveWageAccount(Msg.avB(), Msg.s(), null);
            var firstDefault  = WageAccounts.GetDefaultWageAccount(company);
            var secondAccount = WageAccounts.ResolveWageAccount(Msg.avC(), Msg.s(), null);
            // Both default accounts come from the same per-company call; all four values must be
            // non-blank before anything is posted.
            var secondDefault = WageAccounts.GetDefaultWageAccount(company);
            if (string.IsNullOrWhiteSpace(firstAccount) || string.IsNullOrWhiteSpace(firstDefault) ||
                string.IsNullOrWhiteSpace(secondAccount) || string.IsNullOrWhiteSpace(secondDefault))
            {
                Post(Msg.Bza(), Msg.BzB(), true);
                return;
            }

            var all = Collect();
            if (all.Count == 0) { Post(Msg.BvR(), Msg.Bzb(), false); return; }

            var pushed  = all.Count(x => RecordStore.IsPushedValue(x.Status));
            var failed  = all.Where(x => RecordStore.IsErrorValue(x.Status)).ToList();
            // Each record falls into exactly one group: pushed, error, or pending when its status
            // is neither.
            var pending = all.Where(x => !RecordStore.IsPushedValue(x.Status) && !RecordStore.IsErrorValue(x.Status)).ToList();

            if (failed.Count > 0)
            {
                var choice = await PromptAsync(Msg.BzC(), $"{failed.Count}{Msg.Bzc()}" + Msg.BzD(),
                    Msg.BvP(), pending.Count > 0 ? Msg.Bvp() : null, Msg.BvQ(), true);
                // Cancelling stops the import, the retry answer adds the failed rows to the batch,
                // and any other answer posts only the pending rows.
                if (choice == Msg.aEA()) return;
                if (choice == Msg.ar()) pending.AddRange(failed);
            }

            if (pending.Count == 0)
            {
                // With nothing left to post, the message depends on whether any rows were already
                // pushed.
                Post(Msg.BvR(), pushed <= 0 ? Msg.Bzd() : $"{Msg.ba()}{pushed}{Msg.BzE()}", false);
                return;
            }

            var summary = $"{Msg.BzF()}{company}{Msg.FQ()}{Msg.Bzf()}{firstAccount}{Msg.BzG()}{firstDefault}{Msg.FQ()}" +
                          $"{Msg.Bzg()}{secondAccount}{Msg.BzG()}{secondDefault}{Msg.atw()}{Msg.BzH()}{pending.Count}";
            var note = pushed <= 0 ? Msg.s() : $"{Msg.Bzh()}{pushed}{Msg.BzI()}";
            if (await PromptAsync(Msg.Bze(), summary + note, Msg.Bzi(), null, Msg.BFs(), false) != Msg.ar()) return;

            var rates = LoadOverrides();
            var result = await StartJobAsync(Msg.BzJ(), 0,
                (progress, token) => ReportExporter.PostRecords(company, firstAccount, firstDefault, secondAccount, secondDefault, pending, rates));
            if (result.IsCancelled) return;
            if (result.HasFailed) { Post(Msg.BWJ(), result.ErrorMessage, true); return; }
            if (result.Value is not BillOutcome outcome) return;

            var statusByName = pending
                .GroupBy(x => x.Name ?? Msg.s())
                .ToDictionary(g => g.Key, g => g.First().Status, StringComparer.Ordinal);
            int statusCol = IndexOf(Msg.bZ());
            int nameCol   = IndexOf(Msg.bN());
            foreach (var row in _rows)
                if (statusByName.TryGetValue(row[nameCol] ?? Msg.s(), out var status))
                    row[statusCol] = status;

            // Saved again after the status column is updated, so stored statuses match the sheet.
            LedgerStore.SaveLedgerSummaries(company, Collect());
            Refresh();

            // The result counts as clean only when nothing failed, was skipped or was missing;
            // otherwise the summary is posted as an error.
            bool clean = outcome.Failed == 0 && outcome.Skipped == 0 && outcome.Missing == 0;
            var head    = $"{Msg.Byd()}{outcome.Created}{Msg.ByE()}{outcome.Updated}{Msg.Bye()}{outcome.Failed}";
            var skipped = outcome.Skipped <= 0 ? Msg.s() : $"{Msg.ByF()}{outcome.Skipped}{Msg.Byf()}";
            var missing = outcome.Missing <= 0 ? Msg.s() : $"{Msg.atw()}{outcome.Missing}{Msg.BzK()}" + Msg.BmZ();
            Post(clean ? Msg.Bzj() : Msg.BNA(), head + skipped + missing, !clean);
        }

        // ── row calculation ───────────────────────────────────────────────────
        private void Recalc(int ri)
        {
            if (ri < 0 || ri >= _rows.Count) return;
            var overrides = LoadOverrides();
            var row = _rows[ri];

            // Per-row extra quantities for each group, keyed by item key, case-insensitive like
            // the rate dictionary, so lookups in Apply match regardless of case.
            var skD = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase); var buD = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            for (int c = 0; c < _cols.Count; c++)
            {
                var col = _cols[c];
                if (!col.IsFactor) continue;
                // The factor column's group prefix is removed to leave the item key shared with
                // the rate dictionary.
                if (col.Key.StartsWith(Msg.BtN()))  skD[col.Key.Substring(5)] = ToAmount(row[c]);
                else if (col.Key.StartsWith(Msg.Btq())) buD[col.Key.Substring(4)] = ToAmount(row[c]);
            }
            // Amounts are recomputed from the cells' current text, so a cleared or non-numeric
            // input counts as whatever ToAmount makes of it.
            row[IndexOf(Msg.BtO())] = FmtD(Round10(Apply(ToAmount(CellValue(row, Msg.cL())), ToAmount(CellValue(row, Msg.cl())), ToAmount(CellValue(row, Msg.cM())),
                skD, overrides)));
            row[IndexOf(Msg.BtR())] = FmtD(Round10(Apply(ToAmount(CellValue(row, Msg.cm())), ToAmount(CellValue(row, Msg.cN())), ToAmount(CellValue(row, Msg.cn())),
                buD, overrides)));
        }

        private List<ForecastRecord> Collect()
        {
            var data = new List<ForecastRecord>();
            foreach (var row in _rows)
            {
                // A blank status cell becomes a fixed default status, so every collected record
                // has a status for the pushed and error checks.
                var sl = CellValue(row, Msg.bZ());

                var r = new ForecastRecord {
                    Name       = CellValue(row, Msg.bN()),
                    PrimaryA   = ToAmount(CellValue(row, Msg.cL())),
                    PrimaryB   = ToAmount(CellValue(row, Msg.cl())),
                    PrimaryC   = ToAmount(CellValue(row, Msg.cM())),
                    SecondaryA = ToAmount(CellValue(row, Msg.cm())),
                    SecondaryB = ToAmount(CellValue(row, Msg.cN())),
                    SecondaryC = ToAmount(CellValue(row, Msg.cn())),
                    Status     = string.IsNullOrEmpty(sl) ? Msg.Bw() : sl,
                };
                for (int c = 0; c < _cols.Count; c++)
                {
                    if (!_cols[c].IsFactor) continue;
                    double val = ToAmount(row[c]);
                    // Zero extras are not stored, so records only carry keys with positive
                    // quantities.
                    if (val <= 0) continue;
                    if (_cols[c].Key.StartsWith(Msg.BtN()))
                        r.PrimaryExtras[_cols[c].Key.Substring(5)] = val;
                    else if (_cols[c].Key.StartsWith(Msg.Btq()))
                        r.SecondaryExtras[_cols[c].Key.Substring(4)] = val;
                }
                data.Add(r);
            }
            return data;
        }

        // ── overrides ────────────────────────────────────────────────────────
        private Dictionary<string, double> LoadOverrides()
        {
            // Base rates are read from settings each call, with fallbacks of 3, 6 and 1 when a
            // setting is missing or unparseable.
            var dict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                [Msg.Bbs()] = ReadSetting(Msg.BRa(),  3),
                [Msg.BbT()] = ReadSetting(Msg.BRB(),  6),
                [Msg.aUZ()] = ReadSetting(Msg.BRb(),  1)
            };
            foreach (var c in _cols)
            {
                if (!c.IsFactor) continue;
                var keyFull = c.Key.StartsWith(Msg.BtN()) ? c.Key.Substring(5) :
                    c.Key.StartsWith(Msg.Btq()) ? c.Key.Substring(4) : null;
                // Each item key gets one rate, read from a setting named after the key in upper
                // case and defaulting to 0; both groups share it, and a key that matches a base
                // rate name keeps the base rate.
                if (keyFull != null) { if (!dict.ContainsKey(keyFull)) dict[keyFull] = ReadSetting(Msg.BbK() + keyFull.ToUpper(), 0); }
            }
            return dict;
        }

        // ── rate calculation ──────────────────────────────────────────────────
        private static double Apply(double imp5001B, double imp500, double imp200,
                                    Dictionary<string, double>? skDen = null,
                                    Dictionary<string, double>? overrides = null)
        {
            // A rate missing from the overrides, or a null dictionary, counts as zero.
            double rat5000 = overrides != null && overrides.TryGetValue(Msg.Bbs(), out var rs) ? rs : 0;
            double rat500  = overrides != null && overrides.TryGetValue(Msg.BbT(), out var r5) ? r5 : 0;
            double rat200  = overrides != null && overrides.TryGetValue(Msg.aUZ(), out var r2) ? r2 : 0;

            // Plain weighted sum: each quantity times its rate, unrounded; callers apply Round10.
            double v = imp5001B * rat5000 + imp500 * rat500 + imp200 * rat200;

            if (skDen != null && overrides != null)
                foreach (var kv in skDen)
                    if (overrides.TryGetValue(kv.Key, out var rd))
                        v += kv.Value * rd;

            return v;
        }

        private static double ReadSetting(string key, double fallback)
        {
            var raw = SettingStore.GetSetting(key, Msg.s(), null);
            // NumberStyles.Any with invariant culture accepts signs, separators and exponents;
            // failure returns the fallback.
            return double.TryParse(raw, System.Globalization.NumberStyles.Any,
                CultureInfo.InvariantCulture, out var v) ? v : fallback;
        }

        // ── formatting helpers ────────────────────────────────────────────────
        private static double Round10(double v) => Math.Round(v / 10.0, MidpointRounding.AwayFromZero) * 10.0;
        /// <summary>
        /// Absolute value, so a negative entry counts as positive in every calculation.
        /// </summary>
        private static double ToAmount(object raw)  => Math.Abs(NumberConverter.ToDouble(raw));
        /// <summary>
        /// Zero, negative and NaN values all display as blank, because !(v &gt; 0) holds for each
        /// of them.
        /// </summary>
        private static string Fmt (double v) => !(v > 0) ? Msg.s() : DateFormatter.FormatNumber(v, null);
        /// <summary>
        /// Same blank rule as Fmt, but amounts use a fixed format string instead of the number
        /// formatter.
        /// </summary>
        private static string FmtD(double v) => !(v > 0) ? Msg.s() : v.ToString(Msg.m());

        // ── inner types ───────────────────────────────────────────────────────
        private sealed class ColumnInfo {
            public string Key;
            public string Label;
            public bool   IsEditable;
            public bool   IsFactor;
        }
    }
}
