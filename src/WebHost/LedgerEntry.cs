/*
 * One bank-statement row: its dates, amounts and running balance, the bank ledger it came from,
 * the ledger it is matched to, its split allocations, status and notes. LedgerStore saves and
 * loads it; the statement readers, the matcher and the import panel work on it. Callers reach the
 * same values under short accessor pairs (a getter and a setter overloaded by value type) and
 * under descriptive names; both lead to the same fields.
 */
using System.Collections.Generic;

namespace WebHost
{
    public sealed class LedgerEntry
    {
        private int id;
        private string company;
        private string date;
        private string displayDate;
        private string description;
        private double debit;
        private double credit;
        private double balance;
        private string reference;
        private string bankLedger;
        private string ledger;
        private double confidence;
        private bool isManual;
        private bool isAiMatched;
        private string suggestion;
        private string origin;
        private string importId;
        private string matchedAccount;
        private string resolvedAccount;
        private string voucherType;
        private string status;
        private string note;
        private List<Author> allocations;

        public string A() => company;
        public void A(string value) => company = value;
        public void A(int value) => id = value;
        public void A(double value) => debit = value;
        public void A(bool value) => isManual = value;
        public void A(List<Author> value) => allocations = value;
        // Net effect on the balance: credits raise it, debits lower it.
        public double a() => credit - debit;
        public string B() => date;
        public void B(string value) => displayDate = value;
        public void B(double value) => balance = value;
        public string b() => displayDate;
        public void b(string value) => description = value;
        public void b(double value) => confidence = value;
        public string C() => description;
        public void C(string value) => reference = value;
        public double c() => debit;
        public void c(string value) => bankLedger = value;
        public double D() => credit;
        public void D(string value) => ledger = value;
        public double d() => balance;
        public void d(string value) => suggestion = value;
        public string E() => reference;
        public void E(string value) => origin = value;
        public string e() => bankLedger;
        public void e(string value) => importId = value;
        public string F() => ledger;
        public void F(string value) => matchedAccount = value;
        public double f() => confidence;
        public void f(string value) => resolvedAccount = value;
        public bool G() => isManual;
        public void G(string value) => voucherType = value;
        public bool g() => isAiMatched;
        public void g(string value) => status = value;
        public string H() => suggestion;
        public void H(string value) => note = value;
        public string h() => origin;
        public void hbz(string value) => date = value;
        public void hbz(double value) => credit = value;
        public void hbz(bool value) => isAiMatched = value;
        public string I() => importId;
        public string i() => matchedAccount;
        public string J() => resolvedAccount;
        public string j() => voucherType;
        public string K() => status;
        public string k() => note;
        public List<Author> L() => allocations;
        public bool l() => IsSplit;
        public string m() => status;

        public int Id { get => id; set => id = value; }
        public int Sequence() => id;
        public string Entity { get => company; set => company = value; }
        public string CurrencyCode => company;
        public void SetCompany(string value) => company = value;

        public string Date { get => date; set => date = value; }
        public string TransactionDate { get => date; set => date = value; }
        public string GetDate() => date;
        public void SetDate(string value) => date = value;
        public string GetDisplayDate() => displayDate;
        public void SetDisplayDate(string value) => displayDate = value;

        public string Description { get => description; set => description = value; }
        public string Narration { get => description; set => description = value; }
        public string Payee => description;
        public string GetDescription() => description;
        public void SetDescription(string value) => description = value;

        public double Debit { get => debit; set => debit = value; }
        public double DebitAmount { get => debit; set => debit = value; }
        public double Withdrawal => debit;
        public double GetDebit() => debit;
        public void SetDebit(double value) => debit = value;
        public double Credit { get => credit; set => credit = value; }
        public double CreditAmount { get => credit; set => credit = value; }
        public double Deposit { get => credit; set => credit = value; }
        public double GetCredit() => credit;
        public void SetCredit(double value) => credit = value;
        public double NetAmount => a();
        public double GrossAmount => debit + credit;
        public double Balance { get => balance; set => balance = value; }
        public double GetBalance() => balance;
        public void SetBalance(double value) => balance = value;

        public string Reference { get => reference; set => reference = value; }
        public void SetReference(string value) => reference = value;

        public string BankLedger => bankLedger;
        public string BankLedgerName => bankLedger;
        public string AccountName => bankLedger;
        public string LedgerNameForMatching => bankLedger;
        public string GetLedger() => bankLedger;
        public void SetLedger(string value) => bankLedger = value;

        public string Ledger => ledger;
        public string TallyLedgerName { get => ledger; set => ledger = value; }
        public string Category { get => ledger; set => ledger = value; }
        public string LedgerName() => ledger;
        public void SetMatchedLedger(string value) => ledger = value;

        public double Confidence { get => confidence; set => confidence = value; }
        public void SetMatchScore(double value) => confidence = value;
        public bool IsModified { get => isManual; set => isManual = value; }

        public string Suggestion { get => suggestion; set => suggestion = value; }
        public string MapNote { get => suggestion; set => suggestion = value; }
        public string SuggestedLedger() => suggestion;

        public string Origin { get => origin; set => origin = value; }
        public void SetOrigin(string value) => origin = value;
        public string GetImportId() => importId;
        public void SetImportId(string value) => importId = value;
        public void SetMatchedAccount(string value) => matchedAccount = value;
        public void SetResolvedAccount(string value) => resolvedAccount = value;

        public string Status { get => status; set => status = value; }
        public void SetStatus(string value) => status = value;
        public string GetKind() => status;
        public string Marker() => status;
        public string SplitKey => status;
        public string Note { get => note; set => note = value; }

        public List<Author> Allocations { get => allocations; set => allocations = value; }
        public List<Author> Authors { get => allocations; set => allocations = value; }
        public bool IsSplit => allocations != null && allocations.Count > 0;

        public string Source { get; set; }
        public void SetSource(string value) => Source = value;
        public string VoucherType { get => voucherType; set => voucherType = value; }
        public string Type { get; set; }
        public string TransactionType { get => Type; set => Type = value; }
        public string DateKey { get; set; }
        public string TransactionMonth { get; set; }
        public string FinancialYear { get; set; }
        public string Account { get; set; }
        public string PartyName { get; set; }
        public string BillKey { get; set; }
        public string Name { get; set; }
        public string GroupName { get; set; }
        public string MatchingLedgerName { get; set; }
        public bool IsAutoSplit { get; set; }
        public bool IsIgnored { get; set; }
        public bool IsGstRow { get; set; }
        public bool IsMatched { get; set; }
    }
}
