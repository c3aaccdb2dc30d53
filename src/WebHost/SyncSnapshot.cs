/*
 * What one company load gathers: ReportService.BuildReport fills it step by step, and the main
 * window reads it back at the end to write its summary notice.
 * The display names and the configured balances are read under other names than they are set.
 */
using System;
using System.Collections.Generic;

namespace WebHost;

public sealed class SyncSnapshot
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>Name the load reports for the company and the company list; the load fills neither.</summary>
    public string? CompanyName { get; set; }
    public List<string>? CompanyNames { get; set; }
    public int OnlyPageCount { get; set; }
    public List<string> ListlDiagnosticLines { get; } = new();
    public List<string> ListlAlertMessages { get; } = new();
    public string? AddressLine1 { get; set; }
    public string? AddressCity { get; set; }
    public string? AddressLine3 { get; set; }
    /// <summary>The colour the company reports, and the different one already saved.</summary>
    public string SCompanyHighlightColour { get; set; } = "";
    public string? SSavedCompanyColourHex { get; set; }
    public bool BLetterheadColourFromDisk { get; set; }
    public List<string> AEmployeeRoll { get; set; } = new();
    public string SEffectiveOutCompany { get; set; } = "";
    public string SEffectiveInCompany { get; set; } = "";
    public string SCoutDisplay => SEffectiveOutCompany;
    public string STranslInDisplay => SEffectiveInCompany;
    public int ILedgerImportCount { get; set; }
    public int ILateEntryCount { get; set; }
    public DateTime DLateEntryRangeStart { get; set; }
    public DateTime DLateEntryRangeEnd { get; set; }
    public DateTime DTranslationRangeStart { get; set; }
    public DateTime DTranslationRangeEnd { get; set; }
    public DateTime DCombinedDateRangeStart { get; set; }
    public DateTime DCombinedRangeEnd { get; set; }
    public DateTime DTimeCached { get; set; }
    public Dictionary<string, string> ExpenseBalances { get; set; } = new();
    /// <summary>The merged setting of each resolved company, which the load also saves as its default.</summary>
    public string SExpenseBalanceOut { get; set; } = "";
    public string SExpenseBalanceIn { get; set; } = "";
    public string SRevenueBalanceOut => SExpenseBalanceOut;
    public string SRevenueBalanceIn => SExpenseBalanceIn;
    public int NInputRowCount { get; set; }
    public int NSaleRowCount { get; set; }
    public int NPurchaseRowCount { get; set; }
}
