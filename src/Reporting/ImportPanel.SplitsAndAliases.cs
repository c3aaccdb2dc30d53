/*
 * Splits a ledger entry's amount among several named parties from a JSON reply, checks the split,
 * and stores or removes the payee-to-bill link that remembers it. It also writes saved account
 * aliases as JSON, applies alias edits and deletions, accepts statement files to import, and
 * analyses one file import into an ImportResult. It also sets up export controllers, runs matching
 * over selected entries, and turns a bill-import outcome into a title, text and kind. State shared
 * across these paths includes activeJob, entries, extraItems and lastCount. Most paths that change
 * data end with LoadTransactions and Refresh, so the view re-reads the changed entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Reconciliation;
using Reporting2;
using WebHost;

namespace Reporting;

public sealed partial class ImportPanel : Bridge.BridgeControl
{
	/// <summary>
	/// One message clears the active job. Any other message is handled only if it has the expected
	/// prefix while a job is active. A split that fails validation stores its error on the job and
	/// leaves the job active, so a corrected reply with the same request id can still be applied.
	/// </summary>
	private void ProcessJsonMessage(string msg)
	{
		if (msg == Resources.Messages.aEA()) { activeJob = null; return; }
		if (!msg.StartsWith(Resources.Messages.BMy(), StringComparison.Ordinal) || activeJob == null) return;
		// Later steps work on this local reference, which is the job the reply was parsed for.
		var job = activeJob;
		var authors = new List<Author>();
		bool remember;
		try
		{
			// The first five characters are skipped as the prefix. A parse failure, or a missing
			// items array (GetProperty throws), is logged and the message is dropped with the job
			// untouched.
			using var doc = JsonDocument.Parse(msg.Substring(5));
			var root = doc.RootElement;
			// A reply carrying another request id is ignored, while a reply with no id property is
			// accepted.
			if (root.TryGetProperty(Resources.Messages.Od(), out var idElement) && idElement.GetString() != job.RequestId) return;
			// Only a JSON literal true counts; a string value leaves remember false.
			remember = root.TryGetProperty(Resources.Messages.BMw(), out var rememberElement) && rememberElement.ValueKind == JsonValueKind.True;
			foreach (var item in root.GetProperty(Resources.Messages.Bp()).EnumerateArray())
			{
				string name = item.TryGetProperty(Resources.Messages.BBO(), out var nameElement) ? (nameElement.GetString() ?? Resources.Messages.s()).Trim() : Resources.Messages.s();
				double amount = 0d;
				if (item.TryGetProperty(Resources.Messages.aJn(), out var amountElement))
				{
					// Numbers are read directly. Strings have the Eg substring removed and are
					// then parsed with the invariant culture. Anything unparsable becomes zero,
					// which ValidateItems later rejects as not above the rounding tolerance.
					amount = amountElement.ValueKind == JsonValueKind.Number
						? amountElement.GetDouble()
						: double.TryParse((amountElement.GetString() ?? Resources.Messages.s()).Replace(Resources.Messages.Eg(), Resources.Messages.s()), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0d;
				}
				bool isFixed = item.TryGetProperty(Resources.Messages.BlR(), out var fixedElement) && fixedElement.ValueKind == JsonValueKind.True;
				// Rows with an empty name and a zero amount are dropped, so blank rows never count
				// toward the two-party minimum.
				if (name.Length != 0 || amount != 0d)
				{
					var author = new Author();
					author.Name = name;
					// Amounts are rounded to the job's decimals before validation, so the sum
					// check compares rounded shares.
					author.Amount = DecimalSettings.RoundAmount(amount, job.Decimals);
					author.IsFixed = isFixed;
					authors.Add(author);
				}
			}
		}
		catch (Exception ex) { PageFetcher.LogError(Resources.Messages.BMZ(), ex); return; }

		string company = SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s();
		// Maps each trimmed column name to itself, ignoring case. TryAdd keeps the first spelling
		// when two names differ only in case.
		var knownNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (string column in GetFilteredColumns())
		{
			if (!string.IsNullOrWhiteSpace(column)) knownNames.TryAdd(column.Trim(), column.Trim());
		}
		string error = ValidateItems(authors, knownNames, company, job.Entry.PartyName ?? defaultPartyName, job.Amount, job.Decimals);
		if (error != null) { job.Error = error; return; }
		foreach (var author in authors)
		{
			// Validation matched names without regard to case, so names are rewritten here to the
			// stored spelling.
			if (knownNames.TryGetValue(author.Name, out var canonical)) author.Name = canonical;
		}
		var entry = job.Entry;
		entry.Authors = authors;
		entry.Category = Reconciler.DetectCategory(entry);
		entry.IsModified = true;
		// A confidence of 1 and no suggestion mark the split as a manual decision.
		entry.Confidence = 1d;
		entry.Suggestion = null;
		entry.BillKey = job.BillKey;
		// Entries with a derived key get an empty link key, so they never store or delete a bill
		// link. Other entries use their simplified payee text as the key.
		string linkKey = Reconciler.HasDerivedKey(entry) ? Resources.Messages.s() : Reconciler.SimplifyText(entry.Payee);
		if (!string.IsNullOrWhiteSpace(linkKey))
		{
			if (remember && job.CanRemember)
			{
				LedgerStore.ReplaceBillLink(company, linkKey, job.BillKey, entry.Description);
				// If the bill was linked earlier under a different payee key, that old link is
				// removed, so one bill is not remembered under two keys.
				if (job.PreviousKey != null && job.PreviousKey != linkKey)
					LedgerStore.DeleteBillLinks(company, job.PreviousKey, job.BillKey);
				// Related entries are found against freshly loaded masters, so the link just
				// stored is included. Only a positive count changes statusText.
				int related = Reconciler.FindRelatedEntries(entry, entries, job.Decimals, LedgerStore.LoadLedgerMasters(company)).Count;
				if (related > 0) statusText = related + Resources.Messages.BMz();
			}
			else if (job.PreviousKey != null)
			{
				// Unticking remember removes the earlier link for this bill.
				LedgerStore.DeleteBillLinks(company, job.PreviousKey, job.BillKey);
			}
		}
		// The job is cleared only after a successful split, then the transactions are reloaded.
		activeJob = null;
		LoadTransactions(company, entries);
	}

	/// <summary>
	/// Returns the first error message found, or null when the split is acceptable. Checks run in
	/// this order: at least two parties, then per-party rules, then duplicates, then the total. The
	/// known-name check is skipped when no columns are known. Example with 2 decimals: total 100.00
	/// and shares 60.00 and 45.00 give a difference of -5.00, which takes the over-allocation
	/// branch and shows 5.00.
	/// </summary>
	private static string ValidateItems(List<Author> authors, Dictionary<string, string> knownNames, string company, string partyName, double total, int decimals)
	{
		if (authors.Count < 2) return Resources.Messages.BmA();
		HashSet<string> cachedPages = PageStore.GetCachedPages(company);
		foreach (var author in authors)
		{
			if (author.Name.Length == 0) return Resources.Messages.Bma();
			if (knownNames.Count > 0 && !knownNames.ContainsKey(author.Name))
				return Resources.Messages.bg() + author.Name + Resources.Messages.BmB() + company + Resources.Messages.Bmb();
			if (string.Equals(author.Name, partyName, StringComparison.OrdinalIgnoreCase)) return author.Name + Resources.Messages.BmC();
			// Only this check trims the name; the other comparisons use it as stored.
			if (cachedPages.Contains(author.Name.Trim())) return author.Name + Resources.Messages.Bmc();
			if (author.Amount <= DecimalSettings.RoundingTolerance(decimals)) return author.Name + Resources.Messages.BmD();
		}
		// Duplicates are detected ignoring case, matching the known-name lookup.
		var duplicate = authors.GroupBy(a => a.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
		if (duplicate != null) return duplicate.Key + Resources.Messages.Bmd();
		// The difference is rounded before comparing, so tiny floating-point leftovers within
		// tolerance pass.
		double difference = DecimalSettings.RoundAmount(total - authors.Sum(a => a.Amount), decimals);
		var culture = CultureInfo.GetCultureInfo(Resources.Messages.fE());
		if (difference > DecimalSettings.RoundingTolerance(decimals))
			return difference.ToString(Resources.Messages.bI() + decimals.ToString(), culture) + Resources.Messages.BmE();
		if (difference < -DecimalSettings.RoundingTolerance(decimals))
			return Resources.Messages.Bme() + (-difference).ToString(Resources.Messages.bI() + decimals.ToString(), culture) + Resources.Messages.BmF();
		return null;
	}

	/// <summary>
	/// Clears the split on every split entry whose key is not excluded. It restores the category
	/// from the description and drops the parties. Nothing is reloaded when no entry changed.
	/// </summary>
	private void MarkInvalidEntries(List<LedgerEntry> items)
	{
		int changed = 0;
		foreach (var entry in items)
		{
			if (entry.IsSplit && !IsExcludedKey(entry.SplitKey ?? Resources.Messages.s()))
			{
				entry.Category = Reconciler.DetectCategory(entry);
				entry.Authors = null;
				entry.IsModified = true;
				changed++;
			}
		}
		if (changed == 0) return;
		LoadTransactions(SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s(), entries);
		base.Refresh();
	}

	/// <summary>
	/// Reloads the account list for the current company. It increments lastCount, which WriteState2
	/// sends, so each reload produces a new value.
	/// </summary>
	private void ReloadItems()
	{
		extraItems = LedgerStore.LoadLedgerMasters(SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s());
		lastCount++;
		base.Refresh();
	}

	/// <summary>
	/// Writes one named object holding lastCount and an array with one object per loaded account.
	/// </summary>
	private void WriteState2(Utf8JsonWriter writer)
	{
		writer.WriteStartObject(Resources.Messages.BMK());
		writer.WriteNumber(Resources.Messages.aIp(), lastCount);
		writer.WriteStartArray(Resources.Messages.acW());
		foreach (var account in extraItems)
		{
			string stripped = Reconciler.StripKeyPrefix(account.Key);
			string label;
			// When StripKeyPrefix returns null, the key is shown as is, except that a leading gv
			// prefix is replaced with Bmf. A null key becomes an empty label.
			if (stripped == null)
			{
				if (!(account.Key ?? Resources.Messages.s()).StartsWith(Resources.Messages.gv(), StringComparison.Ordinal))
					label = account.Key ?? Resources.Messages.s();
				else
					label = Resources.Messages.Bmf() + account.Key.Substring(Resources.Messages.gv().Length);
			}
			else
			{
				label = Resources.Messages.BmG() + stripped + Resources.Messages.Bmg();
			}
			writer.WriteStartObject();
			writer.WriteNumber(Resources.Messages.am(), account.Id);
			writer.WriteString(Resources.Messages.BEj(), label);
			// Locked accounts always send an empty alias, whatever is stored.
			writer.WriteString(Resources.Messages.Blm(), account.IsLocked ? Resources.Messages.s() : account.Alias ?? Resources.Messages.s());
			// The first matching flag wins, in this order: locked, confirmed, edited, suggested,
			// otherwise the default status.
			writer.WriteString(Resources.Messages.BmH(), account.IsLocked ? Resources.Messages.BmI() : account.IsConfirmed ? Resources.Messages.BIg() : account.IsEdited ? Resources.Messages.Bmh() : account.IsSuggested ? Resources.Messages.BlT() : Resources.Messages.BjA());
			writer.WriteNumber(Resources.Messages.Bmi(), account.UsageCount);
			writer.WriteString(Resources.Messages.v(), DateParser.FormatDate(account.LastUsed, Resources.Messages.dU()));
			writer.WriteBoolean(Resources.Messages.BmJ(), account.IsLocked);
			writer.WriteEndObject();
		}
		writer.WriteEndArray();
		writer.WriteEndObject();
	}

	/// <summary>
	/// One command drops the account list and another reloads it only if it is loaded. All other
	/// commands are ignored until a list is loaded.
	/// </summary>
	private void HandleCommand(string msg)
	{
		if (msg == Resources.Messages.Bdq()) { extraItems = null; return; }
		if (msg == Resources.Messages.Bmj())
		{
			if (extraItems != null) ReloadItems();
			return;
		}
		if (extraItems == null) return;
		if (msg.StartsWith(Resources.Messages.BmK(), StringComparison.Ordinal))
		{
			// After a four-character prefix the payload is "id:alias", so "12:Rent" selects
			// account 12 with alias "Rent".
			string payload = msg.Substring(4);
			int colon = payload.IndexOf(':');
			if (colon < 0 || !int.TryParse(payload.Substring(0, colon), out int id)) return;
			var account = extraItems.FirstOrDefault(a => a.Id == id);
			string alias = payload.Substring(colon + 1).Trim();
			// Nothing happens for an unknown id, a locked account, an empty alias or an unchanged
			// alias. The comparison is ordinal, so a change of case alone still counts as a
			// change.
			if (account == null || account.IsLocked || alias.Length == 0 || string.Equals(alias, account.Alias, StringComparison.Ordinal)) return;
			// The store is updated first, then the in-memory account is updated without a reload.
			LedgerStore.UpdateGroupOrder(account.Id, alias);
			account.Alias = alias;
			account.IsEdited = true;
			account.IsSuggested = false;
			return;
		}
		if (msg.StartsWith(Resources.Messages.Bmk(), StringComparison.Ordinal))
		{
			// Takes comma-separated ids and deletes only those present in the loaded list. The
			// list is reloaded afterwards even if nothing was deleted.
			foreach (string part in msg.Substring(4).Split(',', StringSplitOptions.RemoveEmptyEntries))
			{
				if (int.TryParse(part, out int number) && extraItems.Any(a => a.Id == number))
					LedgerStore.DeleteLinkById(number);
			}
			ReloadItems();
		}
	}

	private void BrowseFiles()
	{
		string[] files;
		using (var dialog = new OpenFileDialog())
		{
			dialog.Title = Resources.Messages.BmL();
			dialog.Filter = Resources.Messages.Bml();
			dialog.Multiselect = true;
			if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
			files = dialog.FileNames;
		}
		// Several files may be picked only if all of them are images; a single file of any type is
		// accepted.
		if (files.Length > 1 && !files.All(DocumentService.IsImageFile))
		{
			Post(Resources.Messages.BmM(), Resources.Messages.Bmm(), false);
			return;
		}
		ImportFilesAsync(files);
	}

	/// <summary>
	/// Takes '|'-separated paths and refuses them while any operation is active. Empty input is
	/// ignored silently. Every path must exist before the single-file-or-all-images rule is
	/// applied.
	/// </summary>
	private void OpenPaths(string paths)
	{
		if (IsAnyActive())
		{
			Post(Resources.Messages.BeO(), Resources.Messages.BmN(), false);
			return;
		}
		string[] files = (paths ?? Resources.Messages.s()).Split('|', StringSplitOptions.RemoveEmptyEntries);
		if (files.Length == 0) return;
		if (!files.All(File.Exists))
		{
			Post(Resources.Messages.Bmn(), Resources.Messages.BmO(), false);
			return;
		}
		if (files.Length > 1 && !files.All(DocumentService.IsImageFile))
		{
			Post(Resources.Messages.BmM(), Resources.Messages.Bmo(), false);
			return;
		}
		ImportFilesAsync(files);
	}

	/// <summary>
	/// The file check runs only when the trimmed path differs, ignoring case, from the last one
	/// checked. Otherwise the cached answer in hasPendingChanges is returned, so a file created or
	/// removed later under the same path is noticed only after the path changes.
	/// </summary>
	private bool IsPathValid()
	{
		string path = (bankFilePath ?? Resources.Messages.s()).Trim();
		if (path.Length == 0) return false;
		if (!string.Equals(path, lastPath, StringComparison.OrdinalIgnoreCase))
		{
			lastPath = path;
			try { hasPendingChanges = File.Exists(path) && Reconciler.IsPdfFile(path); }
			catch { hasPendingChanges = false; }
		}
		return hasPendingChanges;
	}

	/// <summary>
	/// Import errors are returned in the result rather than thrown. An ImportException is kept as
	/// is. Any other exception records its message and classification and then recomputes
	/// Succeeded.
	/// </summary>
	private static ImportResult AnalyzeFile(string filePath, string source, string layout, string password)
	{
		var result = new ImportResult();
		try
		{
			// IsPdf is set before importing so the catch blocks can rely on it.
			result.IsPdf = Reconciler.IsPdfFile(filePath);
			result.Entries = Reconciler.ImportTables(filePath, source, layout, password, result.Warnings, result.Notes);
			result.Message = Reconciler.GetStatusMessage();
			result.Succeeded = true;
		}
		catch (Reconciler.ImportException ex)
		{
			result.Error = ex;
		}
		catch (Exception ex)
		{
			result.ErrorMessage = ex.Message;
			result.ErrorKind = UsageReporter.ClassifyException(ex);
			// For a PDF the import still counts as succeeded unless the message starts with the pw
			// prefix. For other files it succeeds if TableCache can load the file with the given
			// password.
			result.Succeeded = result.IsPdf ? !result.ErrorMessage.StartsWith(Resources.Messages.pw(), StringComparison.Ordinal) : TableCache.IsLoadable(filePath, password);
		}
		result.ColumnSummary = Reconciler.GetColumnSummary();
		// A strict retry is flagged only for a PDF with no ImportException and strict parsing on,
		// when no transactions were read or MergeColumns is false.
		result.NeedsRetry = result.IsPdf && result.Error == null && Reconciler.StrictParsing && (result.Entries.Count <= 0 || !Reconciler.MergeColumns);
		return result;
	}

	private static void OpenUrl(string url)
	{
		try
		{
			// Shell execution hands the URL to the system's default handler; a failure is logged
			// rather than thrown.
			Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
		}
		catch (Exception ex)
		{
			PageFetcher.LogError(Resources.Messages.BmP(), ex);
		}
	}

	private void RunOperation(string title, string label, bool useStart, string sourcePath, string targetPath, string key, bool single = false)
	{
		var controller = new ExportController();
		controller.SourcePath = sourcePath;
		controller.TargetPath = targetPath;
		controller.Key = key;
		controller.Title = title;
		controller.UseStart = useStart;
		controller.Label = label;
		controller.Host = this;
		// Single mode applies only when requested and TableCache reports a file without a table.
		// Options are offered unless that single file also has no content lines.
		controller.IsSingle = single && TableCache.IsFileWithoutTable(controller.SourcePath, controller.TargetPath);
		controller.HasOptions = !controller.IsSingle || TableCache.HasContentLines(controller.SourcePath);
		controller.IsCancelled = false;
		// With auto-send on, a non-single export runs on the thread pool after a notification, and
		// the controller's dialog state is never set up.
		if (TableCache.IsAutoSend() && !controller.IsSingle)
		{
			Notify(controller.Title, controller.Label + Resources.Messages.Bmp(), controller.UseStart ? Resources.Messages.BdP() : Resources.Messages.BEk());
			Task.Run(() => controller.RunExportInBackground());
			return;
		}
		controller.IsBusy = false;
		controller.HasResult = false;
		controller.Checked = TableCache.IsAutoSend();
		controller.Message = null;
		controller.Status = Resources.Messages.BkZ();
		controller.Refresh();
	}

	/// <summary>
	/// A non-blank partyName overwrites PartyName on every item. Reference data is loaded for the
	/// company and narrowed by the exclusion filter. Failures loading pending bills or the match
	/// setup are logged, and matching runs with null in their place.
	/// </summary>
	private static void ApplyChanges(List<LedgerEntry> items, string company, string partyName, HashSet<string> excluded, bool persist, IProgress<(int, int)> progress, CancellationToken token)
	{
		var filter = new ExcludeFilter();
		filter.Excluded = excluded;
		filter.Tag = company;
		if (!string.IsNullOrWhiteSpace(partyName))
		{
			foreach (var entry in items) entry.PartyName = partyName;
		}
		List<Account> masters = LedgerStore.LoadLedgerMasters(filter.Tag);
		string group = LedgerStore.ResolveGroupName(null);
		List<string> descendants = LedgerStore.GetDescendantNames(filter.Tag, group).Where(filter.IsNotExcluded).ToList();
		List<string> members = LedgerStore.GetGroupMembers(filter.Tag, group).Where(filter.IsNotExcludedB).ToList();
		List<CatalogEntry> allocations = LedgerStore.LoadLedgerAllocations(filter.Tag);
		// ExcludedIds must be built from the filtered descendants before the infos are filtered
		// with IsNotExcludedId.
		filter.ExcludedIds = new HashSet<string>(descendants, StringComparer.OrdinalIgnoreCase);
		List<Identified> infos = LedgerStore.LoadLedgerInfos(filter.Tag).Where(filter.IsNotExcludedId).ToList();
		List<Transaction> pending = null;
		try
		{
			pending = LedgerStore.LoadPendingBills(filter.Tag);
		}
		catch (Exception ex)
		{
			PageFetcher.LogError(Resources.Messages.BmQ(), ex);
		}
		MatchSetup setup = null;
		try
		{
			var candidate = new MatchSetup();
			candidate.Company = filter.Tag;
			candidate.CodedNames = LedgerStore.LoadCodedNames().Where(filter.TagEquals).ToList();
			candidate.GroupNames = LedgerStore.LoadNamesInGroups(filter.Tag, new string[] { Resources.Messages.OK() });
			setup = candidate;
		}
		catch (Exception ex)
		{
			PageFetcher.LogError(Resources.Messages.Bmq(), ex);
		}
		Reconciler.ImportRow row = BuildReport(filter.Tag, partyName);
		Reconciler.ResolveMatches(items, null, Resources.Messages.s(), false, progress, token, descendants, masters, members, allocations, infos, pending, setup, persist, row);
	}

	/// <summary>
	/// Works on the current company. It stops if ShowPartyMismatch returns false or no entry lies
	/// outside the path. For each distinct non-blank ledger name it replaces the ledger links, then
	/// matches with persistence on, no progress reporting and no cancellation. A matching failure
	/// is reported and skips the reload.
	/// </summary>
	private void ProcessSelection(List<LedgerEntry> items)
	{
		var pathFilter = new ItemPathFilter();
		pathFilter.Path = SqliteStore.GetValue(Resources.Messages.J()) ?? Resources.Messages.s();
		if (!ShowPartyMismatch(pathFilter.Path)) return;
		List<LedgerEntry> selected = items.Where(pathFilter.IsOutsidePath).ToList();
		if (selected.Count == 0) return;
		foreach (string ledger in selected.Select(DelegateCache2.Instance.SimplifyDescription).Where(DelegateCache2.Instance.HasMinimumLength).Distinct(StringComparer.Ordinal))
		{
			LedgerStore.ReplaceLedgerLinks(pathFilter.Path, ledger);
		}
		var excluded = new HashSet<string>(excludedNames, StringComparer.OrdinalIgnoreCase);
		try
		{
			ApplyChanges(selected, pathFilter.Path, defaultPartyName.Trim(), excluded, true, null, default);
		}
		catch (Exception ex)
		{
			PageFetcher.LogError(Resources.Messages.BmR(), ex);
			Notify(Resources.Messages.Bmr(), ex.Message, Resources.Messages.BEk());
			return;
		}
		LoadTransactions(pathFilter.Path, entries);
		base.Refresh();
		if (selected.Any(DelegateCache2.Instance.HasNoLedger))
			Notify(Resources.Messages.BmS(), Resources.Messages.Bms(), Resources.Messages.BdP());
	}

	/// <summary>
	/// Failed counts both failures and rejections. For example, 3 added and 1 failed gives no
	/// allGood, so the last title and the BEk kind are used. With every count zero the outcome is
	/// nothingDone: title BNb, the Bmz text, and kind BdP, because nothingDone blocks the all-good
	/// kind.
	/// </summary>
	public static (string, string, string) BuildSummary(BillOutcome outcome, string details, string note, bool hasWarnings)
	{
		int failed = outcome.Failed + outcome.Rejected;
		bool noneWritten = outcome.Added + outcome.Updated == 0;
		bool nothingDone = noneWritten && outcome.Unchanged == 0 && outcome.Skipped == 0;
		bool allGood = failed == 0 && outcome.Skipped == 0 && !hasWarnings;
		var text = new StringBuilder();
		if (outcome.IsPartial)
			text.Append(Resources.Messages.BmT() + outcome.Processed + Resources.Messages.Fs() + outcome.Total + Resources.Messages.Bmt());
		text.Append(Resources.Messages.BmU() + outcome.Added + Resources.Messages.Bmu() + outcome.Updated + Resources.Messages.BmV() + failed);
		text.Append(details ?? Resources.Messages.s());
		if (outcome.FailedNames.Count > 0)
		{
			// At most four failed names are listed. With six, four are shown and the remaining 2
			// are counted.
			string more = outcome.FailedNames.Count <= 4
				? Resources.Messages.s()
				: Resources.Messages.BmW() + (outcome.FailedNames.Count - 4) + Resources.Messages.Bmw();
			text.Append(Resources.Messages.Bmv() + string.Join(Resources.Messages.FQ(), outcome.FailedNames.Take(4).Select(DelegateCache2.Instance.Unchanged)) + more);
		}
		if (outcome.Rejected > 0)
			text.Append(Resources.Messages.BmX() + outcome.Rejected + Resources.Messages.Bmx() + Resources.Messages.BmY());
		if (outcome.Skipped > 0)
			text.Append(Resources.Messages.atw() + outcome.Skipped + Resources.Messages.Bmy() + Resources.Messages.BmZ());
		if (nothingDone && failed == 0)
			text.Append(Resources.Messages.Bmz());
		if (!string.IsNullOrEmpty(note))
			text.Append(Resources.Messages.atw() + note);
		// Title precedence is partial, then nothing done, then failures with nothing written, then
		// all good, then the general case.
		string title = outcome.IsPartial ? Resources.Messages.BNC() : nothingDone ? Resources.Messages.BNb() : noneWritten && failed > 0 ? Resources.Messages.BNB() : allGood ? Resources.Messages.BNa() : Resources.Messages.BNA();
		string kind = allGood && !outcome.IsPartial && !nothingDone ? Resources.Messages.ar() : failed > 0 | hasWarnings ? Resources.Messages.BEk() : Resources.Messages.BdP();
		return (title, text.ToString(), kind);
	}
}
