/*
 * Runs a seven-stage reconciliation for one company and packs the outcome into a ReportResult:
 * party checks, order allocation with valuation, bill allocation, a party refresh, item loading,
 * item allocation, and stock import. BuildReport walks the stages in a fixed order, since later
 * stages rely on state that earlier ones saved, and it records the last completed stage in Stage.
 * Any exception, including cancellation, stops the run and becomes the result's Note. BuildSummary
 * grades bill groups after allocation, and a non-null summary aborts the run. Summarize turns the
 * finished result into display text.
 */
namespace Reporting2;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Reconciliation;
using WebHost;

public static class ReportBuilder
{
	public const int StageTotal = 7;

	public const string RefreshHint = "Run Refresh All from the sidebar, which reads them from Tally, or type them in \"Last Tax #\" and \"Last BOS #\" on Voucher Input.";

	/// <summary>
	/// Holds one run's outcome; Stage is the last fully completed stage, so on failure it shows how
	/// far the run got.
	/// </summary>
	public class ReportResult
	{
		public bool Succeeded { get; set; }

		public string Note { get; set; }

		public int Stage { get; set; }

		/// <summary>
		/// Fixed at 7 to match StageTotal and the Total sent in every progress report.
		/// </summary>
		public int TotalStages => 7;

		public int ItemCount { get; set; }

		public BillOutcome FirstPeriod { get; set; }

		public int DuplicateCount { get; set; }

		public BillOutcome SecondPeriod { get; set; }

		public int BatchStart { get; set; }

		public int BatchEnd { get; set; }

		public TimeSpan Elapsed { get; set; }

		public List<string> Warnings { get; set; } = new List<string>();

		public List<Bill> Vouchers { get; set; } = new List<Bill>();

		/// <summary>
		/// Builds one line per fact and joins them with the resource line break; the period lines
		/// appear only once those outcomes exist, so a run stopped early prints fewer lines.
		/// </summary>
		public string Summarize()
		{
			List<string> lines = new List<string>();
			lines.Add(Resources.Messages.ElapsedPrefix() + Elapsed.TotalSeconds.ToString(Resources.Messages.SecondsFormat()) + Resources.Messages.ElapsedSuffix());
			lines.Add($"{Resources.Messages.ItemCountLabel()}{ItemCount}");
			if (FirstPeriod != null)
			{
				string text = $"{Resources.Messages.FirstOutcomePrefix()}{FirstPeriod.Allocated()}{Resources.Messages.OutcomeOf()}{FirstPeriod.Unallocated()}{Resources.Messages.OutcomeSuffix()}";
				// The failed count is appended only when above zero; otherwise the blank resource
				// string is added.
				lines.Add(text + ((FirstPeriod.Failed > 0) ? $"{Resources.Messages.FailedPrefix()}{FirstPeriod.Failed}{Resources.Messages.FailedSuffix()}" : Resources.Messages.Blank()));
			}
			lines.Add($"{Resources.Messages.DuplicateCountLabel()}{DuplicateCount}");
			if (SecondPeriod != null)
			{
				string text2 = $"{Resources.Messages.SecondOutcomePrefix()}{SecondPeriod.Allocated()}{Resources.Messages.OutcomeOf()}{SecondPeriod.Unallocated()}{Resources.Messages.OutcomeSuffix()}";
				lines.Add(text2 + ((SecondPeriod.Failed > 0) ? $"{Resources.Messages.FailedPrefix()}{SecondPeriod.Failed}{Resources.Messages.FailedSuffix()}" : Resources.Messages.Blank()));
			}
			// The stock line needs stage 7, because BatchStart and BatchEnd are set only after the
			// stock import finishes.
			if (Stage >= 7)
			{
				lines.Add($"{Resources.Messages.StockPrefix()}{BatchStart}{Resources.Messages.StockOf()}{BatchEnd}{Resources.Messages.StockSuffix()}");
			}
			if (Warnings.Count > 0)
			{
				lines.Add(Resources.Messages.WarningsLabel() + string.Join(Resources.Messages.WarningSeparator(), Warnings));
			}
			if (!string.IsNullOrWhiteSpace(Note))
			{
				lines.Add(Resources.Messages.NoteLabel() + Note);
			}
			return string.Join(Resources.Messages.LineBreak(), lines);
		}
	}

