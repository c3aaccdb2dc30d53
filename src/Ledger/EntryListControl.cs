/*
 * Shows the active company's stored bill entries as one bold summary row per bill, filtered by a
 * customer-group combo and search text, and lets the user clear or save them. The constructor
 * builds the header, toolbar, grid and footer, then LoadGroupsAndSuggestions and RefreshView fill
 * them. The entries list is the shared state: RebuildGrid, UpdateFooter and GetVisibleEntries all
 * derive their output from it, and each grid row carries a RowTag whose GroupKey leads OpenGroup
 * back to that bill's entries. Saving sorts bills into new, already stored and clashing, asks
 * about the clashes and marks the chosen ones in progress. It then persists, runs
 * BillAllocator2.Allocate under a progress dialog, rebuilds and persists again, and reports the
 * summary counts.
 */
using System.Globalization;
using Allocation;
using App.Accounting;
using App.Strings;
namespace Ledger;

/// <summary>
/// The grid-based bill entry page. Saved entries are shown grouped per bill. A top toolbar
/// filters by customer group and search text, and the lower toolbar clears the list or saves
/// it to the active company's database.
/// </summary>
public class EntryListControl : UserControl
{
	/// <summary>
	/// Static, so every instance shares one Font for the bold summary rows.
	/// </summary>
	private static readonly Font groupRowFont = new Font(StringTable.aDI(), 9.75f, FontStyle.Bold);

	private readonly DataGridView grid;

	private readonly ComboBox groupCombo;

	private readonly TextBox searchBox;

	private readonly Label footerLabel;

	private readonly Label periodLabel;

	private readonly CellSuggestionHelper suggestionHelper;

	/// <summary>
	/// Every view reads this list through GetEntries, and only LoadEntries and OnClearClick replace
	/// its contents; the grid is rebuilt from it and never read back into it.
	/// </summary>
	private readonly List<VoucherDetail> entries = new List<VoucherDetail>();

	/// <summary>
	/// Distinct, non-blank names; the combo shows them after the leading StringTable.aLx() option,
	/// which GetVisibleEntries treats as no filter.
	/// </summary>
	private readonly List<string> groupNames = new List<string>();

	/// <summary>
	/// Replaced with a new list on each load, and GetCellChoices reads the field at call time, so
	/// the suggestion helper always sees the latest list.
	/// </summary>
	private List<string> ledgerSuggestions = new List<string>();

	private List<string> stockSuggestions = new List<string>();

