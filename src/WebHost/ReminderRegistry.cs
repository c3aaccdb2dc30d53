/*
 * Reminders that a company's upload leaves open: one text per company, kept in SqliteStore under
 * the company's key. SyncEngine clears a reminder once its upload went through; the main window
 * lists the open ones of the companies it knows when it loads and when a company looks renamed.
 */
using System.Collections.Generic;
using Reconciliation;

namespace WebHost;

public static class ReminderRegistry
{
    public sealed class ReminderEntry
    {
        readonly string company;
        readonly string text;

        public ReminderEntry(string company, string text)
        {
            this.company = company;
            this.text = text;
        }

        /// <summary>The company the reminder was kept for.</summary>
        public string GetCompany() => company;

        /// <summary>The company to select for it.</summary>
        public string GetCompanyToSelect() => company;

        /// <summary>The reminder's line in the notice.</summary>
        public string GetText() => text;

        /// <summary>True while the text is a reminder for its company.</summary>
        public bool IsOpen() => ReminderRegistry.IsReminder(text, company);
    }

    /// <summary>SqliteStore key of the company's reminder.</summary>
    public static string GetKey(string company) => nameof(ReminderRegistry) + ":" + company;

    /// <summary>A kept text counts only for a named company and when it is not blank.</summary>
    public static bool IsReminder(string text, string company) => !string.IsNullOrWhiteSpace(company) && !string.IsNullOrWhiteSpace(text);

    /// <summary>The open reminders of the companies the catalog last listed.</summary>
    public static List<ReminderEntry> GetOpenReminders()
    {
        var entries = new List<ReminderEntry>();
        foreach (string company in CompanyCatalog.CachedNames)
        {
            string text = SqliteStore.GetValue(GetKey(company));
            if (IsReminder(text, company)) entries.Add(new ReminderEntry(company, text.Trim()));
        }
        return entries;
    }
}