	public static ReportResult BuildReport(string company, List<Bill> selectedBills, List<Bill> allocatedOrders = null, IProgress<TaskModels.ProgressReport> progress = null, CancellationToken cancellation = default(CancellationToken), bool ignoreLastSync = false)
	{
		// Posts progress against a total of 7 and then checks the token, so every stage boundary
		// is also a cancellation point that throws into the outer catch.
		void Report(int stage, string message, string detail = null)
		{
			if (progress != null)
			{
				TaskModels.ProgressReport report = new TaskModels.ProgressReport();
				report.Current = stage;
				report.Total = 7;
				report.Message = message;
				report.Detail = detail;
				progress.Report(report);
			}
			cancellation.ThrowIfCancellationRequested();
		}

		// Wraps a callee's progress so its messages appear as Detail under the outer stage number;
		// Progress<T> runs the callback on the context captured when it is created.
		IProgress<TaskModels.ProgressReport> ForwardProgress(int stage, string message)
		{
			return new Progress<TaskModels.ProgressReport>(inner =>
			{
				if (progress == null)
				{
					return;
				}
				TaskModels.ProgressReport forwarded = new TaskModels.ProgressReport();
				forwarded.Current = stage;
				forwarded.Total = 7;
				forwarded.Message = message;
				forwarded.Detail = inner.Message;
				progress.Report(forwarded);
			});
		}

		// Valuation callback: each message becomes stage-2 detail and also checks for
		// cancellation.
		void ReportMessage(string detail)
		{
			Report(2, Resources.Messages.ValuationProgress(), detail);
		}

		ReportResult result = new ReportResult();
		DateTime now = DateTime.Now;
		try
		{
			Report(1, Resources.Messages.StepCheckParties());
			if (!PartyImporter.TryImport(company, out var importError))
			{
				throw new Exception(Resources.Messages.ImportFailedPrefix() + importError + Resources.Messages.ImportFailedSuffix());
			}
			// Stage is raised only after a step succeeds, so a failure leaves the previous stage
			// number in place.
			result.Stage = 1;
			ProfileDetails profile = ItemLookup.LoadProfile(company);
			List<Bill> bills = selectedBills ?? new List<Bill>();
			if (bills.Count == 0)
			{
				throw new Exception(Resources.Messages.NoBillsSelected());
			}
			if (profile.Parties().Count == 0)
			{
				throw new Exception(Resources.Messages.NoPartiesLoaded());
			}
			// If either account check returns false, the run stops before any allocation is done.
			if (!SettingsResolver.HasChanged(profile.FirstAccountSetting(), profile.FirstAccount(), Resources.Messages.FirstAccountLabel(), company) || !SettingsResolver.HasChanged(profile.SecondAccountSetting(), profile.SecondAccount(), Resources.Messages.SecondAccountLabel(), company))
			{
				throw new Exception(Resources.Messages.AccountsChanged());
			}
			// A bill counts as missing only if its own party code is blank and no profile party
			// with the same name, ignoring case, has a code; blank names fall back to the unnamed
			// label, and names are trimmed and deduplicated ignoring case.
			List<string> missingParties = bills
				.Where(bill => string.IsNullOrWhiteSpace(bill.PartyCode()) && string.IsNullOrWhiteSpace(profile.Parties().FirstOrDefault(party => string.Equals(party.Name, bill.PartyName(), StringComparison.OrdinalIgnoreCase))?.Code()))
				.Select(bill => (!string.IsNullOrWhiteSpace(bill.PartyName())) ? bill.PartyName().Trim() : Resources.Messages.UnnamedParty())
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();
			if (missingParties.Count > 0)
			{
				// At most 15 names are listed; with 18 missing, 15 are shown followed by a "more"
				// count of 3.
				string text = Resources.Messages.MissingPartiesPrefix() + string.Join(Resources.Messages.ListSeparator(), missingParties.Take(15)) + ((missingParties.Count > 15) ? $"{Resources.Messages.MoreCountPrefix()}{missingParties.Count - 15}{Resources.Messages.MoreCountSuffix()}" : Resources.Messages.Blank()) + Resources.Messages.MissingPartiesSuffix();
				throw new Exception(text);
			}
			Report(2, Resources.Messages.StepAllocateOrders());
			// Orders passed in by the caller skip automatic allocation; an empty list from either
			// source stops the run.
			List<Bill> orders = allocatedOrders ?? OrderAllocator.Allocate(bills, profile.Parties());
			if (orders.Count == 0)
			{
				throw new Exception(Resources.Messages.NoOrdersAllocated());
			}
			PortfolioReportBuilder.ValuationReport valuation;
			try
			{
				valuation = PortfolioReportBuilder.BuildFromRequest(profile, orders, ReportMessage, cancellation);
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new Exception(Resources.Messages.ValuationFailedPrefix() + ex.Message);
			}
			Dictionary<string, List<UsageReport.UsageEntry>> usage = null;
			// Usage is built only when the company has excluded names; otherwise null is passed to
			// the allocator.
			if (VoucherSettings.GetExcludedNames(profile.CompanyName()).Count > 0)
			{
				try
				{
					// The range runs from the earlier start date to the later end date of the main
					// and compare periods, so both periods are covered.
					usage = UsageReport.BuildUsageReport(profile.CompanyName(), (profile.StartDate() < profile.CompareStartDate()) ? profile.StartDate() : profile.CompareStartDate(), (profile.EndDate() > profile.CompareEndDate()) ? profile.EndDate() : profile.CompareEndDate(), cancellation);
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch (Exception ex2)
				{
					throw new Exception(Resources.Messages.UsageFailedPrefix() + ex2.Message);
				}
			}
			Report(2, Resources.Messages.StepAllocateOrders());
			List<string> allocationWarnings = new List<string>();
			List<Bill> allocated = BillAllocator.Allocate(profile.CompanyName(), profile.FirstLedger(), profile.SecondLedger(), profile.ThirdLedger(), profile.FirstAccount(), profile.SecondAccount(), profile.StartDate(), profile.EndDate(), orders, profile.Parties(), profile.Items(), LedgerStore.ReconcileBills(profile.ItemOverrides(), profile.Items()), profile.FirstRate(), profile.SecondRate(), profile.ModeSetting(), profile.FirstAccountSetting(), profile.SecondAccountSetting(), profile.CompareStartDate(), profile.CompareEndDate(), valuation, allocationWarnings, usage);
			foreach (string item in allocationWarnings)
			{
				// Warnings that contain the marker get the warning prefix; the rest are copied as
				// they are.
				result.Warnings.Add((item.Contains(Resources.Messages.WarningMarker()) ? Resources.Messages.WarningPrefix() : Resources.Messages.Blank()) + item);
			}
			// Counts distinct voucher keys, ignoring case, not bills; five bills sharing three
			// keys give 3.
			result.ItemCount = allocated.Select(BillAllocator.VoucherKey).Distinct(StringComparer.OrdinalIgnoreCase)
				.Count();
			result.Vouchers = allocated;
			result.Stage = 2;
			Report(3, Resources.Messages.StepAllocateBills());
			// Each bill's status is saved before all are reset to Pending, and the saved values
			// are handed to the voucher allocator.
			Dictionary<Bill, string> previousStatus = allocated.ToDictionary((Bill bill) => bill, (Bill bill) => bill.StatusText());
			foreach (Bill bill in allocated)
			{
				RecordStore.ApplyStatus(bill, RecordStore.MatchStatus.Pending);
			}
			// Keys are saved both before and after allocation, so the store holds the pending
			// state during the run and the results afterwards.
			LedgerStore.SaveLedgers(company, allocated);
			result.FirstPeriod = BillAllocator.AllocateVouchers(company, allocated, ForwardProgress(3, Resources.Messages.StepAllocateBills()), cancellation, previousStatus);
			result.Warnings.AddRange(result.FirstPeriod.Warnings());
			LedgerStore.SaveLedgers(company, allocated);
			// A cancelled outcome throws only if the token itself was cancelled; otherwise the run
			// goes on to the summary check.
			if (result.FirstPeriod.WasCancelled())
			{
				cancellation.ThrowIfCancellationRequested();
			}
			result.Stage = 3;
			// Any mixed or error group, or any unallocated bill, yields a summary, and the run
			// stops here with that text as its Note.
			string summary = BuildSummary(result.FirstPeriod, allocated);
			if (summary != null)
			{
				throw new Exception(summary);
			}
			Report(4, Resources.Messages.StepRefreshParties());
			if (!PartyImporter.TryImport(company, out var refreshError))
			{
				throw new Exception(Resources.Messages.RefreshFailedPrefix() + refreshError + Resources.Messages.RefreshFailedSuffix());
			}
			result.Stage = 4;
			Report(5, Resources.Messages.StepLoadItems());
			List<AccountBalance> balances = LedgerStore.LoadOpeningBalances(company);
			List<Transaction> pending = LedgerStore.LoadPendingBills(company);
			List<string> itemWarnings = new List<string>();
			// Passing ignoreLastSync leaves lastSync null for both the skip check and the item
			// load.
			DateTime? lastSync = ignoreLastSync ? null : BillRepository.GetLastSyncedAt(company);
			List<BillItem> items;
			if (BillRepository.GetSkipReason(lastSync, profile.EndDate()) != null)
			{
				items = new List<BillItem>();
				List<string> warnings = result.Warnings;
				// If lastSync is null, the ?. gives null and the concatenation adds nothing, so
				// the warning has no date.
				string text3 = Resources.Messages.ItemsSkippedPrefix() + lastSync?.ToString(Resources.Messages.DateFormat()) + Resources.Messages.ItemsSkippedSuffix();
				warnings.Add(text3);
			}
			else
			{
				items = BillRepository.LoadItems(company, profile.StartDate(), profile.EndDate(), profile.FirstRate(), balances, pending, itemWarnings, lastSync);
			}
			foreach (string warning in itemWarnings)
			{
				result.Warnings.Add(Resources.Messages.ItemWarningPrefix() + warning);
			}
			// Set from the loaded item count, which is 0 when loading was skipped.
			result.DuplicateCount = items.Count;
			result.Stage = 5;
			Report(6, Resources.Messages.StepAllocateItems());
			// Uses the same pattern as stage 3: item keys are saved before the Pending reset and
			// handed to the item allocator.
			Dictionary<BillItem, string> itemKeys = items.ToDictionary((BillItem item) => item, (BillItem item) => item.ItemKey());
			foreach (BillItem item in items)
			{
				RecordStore.ApplyStatus(item, RecordStore.MatchStatus.Pending);
			}
			LedgerStore.SaveBillItems(company, items);
			result.SecondPeriod = BillRepository.AllocateItems(company, items, ForwardProgress(6, Resources.Messages.StepAllocateItems()), cancellation, itemKeys);
			LedgerStore.SaveBillItems(company, items);
			if (result.SecondPeriod.WasCancelled())
			{
				cancellation.ThrowIfCancellationRequested();
			}
			// A failed final refresh adds only a warning, so the run can still succeed.
			if (!PartyImporter.TryImport(company, out var finalError))
			{
				result.Warnings.Add(Resources.Messages.FinalRefreshFailedPrefix() + finalError + Resources.Messages.FinalRefreshFailedSuffix());
			}
			result.Stage = 6;
			Report(7, Resources.Messages.StepImportStock());
			List<FileRecord> stock = StockImporter.ImportStock(company, ForwardProgress(7, Resources.Messages.StepImportStock()), cancellation, true);
			// Records with a blank reference code count toward BatchStart and the rest toward
			// BatchEnd; 10 records with 4 blank give 4 and 6.
			result.BatchStart = stock.Count((FileRecord record) => string.IsNullOrWhiteSpace(record.ReferenceCode()));
			result.BatchEnd = stock.Count - result.BatchStart;
			result.Stage = 7;
			result.Succeeded = true;
		}
		catch (Exception ex3)
		{
			PageFetcher.LogError(Resources.Messages.ReportFailedLog(), ex3);
			result.Note = ex3.Message;
		}
		// Elapsed is set on both success and failure.
		result.Elapsed = DateTime.Now - now;
		return result;
	}

	public static string BuildSummary(BillOutcome outcome, List<Bill> bills)
	{
		// Groups bills by voucher key, ignoring case; a null list gives no groups.
		List<IGrouping<string, Bill>> groups = (bills ?? new List<Bill>()).GroupBy(BillAllocator.VoucherKey, StringComparer.OrdinalIgnoreCase).ToList();
		// A group counts as pushed only if every bill in it has a pushed status.
		int pushedCount = groups.Count((IGrouping<string, Bill> group) => group.All((Bill bill) => RecordStore.IsPushedValue(bill.StatusText())));
		// A group counts as an error group if it is not fully pushed and at least one bill has an
		// error status; all other groups are mixed.
		int errorCount = groups.Count((IGrouping<string, Bill> group) => !group.All((Bill bill) => RecordStore.IsPushedValue(bill.StatusText())) && group.Any((Bill bill) => RecordStore.IsErrorValue(bill.StatusText())));
		// With 4 groups, where 2 are fully pushed and 1 holds an error, this gives 1 mixed group.
		int mixedCount = groups.Count - pushedCount - errorCount;
		// Returns null, meaning success, only when there are no mixed or error groups and the
		// outcome is null or has nothing unallocated.
		if (mixedCount == 0 && errorCount == 0 && (outcome == null || outcome.Unallocated() == 0))
		{
			return null;
		}
		// Only the first three problems from the outcome are included in the text.
		List<string> problems = (outcome?.Problems() ?? new List<string>()).Take(3).ToList();
		return string.Concat(new string[8]
		{
			Resources.Messages.SummaryHeader(),
			$"{pushedCount}{Resources.Messages.SummaryOf()}{groups.Count}{Resources.Messages.SummaryMixed()}{mixedCount}{Resources.Messages.SummaryMixedSuffix()}",
			(errorCount > 0) ? $"{Resources.Messages.ErrorCountPrefix()}{errorCount}{Resources.Messages.ErrorCountSuffix()}" : Resources.Messages.Blank(),
			Resources.Messages.SummaryBreak(),
			(problems.Count > 0) ? (Resources.Messages.ProblemsPrefix() + string.Join(Resources.Messages.LineBreak(), problems)) : Resources.Messages.Blank(),
			Resources.Messages.SummaryAdvice(),
			(errorCount > 0) ? Resources.Messages.ErrorAdvice() : Resources.Messages.Blank(),
			Resources.Messages.SummaryFooter()
		});
	}
}