	/// <summary>
	/// Builds the page, wires the header, toolbar, footer and grid events, and loads the entries.
	/// </summary>
	public EntryListControl()
	{
		FormStyler.ConfigureContainer(this);
		base.Dock = DockStyle.Fill;
		BackColor = FormStyler.GridBackground;
		// The header panel is created here but added to the control last, so it docks above
		// everything else.
		Panel headerPanel = FormStyler.CreateHeaderPanel(StringTable.aiM(), StringTable.aLU(), null);
		Panel toolbar = new Panel
		{
			Dock = DockStyle.Top,
			Height = 50,
			BackColor = FormStyler.WhiteColor,
			Padding = new Padding(16, 10, 16, 10)
		};
		toolbar.Controls.Add(new Label
		{
			Text = StringTable.aLu(),
			Location = new Point(0, 14),
			Width = 84,
			ForeColor = FormStyler.SubtextColor,
			Font = FormStyler.CaptionFont
		});
		// DropDownList style means only the listed groups can be chosen, never free text.
		groupCombo = new ComboBox
		{
			Location = new Point(86, 10),
			Width = 170,
			DropDownStyle = ComboBoxStyle.DropDownList,
			Font = FormStyler.BodyFont
		};
		toolbar.Controls.Add(groupCombo);
		// Changing the group only re-filters what is in memory; it does not reload from the
		// database.
		groupCombo.SelectedIndexChanged += OnGroupChanged;
		periodLabel = new Label
		{
			Location = new Point(280, 14),
			Width = 300,
			ForeColor = FormStyler.DisabledTextColor,
			Font = FormStyler.CaptionFont,
			Text = StringTable.DecodedString35()
		};
		toolbar.Controls.Add(periodLabel);
		toolbar.Controls.Add(new Label
		{
			Text = StringTable.aEp(),
			Location = new Point(590, 14),
			AutoSize = true,
			ForeColor = FormStyler.SubtextColor,
			Font = FormStyler.CaptionFont
		});
		TextBox textBox = new TextBox
		{
			Location = new Point(668, 10),
			Width = 260
		};
		textBox.BorderStyle = BorderStyle.FixedSingle;
		textBox.BackColor = FormStyler.WhiteColor;
		textBox.ForeColor = FormStyler.TextColor;
		textBox.Font = FormStyler.BodyFont;
		searchBox = textBox;
		searchBox.TextChanged += OnSearchChanged;
		toolbar.Controls.Add(searchBox);
		// Centres each toolbar control vertically whenever the toolbar lays out. For example, a
		// client height of 50 and a control height of 24 gives Top 13, and Math.Max keeps Top at 0
		// when a control is taller than the toolbar.
		toolbar.Layout += delegate
		{
			foreach (Control item in toolbar.Controls)
			{
				item.Top = Math.Max(0, (toolbar.ClientSize.Height - item.Height) / 2);
			}
		};
		Panel value = FormStyler.CreateToolbarPanel();
		value.Controls.Add(FormStyler.CreateTertiaryButton(StringTable.aKI(), OnClearClick));
		value.Controls.Add(FormStyler.CreateSecondaryButton(StringTable.aeE(), OnSaveClick));
		DataGridView dataGridView = new DataGridView();
		dataGridView.Dock = DockStyle.Fill;
		// Users cannot edit the grid directly; a bill is reviewed through BillAllocationForm,
		// which OpenGroup opens.
		dataGridView.ReadOnly = true;
		dataGridView.AllowUserToAddRows = false;
		dataGridView.AllowUserToDeleteRows = false;
		dataGridView.AllowUserToResizeRows = false;
		dataGridView.EditMode = DataGridViewEditMode.EditProgrammatically;
		grid = dataGridView;
		FormStyler.StyleDataGrid(grid);
		// Each column is added with a name and a header text, and the names are used as cell keys
		// later. The 14 columns must match, in order, the 14 values passed to Rows.Add in
		// RebuildGrid.
		grid.Columns.Add(StringTable.DecodedString53(), StringTable.DecodedString53());
		grid.Columns.Add(StringTable.DecodedString57(), StringTable.aKi());
		grid.Columns.Add(StringTable.aLV(), StringTable.akk());
		grid.Columns.Add(StringTable.DecodedString56(), StringTable.akj());
		grid.Columns.Add(StringTable.DecodedString133(), StringTable.DecodedString133());
		grid.Columns.Add(StringTable.DecodedString59(), StringTable.aLR());
		grid.Columns.Add(StringTable.DecodedString60(), StringTable.aLs());
		grid.Columns.Add(StringTable.DecodedString61(), StringTable.DecodedString61());
		grid.Columns.Add(StringTable.DecodedString62(), StringTable.DecodedString62());
		grid.Columns.Add(StringTable.Qf(), StringTable.Qf());
		grid.Columns.Add(StringTable.QF(), StringTable.QF());
		grid.Columns.Add(StringTable.DecodedString66(), StringTable.WA());
		grid.Columns.Add(StringTable.aLv(), StringTable.aLv());
		grid.Columns.Add(StringTable.DecodedString77(), StringTable.DecodedString77());
		// Hidden columns still hold the values that RecalculateRow multiplies.
		grid.Columns[StringTable.DecodedString60()].Visible = false;
		grid.Columns[StringTable.DecodedString61()].Visible = false;
		grid.CellEndEdit += OnCellEndEdit;
		grid.RowsRemoved += OnRowsRemoved;
		grid.CellClick += OnCellClick;
		grid.CellDoubleClick += OnCellDoubleClick;
		grid.KeyDown += OnGridKeyDown;
		// The helper gets its choices through GetCellChoices, and ProcessCmdKey hands keys to it
		// first.
		suggestionHelper = new CellSuggestionHelper(grid, GetCellChoices);
		footerLabel = FormStyler.CreateFooterLabel();
		// Add order matters for docking: the fill grid is added first, so it takes only the space
		// left after the footer, button panel, toolbar and header have docked.
		base.Controls.Add(grid);
		base.Controls.Add(footerLabel);
		base.Controls.Add(value);
		base.Controls.Add(toolbar);
		base.Controls.Add(headerPanel);
		LoadGroupsAndSuggestions();
		RefreshView();
	}

