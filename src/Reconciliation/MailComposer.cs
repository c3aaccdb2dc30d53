/*
 * Creates a ledger that a bill-wise voucher names but the company does not hold yet
 * (BillStatementBuilder.BuildBillReport). ParseRecipient reads the ledger's details from the
 * voucher record's Source, ComposeMessage turns them into a ledger master, and
 * BuildConfirmationLink imports that master into the company before the voucher is posted.
 */
namespace Reconciliation;

using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using WebHost;
using Messages = global::Resources.Messages;

internal static class MailComposer
{
    /// <summary>The details of one missing ledger as the record gives them.</summary>
    internal sealed class Recipient
    {
        public string Name;
        public string Group;
        public string Email;
        public string Gstin;
        public bool BillWise;
    }

    /// <summary>A ledger master ready to import: Subject is its name, Address its group.</summary>
    internal sealed class MessageDraft
    {
        public string Subject;
        public string Address;
        public bool IsVerified;
        public string Body;
    }

    /// <summary>
    /// Reads the object stored under sideKey + "Ledger" in the record's Source. A ledger without a
    /// group cannot be created, so a missing object or group gives null.
    /// </summary>
    internal static Recipient ParseRecipient(JsonObject source, string sideKey, string ledgerName)
    {
        if (source?[sideKey + "Ledger"] is not JsonObject details) return null;
        string group = ((string)details["group"] ?? "").Trim();
        if (group.Length == 0 || string.IsNullOrWhiteSpace(ledgerName)) return null;
        return new Recipient
        {
            Name = ledgerName.Trim(),
            Group = group,
            Email = ((string)details["email"] ?? "").Trim(),
            Gstin = ((string)details["gstin"] ?? "").Trim().ToUpperInvariant(),
            BillWise = details["billWise"] is JsonValue flag && flag.TryGetValue(out bool value) && value,
        };
    }

    /// <summary>Builds the ledger master; returns an error text, or null when the draft is ready.</summary>
    internal static string ComposeMessage(string companyName, Recipient recipient, out MessageDraft draft)
    {
        draft = null;
        if (recipient.Gstin.Length > 0 && !Regex.IsMatch(recipient.Gstin, "^[0-9]{2}[A-Z0-9]{13}$"))
            return Messages.pF() + recipient.Name + Messages.Qp();
        string name = WebUtility.HtmlEncode(recipient.Name);
        draft = new MessageDraft
        {
            Subject = recipient.Name,
            Address = recipient.Group,
            IsVerified = recipient.BillWise,
            Body = "<TALLYMESSAGE><LEDGER NAME=\"" + name + "\" ACTION=\"Create\"><NAME.LIST><NAME>" + name + "</NAME></NAME.LIST>"
                + "<PARENT>" + WebUtility.HtmlEncode(recipient.Group) + "</PARENT>"
                + "<ISBILLWISEON>" + (recipient.BillWise ? "Yes" : "No") + "</ISBILLWISEON>"
                + (recipient.Email.Length > 0 ? "<EMAIL>" + WebUtility.HtmlEncode(recipient.Email) + "</EMAIL>" : "")
                + (recipient.Gstin.Length > 0 ? "<PARTYGSTIN>" + recipient.Gstin + "</PARTYGSTIN>" : "")
                + "</LEDGER></TALLYMESSAGE>",
        };
        return null;
    }

    /// <summary>Imports the drafted ledger into the company; returns an error text, or null once it was created.</summary>
    internal static string BuildConfirmationLink(string companyName, MessageDraft draft)
    {
        string response = PageFetcher.GetPage(ColumnFormatter.WrapEnvelope(companyName, draft.Body));
        var (created, _, _, _) = ColumnFormatter.ParseImportCounts(response);
        if (created < 1)
        {
            Match failure = Regex.Match(response ?? Messages.s(), Messages.Iw(), RegexOptions.Singleline);
            return failure.Success ? Messages.QT() + failure.Groups[1].Value.Trim() : Messages.Qs();
        }
        LedgerStore.ImportLedgerXml(companyName);
        return null;
    }
}