	/// <summary>
	/// Processes command keys, letting the cell suggestion helper handle them first.
	/// </summary>
	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		// A true result means the helper used the key, so the base handler never sees it.
		if (suggestionHelper.ProcessKey(keyData))
		{
			return true;
		}
		return base.ProcessCmdKey(ref msg, keyData);
	}

	/// <summary>
	/// Reloads groups and the saved entries of the active company, and refreshes the grid,
	/// footer and period caption.
	/// </summary>
	public void RefreshView()
	{
		LoadGroupsAndSuggestions();
		// The active company key is re-read on every call, so calling RefreshView after a company
		// switch loads that company's data.
		string companyDbKey = LocalDatabase.ReadValue(StringTable.DecodedString16());
		LoadEntries(LedgerQueries.GetVouchers(companyDbKey));
		UpdateFooter();
		UpdatePeriodLabel();
	}

	/// <summary>
	/// Refreshes the period caption from the saved report period.
	/// </summary>
	private void UpdatePeriodLabel()
	{
		(DateTime, DateTime) tuple = ReportPeriods.GetSavedPeriod();
		// The start and end dates of the saved period are formatted with separate format strings
		// and joined by StringTable.UF().
		periodLabel.Text = StringTable.aLW() + tuple.Item1.ToString(StringTable.aLw()) + StringTable.UF() + tuple.Item2.ToString(StringTable.GetString914());
	}

	/// <summary>
	/// Refreshes customer groups and cell suggestions from the active company's data,
	/// and selects the first group.
	/// </summary>
	private void LoadGroupsAndSuggestions()
	{
		string companyDbKey = LocalDatabase.ReadValue(StringTable.DecodedString16());
		List<string> list = LedgerQueries.GetLedgerNamesOrFallback(companyDbKey);
		// When the company yields no names, three fixed names are used instead, so the combo is
		// never left with only the leading option.
		if (list.Count == 0)
		{
			list.AddRange(new string[3]
			{
				StringTable.aLX(),
				StringTable.LW(),
				StringTable.LX()
			});
		}
		groupNames.Clear();
		// Blank names are dropped and duplicates are compared case-insensitively, keeping the
		// first spelling; "Retail", "retail" and " " reduce to "Retail".
		groupNames.AddRange(list.Where((string name) => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase));
		List<string> groupOptions = new List<string> { StringTable.aLx() };
		groupOptions.AddRange(groupNames);
		((ListControl)groupCombo).DataSource = null;
		((ListControl)groupCombo).DataSource = groupOptions;
		// Makes sure something is selected, so GetVisibleEntries always reads a category; index 0
		// is the no-filter option.
		if (groupCombo.Items.Count > 0 && ((ListControl)groupCombo).SelectedIndex < 0)
		{
			((ListControl)groupCombo).SelectedIndex = 0;
		}
		// Unlike the group names, these suggestions are de-duplicated case-sensitively.
		ledgerSuggestions = LedgerQueries.GetBillReferences(companyDbKey)
			.Where((LedgerEntry entry) => !string.IsNullOrWhiteSpace(entry.LedgerName))
			.Select((LedgerEntry entry) => entry.LedgerName)
			.Distinct()
			.ToList();
		stockSuggestions = LedgerQueries.GetStockRecords(companyDbKey)
			.Where((LedgerSummary entry) => !string.IsNullOrWhiteSpace(entry.PartyName))
			.Select((LedgerSummary entry) => entry.PartyName)
			.Distinct()
			.ToList();
	}

	/// <summary>
	/// Saves the entries to the active company's database after the user confirms how
	/// entries that already exist are handled, then reports the result.
	/// </summary>
	private void SaveEntries()
	{
		string companyDbKey = LocalDatabase.ReadValue(StringTable.DecodedString16());
		// Without an active company there is nowhere to save, so the user is told and nothing
		// changes.
		if (string.IsNullOrWhiteSpace(companyDbKey))
		{
			MessageBox.Show(StringTable.SA());
			return;
		}
		// A null result from the dialog stops the save before any entries are touched.
		if (ComboChoiceDialog.ChooseValue(this, companyDbKey) == null)
		{
			return;
		}
		// Entries with a blank VoucherType are left out of the save.
		List<VoucherDetail> list = GetEntries();
		if (list.Count == 0)
		{
			MessageBox.Show(StringTable.alA());
			return;
		}
		int alreadyExact;
		List<VoucherDetail> duplicates;
		List<VoucherDetail> toSave = SplitForSave(list, out alreadyExact, out duplicates);
		// Counts distinct invoices rather than lines, so five clashing lines spread over two
		// invoices are reported as 2.
		int num = duplicates.Select((VoucherDetail bill) => BillAllocator2.BuildInvoiceKey(bill)).Distinct<string>(StringComparer.OrdinalIgnoreCase).Count();
		bool skippedDuplicates = false;
		if (duplicates.Count > 0)
		{
			// When there are new bills, the buttons are YesNoCancel: Yes adds the clashing bills,
			// No saves only the new ones, and Cancel stops. When there are only clashes, the
			// buttons are OKCancel, and OK takes the else branch, which leaves toSave empty. The
			// second button is the default in both cases.
			DialogResult dialogResult = MessageBox.Show(this, $"{num}{StringTable.ala()}" + StringTable.aFh() + ((toSave.Count > 0) ? StringTable.aFi() : StringTable.aFI()), StringTable.alB(), (toSave.Count > 0) ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
			if (dialogResult == DialogResult.Cancel)
			{
				return;
			}
			if (dialogResult == DialogResult.Yes)
			{
				toSave.AddRange(duplicates);
			}
			else
			{
				skippedDuplicates = true;
			}
		}
		// Nothing is left to save: the message reports how many invoices were already stored and
		// how many clashing invoices were skipped.
		if (toSave.Count == 0)
		{
			FormStyler.ShowMessageDialog(StringTable.aFj(), $"{((alreadyExact > 0) ? $"{alreadyExact}{StringTable.alC()}" : StringTable.alb())}{(skippedDuplicates ? $"{StringTable.akO()}{num}{StringTable.ako()}" : StringTable.DecodedString35())}{StringTable.akP()}", true, false);
			return;
		}
		// Maps each bill to its LookupKey as it stood before the loop below marks it in progress,
		// and is passed to Allocate.
		Dictionary<VoucherDetail, string> labels = toSave.ToDictionary((VoucherDetail bill) => bill, (VoucherDetail bill) => bill.LookupKey);
		foreach (VoucherDetail item in toSave)
		{
			AccountClassifier.SetStatus(item, AccountClassifier.StatusKind.InProgress);
		}
		// Persisting here stores the in-progress statuses before the allocation starts.
		PersistEntries();
		VoucherHeader? summary = null;
		// The allocation runs inside the progress dialog and gets its progress reporter and
		// cancellation token.
		ProgressDialog.ProgressOutcome outcome = ProgressDialog.ShowIndeterminateProgress(this, StringTable.alc(), (IProgress<ProgressDialog.ProgressReport> progress, CancellationToken cancellationToken) => BillAllocator2.Allocate(companyDbKey, toSave, progress, cancellationToken, labels));
		// The grid is rebuilt and entries persisted whatever the outcome, so status changes made
		// during allocation are shown and stored even after a cancel or a fault.
		RebuildGrid();
		PersistEntries();
		if (outcome.Cancelled)
		{
			return;
		}
		if (outcome.IsFaulted)
		{
			FormStyler.ShowMessageDialog(StringTable.aFU(), outcome.ErrorMessage, false, false);
			return;
		}
		summary = outcome.Result as VoucherHeader;
		if (summary == null)
		{
			return;
		}
		// A clean result means no errors, no exceptions and no lock; the caption checks the lock
		// first, then this flag.
		bool flag = summary.ErrorCount == 0 && summary.ExceptionCount == 0 && !summary.Locked;
		string caption = (summary.Locked ? StringTable.aFr() : (flag ? StringTable.akQ() : StringTable.aFq()));
		// The report joins, in order: a lock notice with Weight and Position, the created,
		// altered, skipped, errored and ignored counts, the already-stored count, the exception
		// count, an error hint, and each tag on its own prefixed line.
		string text = string.Concat(summary.Locked ? $"{StringTable.aFp()}{summary.Weight}{StringTable.CachedString384()}{summary.Position}{StringTable.alD()}{StringTable.akR()}" : StringTable.DecodedString35(), $"{StringTable.akr()}{summary.CreatedCount}{StringTable.akS()}{summary.AlteredCount}{StringTable.ald()}{summary.SkippedCount}{StringTable.aks()}{summary.ErrorCount}{StringTable.alE()}{summary.IgnoredCount}", (alreadyExact > 0) ? (StringTable.akT() + alreadyExact + StringTable.ale()) : StringTable.DecodedString35(), (summary.ExceptionCount > 0) ? (StringTable.vn() + summary.ExceptionCount + StringTable.alF() + StringTable.aku()) : StringTable.DecodedString35(), (summary.ErrorCount > 0) ? StringTable.alf() : StringTable.DecodedString35(), string.Concat(summary.Tags.Select((string msg) => StringTable.vn() + msg)));
		FormStyler.ShowMessageDialog(caption, text, flag, false);
	}

	/// <summary>
	/// Splits entries per invoice into those to save, those already stored exactly (counted),
	/// and those that clash with stored ones.
	/// </summary>
	private static List<VoucherDetail> SplitForSave(List<VoucherDetail> bills, out int alreadyExact, out List<VoucherDetail> duplicates)
	{
		List<VoucherDetail> list = new List<VoucherDetail>();
		duplicates = new List<VoucherDetail>();
		alreadyExact = 0;
		// Bills are grouped by invoice key, ignoring case. An invoice whose lines are all posted
		// adds 1 to alreadyExact. An invoice with any posted or failed line sends all its lines to
		// duplicates. Any other invoice goes to the save list. Example: one posted line and one
		// new line make the whole invoice a duplicate.
		foreach (IGrouping<string, VoucherDetail> item in bills.GroupBy((VoucherDetail bill) => BillAllocator2.BuildInvoiceKey(bill), StringComparer.OrdinalIgnoreCase))
		{
			if (item.All((VoucherDetail bill) => AccountClassifier.IsPosted(bill.LookupKey)))
			{
				alreadyExact++;
			}
			else if (item.Any((VoucherDetail bill) => AccountClassifier.IsPosted(bill.LookupKey) || AccountClassifier.IsFailed(bill.LookupKey)))
			{
				duplicates.AddRange(item);
			}
			else
			{
				list.AddRange(item);
			}
		}
		return list;
	}

	/// <summary>
	/// Updates the amount cell from quantity x rate and the row total for the given row.
	/// </summary>
	private void RecalculateRow(int rowIndex)
	{
		// Row indexes outside the grid, such as -1 for the header, are ignored.
		if (rowIndex < 0 || rowIndex >= grid.Rows.Count)
		{
			return;
		}
		DataGridViewRow dataGridViewRow = grid.Rows[rowIndex];
		double value = ToNumber(dataGridViewRow.Cells[StringTable.DecodedString60()].Value);
		double value2 = ToNumber(dataGridViewRow.Cells[StringTable.DecodedString61()].Value);
		// The amount is the product of the two hidden columns; 2 × 50 gives 100.
		double num = value * value2;
		double value3 = ToNumber(dataGridViewRow.Cells[StringTable.Qf()].Value);
		double value4 = ToNumber(dataGridViewRow.Cells[StringTable.QF()].Value);
		double value5 = ToNumber(dataGridViewRow.Cells[StringTable.DecodedString66()].Value);
		dataGridViewRow.Cells[StringTable.DecodedString62()].Value = num.ToString(StringTable.aeQ());
		// The row total adds three more columns to the amount: 100 + 5 + 0 + 10 gives 115.
		dataGridViewRow.Cells[StringTable.aLv()].Value = (num + value3 + value4 + value5).ToString(StringTable.aeQ());
		// A blank status cell gets the default status text.
		if (string.IsNullOrWhiteSpace(dataGridViewRow.Cells[StringTable.DecodedString77()].Value?.ToString()))
		{
			dataGridViewRow.Cells[StringTable.DecodedString77()].Value = StringTable.DecodedString78();
		}
		// The footer is computed from entries, not from these cells.
		UpdateFooter();
	}

	/// <summary>
	/// Returns every entry in memory that has a value in its key field.
	/// </summary>
	private List<VoucherDetail> GetEntries()
	{
		// A blank VoucherType hides an entry from every view, from saving and from persistence.
		return entries.Where((VoucherDetail bill) => !string.IsNullOrWhiteSpace(bill.VoucherType)).ToList();
	}

	/// <summary>
	/// Persists the current entries to the selected company's database.
	/// </summary>
	private void PersistEntries()
	{
		string companyDbKey = LocalDatabase.ReadValue(StringTable.DecodedString16());
		// With no active company this does nothing, without any message.
		if (!string.IsNullOrWhiteSpace(companyDbKey))
		{
			LedgerQueries.SaveVouchers(companyDbKey, GetEntries());
		}
	}

	/// <summary>
	/// Reads a number cell defensively.
	/// </summary>
	private double ToNumber(object? value)
	{
		return NumberParser.ToDouble(value);
	}

	/// <summary>
	/// Updates the footer from the visible entries: bill count, entry count, total amount and a count per customer group.
	/// </summary>
	private void UpdateFooter()
	{
		List<VoucherDetail> source = GetVisibleEntries();
		// Bills are counted as distinct entry keys, ignoring case, so several lines of one bill
		// count once.
		int billCount = source.Select((VoucherDetail bill) => GetEntryKey(bill)).Distinct<string>(StringComparer.OrdinalIgnoreCase).Count();
		// Each entry contributes Discount + Freight + Penalty + Interest to the total.
		double totalAmount = source.GroupBy((VoucherDetail bill) => GetEntryKey(bill), StringComparer.OrdinalIgnoreCase).Sum((IGrouping<string, VoucherDetail> group) => group.Sum((VoucherDetail bill) => bill.Discount + bill.Freight + bill.Penalty + bill.Interest));
		// Counts distinct bills per customer group, with the group taken from VoucherNumber and
		// StringTable.rl() used when it is null, and orders the groups by name. Example: two lines
		// of one bill in group A and one bill in group B give A with 1 and B with 1.
		List<string> list = source.GroupBy((VoucherDetail bill) => bill.VoucherNumber ?? StringTable.rl(), StringComparer.OrdinalIgnoreCase).OrderBy((IGrouping<string, VoucherDetail> group) => group.Key).Select((IGrouping<string, VoucherDetail> group) => $"{group.Key}{StringTable.CachedString583()}{group.Select((VoucherDetail bill) => GetEntryKey(bill)).Distinct(StringComparer.OrdinalIgnoreCase).Count()}").ToList();
		// When there are no groups, the per-group text is left out.
		string text = ((list.Count <= 0) ? StringTable.DecodedString35() : (StringTable.alL() + string.Join(StringTable.alL(), list)));
		footerLabel.Text = StringTable.DecodedString19() + billCount + StringTable.all() + source.Count + StringTable.alM() + totalAmount.ToString(StringTable.aeQ()) + text;
	}

	/// <summary>
	/// Single-click opens the review dialog for group rows.
	/// </summary>
	private void OnCellClick(object? sender, DataGridViewCellEventArgs e)
	{
		if (e.RowIndex >= 0 && e.RowIndex < grid.Rows.Count)
		{
			// A single click is enough to open the review dialog; OpenGroup ignores rows that are
			// not group rows.
			OpenGroup(e.RowIndex);
		}
	}

	/// <summary>
	/// Double-click opens the review dialog for group rows.
	/// </summary>
	private void OnCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
	{
		if (e.RowIndex >= 0 && e.RowIndex < grid.Rows.Count)
		{
			OpenGroup(e.RowIndex);
		}
	}

	/// <summary>
	/// Enter opens the review dialog for the current group row.
	/// </summary>
	private void OnGridKeyDown(object? sender, KeyEventArgs e)
	{
		if (e.KeyCode != Keys.Return)
		{
			return;
		}
		// With no current cell the index is -1, so nothing opens.
		int num = grid.CurrentCell?.RowIndex ?? (-1);
		if (num >= 0 && num < grid.Rows.Count)
		{
			// Marking the key as handled stops Enter from also moving the selection to the next
			// row.
			e.Handled = true;
			e.SuppressKeyPress = true;
			OpenGroup(num);
		}
	}

	/// <summary>
	/// Replaces the in-memory entries with the given ones and rebuilds the grid.
	/// </summary>
	private void LoadEntries(IEnumerable<VoucherDetail>? bills)
	{
		entries.Clear();
		if (bills != null)
		{
			// Null items are dropped, so later lambdas can use bill members without null checks.
			entries.AddRange(bills.Where((VoucherDetail bill) => bill != null));
		}
		RebuildGrid();
	}

	/// <summary>
	/// Rebuilds the grid with one summary row per bill, ordered by date and unit.
	/// </summary>
	private void RebuildGrid()
	{
		using IDisposable disposable = FormStyler.SuspendGridLayout(grid);
		// Layout stays suspended until the using scope disposes, so clearing and adding rows
		// causes no repaint per row.
		grid.Rows.Clear();
		// Bills are grouped by entry key and ordered by their first line's parsed date, then by
		// unit; dates that cannot be parsed sort last as DateTime.MaxValue.
		foreach (IGrouping<string, VoucherDetail> item in GetVisibleEntries()
			.GroupBy((VoucherDetail bill) => GetEntryKey(bill), StringComparer.OrdinalIgnoreCase)
			.OrderBy((IGrouping<string, VoucherDetail> g) => ParseSortDate(g.FirstOrDefault()?.DisplayDate))
			.ThenBy((IGrouping<string, VoucherDetail> g) => g.FirstOrDefault()?.Unit))
		{
			VoucherDetail first = item.First();
			double discount = item.Sum((VoucherDetail bill) => bill.Discount);
			double freight = item.Sum((VoucherDetail bill) => bill.Freight);
			double penalty = item.Sum((VoucherDetail bill) => bill.Penalty);
			double interest = item.Sum((VoucherDetail bill) => bill.Interest);
			double total = discount + freight + penalty + interest;
			// A zero sum gets StringTable.DecodedString35() instead of a formatted number, and the
			// status column takes the first line's LookupKey.
			int index = grid.Rows.Add(first.DisplayDate, first.VoucherNumber, first.Unit, first.VoucherType, GetDefaultGroupLabel(), $"{item.Count()}{StringTable.alm()}", StringTable.DecodedString35(), StringTable.DecodedString35(), (discount == 0.0) ? StringTable.DecodedString35() : discount.ToString(StringTable.aeQ()), (freight == 0.0) ? StringTable.DecodedString35() : freight.ToString(StringTable.aeQ()), (penalty == 0.0) ? StringTable.DecodedString35() : penalty.ToString(StringTable.aeQ()), (interest == 0.0) ? StringTable.DecodedString35() : interest.ToString(StringTable.aeQ()), (total == 0.0) ? StringTable.DecodedString35() : total.ToString(StringTable.aeQ()), first.LookupKey);
			DataGridViewRow dataGridViewRow = grid.Rows[index];
			// The tag links the row back to its bill; OpenGroup matches GroupKey against entry
			// keys.
			dataGridViewRow.Tag = new RowTag
			{
				IsGroup = true,
				GroupKey = item.Key,
				Entry = first
			};
			((DataGridViewBand)dataGridViewRow).DefaultCellStyle.BackColor = FormStyler.SandColor;
			((DataGridViewBand)dataGridViewRow).DefaultCellStyle.Font = groupRowFont;
			ColorStatusCell(dataGridViewRow, first.LookupKey);
		}
	}

	/// <summary>
	/// Returns entries visible within the customer group and search filter.
	/// </summary>
	private List<VoucherDetail> GetVisibleEntries()
	{
		string? category = groupCombo.SelectedItem?.ToString();
		List<VoucherDetail> list = GetEntries();
		// The filter compares the category to VoucherNumber, ignoring case, and the leading option
		// skips it.
		if (!string.IsNullOrWhiteSpace(category) && !string.Equals(category, StringTable.aLx(), StringComparison.OrdinalIgnoreCase))
		{
			list = list.Where((VoucherDetail bill) => string.Equals(bill.VoucherNumber, category, StringComparison.OrdinalIgnoreCase)).ToList();
		}
		string? text = searchBox?.Text?.Trim();
		if (!string.IsNullOrWhiteSpace(text))
		{
			// A bill matches when any of nine fields on any of its lines contains the text. Its
			// key is collected so the whole bill stays visible: a three-line bill where only one
			// Batch matches keeps all three lines.
			HashSet<string> billKeys = list.Where((VoucherDetail bill) => TextNormalizer.ContainsNormalized(bill.VoucherType, text) || TextNormalizer.ContainsNormalized(bill.Unit, text) || TextNormalizer.ContainsNormalized(bill.LedgerName, text) || TextNormalizer.ContainsNormalized(bill.VoucherNumber, text) || TextNormalizer.ContainsNormalized(bill.DisplayDate, text) || TextNormalizer.ContainsNormalized(bill.TaxRate, text) || TextNormalizer.ContainsNormalized(bill.Batch, text) || TextNormalizer.ContainsNormalized(bill.Currency, text) || TextNormalizer.ContainsNormalized(bill.LookupKey, text)).Select((VoucherDetail bill) => GetEntryKey(bill)).ToHashSet(StringComparer.OrdinalIgnoreCase);
			list = list.Where((VoucherDetail bill) => billKeys.Contains(GetEntryKey(bill))).ToList();
		}
		return list;
	}

	/// <summary>
	/// Opens the bill review dialog for a group row.
	/// </summary>
	private void OpenGroup(int rowIndex)
	{
		if (rowIndex < 0 || rowIndex >= grid.Rows.Count)
		{
			return;
		}
		// Rows without a group RowTag are ignored.
		RowTag? tag = grid.Rows[rowIndex].Tag as RowTag;
		if (tag == null || !tag.IsGroup)
		{
			return;
		}
		// Searches all entries rather than the filtered view, so the dialog receives every line of
		// the bill.
		List<VoucherDetail> list = entries.Where((VoucherDetail bill) => string.Equals(GetEntryKey(bill), tag.GroupKey, StringComparison.OrdinalIgnoreCase)).ToList();
		if (list.Count != 0)
		{
			using BillAllocationForm dialog = new BillAllocationForm(list);
			dialog.ShowDialog(this);
		}
	}

	/// <summary>
	/// Colours the status cell of a group row.
	/// </summary>
	private void ColorStatusCell(DataGridViewRow row, string status)
	{
		// Only three status texts get a colour; any other status keeps the row's default colour.
		if (string.Equals(status, StringTable.CachedString497(), StringComparison.OrdinalIgnoreCase))
		{
			row.Cells[StringTable.DecodedString77()].Style.ForeColor = FormStyler.AccentColor;
		}
		else if (string.Equals(status, StringTable.lI(), StringComparison.OrdinalIgnoreCase) || string.Equals(status, StringTable.CachedString582(), StringComparison.OrdinalIgnoreCase))
		{
			row.Cells[StringTable.DecodedString77()].Style.ForeColor = FormStyler.DangerColor;
		}
		else if (string.Equals(status, StringTable.CachedString590(), StringComparison.OrdinalIgnoreCase))
		{
			row.Cells[StringTable.DecodedString77()].Style.ForeColor = FormStyler.WarningColor;
		}
	}

	/// <summary>
	/// Returns the entry's own tag, or else a key joined from unit, date fields and customer group.
	/// </summary>
	private static string GetEntryKey(VoucherDetail? bill)
	{
		if (bill == null)
		{
			return string.Empty;
		}
		// An entry's own Tag takes priority, so entries that share a Tag form one bill even when
		// their other fields differ.
		if (!string.IsNullOrWhiteSpace(bill.Tag))
		{
			return bill.Tag;
		}
		// Otherwise the key joins Unit, Date, VoucherType and VoucherNumber, with null parts
		// becoming StringTable.DecodedString35(). It uses Date, while display and sorting use
		// DisplayDate.
		return string.Join(StringTable.DecodedString222(), bill.Unit ?? StringTable.DecodedString35(), bill.Date ?? StringTable.DecodedString35(), bill.VoucherType ?? StringTable.DecodedString35(), bill.VoucherNumber ?? StringTable.DecodedString35());
	}

	/// <summary>
	/// Converts date text to a sortable date for date-wise grid sorting.
	/// </summary>
	private static DateTime ParseSortDate(string? value)
	{
		string text = (value ?? StringTable.DecodedString35()).Trim();
		// The exact format is tried first with the invariant culture, then a general parse of the
		// untrimmed value with the current culture.
		if (!DateTime.TryParseExact(text, StringTable.DecodedString55(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
		{
			if (!DateTime.TryParse(value, out result))
			{
				// An unparsable date becomes DateTime.MaxValue, which puts its bill at the end of
				// the grid.
				return DateTime.MaxValue;
			}
			return result;
		}
		return result;
	}

	/// <summary>
	/// Returns the default group label shown on each summary row.
	/// </summary>
	private static string GetDefaultGroupLabel()
	{
		// The same label is computed for every summary row, since no entry is passed in.
		return LedgerQueries.ResolveDefaultGroup(null);
	}

	private void OnGroupChanged(object? sender, EventArgs e)
	{
		// The grid and footer both depend on the group filter, so both are refreshed.
		RebuildGrid();
		UpdateFooter();
	}

	private void OnSearchChanged(object? sender, EventArgs e)
	{
		// Runs on every keystroke, rebuilding the whole grid each time.
		RebuildGrid();
		UpdateFooter();
	}

	private void OnClearClick(object? sender, EventArgs e)
	{
		// Only the in-memory list is emptied; nothing is persisted here, and the next RefreshView
		// reloads the stored entries.
		entries.Clear();
		RebuildGrid();
		UpdateFooter();
	}

	private void OnSaveClick(object? sender, EventArgs e)
	{
		SaveEntries();
	}

	private void OnCellEndEdit(object? sender, DataGridViewCellEventArgs e)
	{
		// Recalculates only the row whose edit just ended.
		RecalculateRow(e.RowIndex);
	}

	private void OnRowsRemoved(object? sender, DataGridViewRowsRemovedEventArgs e)
	{
		// Keeps the footer in step with the rows after a removal.
		UpdateFooter();
	}

	/// <summary>
	/// Supplies suggestion lists for the shared grid cell-editing helper.
	/// </summary>
	private IReadOnlyList<string>? GetCellChoices(int columnIndex, int rowIndex)
	{
		string name = grid.Columns[columnIndex].Name;
		// Column DecodedString59 gets the ledger suggestions, DecodedString56 gets the stock
		// suggestions, and any other column gets null, meaning no suggestions.
		if (!(name == StringTable.DecodedString59()))
		{
			if (name == StringTable.DecodedString56())
			{
				return stockSuggestions;
			}
			return null;
		}
		return ledgerSuggestions;
	}

	/// <summary>
	/// Attached to each summary row by RebuildGrid; OpenGroup reads IsGroup and GroupKey, and Entry
	/// holds the bill's first line.
	/// </summary>
	private sealed class RowTag
	{
		public bool IsGroup { get; set; }

		public string? GroupKey { get; set; }

		public VoucherDetail? Entry { get; set; }
	}
}
