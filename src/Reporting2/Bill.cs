/*
 * One sales bill line: dates, party, item and code, quantity, price and markup, the amount with
 * its central and state tax, fee and total, category, narration and memo, the allocations it is
 * settled by, and its posting status and note. LedgerStore saves and loads it; the voucher form,
 * the order allocator and the bill allocator build and read it.
 */
using System;
using System.Collections.Generic;
using TaldeTor.Models;

namespace Reporting2
{
    public sealed class Bill
    {
        private int id;
        private string date;
        private string displayDate;
        private string second;
        private string party;
        private string code;
        private string item;
        private double quantity;
        private double price;
        private double markup;
        private bool isPriceLocked;
        private bool isDiscounted;
        private double amount;
        private double centralTax;
        private double stateTax;
        private double fee;
        private double seventh;
        private double eighth;
        private double total;
        private string sixth;
        private string seventhText;
        private string category;
        private string ninth;
        private string narration;
        private string memo;
        private DateTime? itemDate;
        private string eleventh;
        private double net;
        private List<BillAllocation> allocations;
        private string status;
        private string note;
        private readonly bool isExempt;

        public int A() => id;
        public void A(int value) => id = value;
        public string a() => date;
        public void A(string value) => date = value;
        public string B() => displayDate;
        public void a(string value) => displayDate = value;
        public string b() => second;
        public void B(string value) => second = value;
        public string C() => party;
        public void b(string value) => party = value;
        public string c() => code;
        public void C(string value) => code = value;
        public string D() => item;
        public void c(string value) => item = value;
        public double d() => quantity;
        public void A(double value) => quantity = value;
        public double E() => price;
        public void a(double value) => price = value;
        public double e() => markup;
        public void B(double value) => markup = value;
        public bool F() => isPriceLocked;
        public void A(bool value) => isPriceLocked = value;
        public bool f() => isDiscounted;
        public void a(bool value) => isDiscounted = value;
        public double G() => amount;
        public void b(double value) => amount = value;
        public double g() => centralTax;
        public void C(double value) => centralTax = value;
        public double H() => stateTax;
        public void c(double value) => stateTax = value;
        public double h() => fee;
        public void D(double value) => fee = value;
        public double I() => seventh;
        public void d(double value) => seventh = value;
        public double i() => eighth;
        public void E(double value) => eighth = value;
        public double J() => total;
        public void e(double value) => total = value;
        public string j() => sixth;
        public void D(string value) => sixth = value;
        public string K() => seventhText;
        public void d(string value) => seventhText = value;
        public string k() => category;
        public void E(string value) => category = value;
        public string L() => ninth;
        public void e(string value) => ninth = value;
        public string l() => narration;
        public void F(string value) => narration = value;
        public string M() => memo;
        public void f(string value) => memo = value;
        public DateTime? m() => itemDate;
        public void A(DateTime? value) => itemDate = value;
        public string N() => eleventh;
        public void G(string value) => eleventh = value;
        public double n() => net;
        public void F(double value) => net = value;
        public List<BillAllocation> O() => allocations;
        public void A(List<BillAllocation> value) => allocations = value;
        public string o() => status;
        public void g(string value) => status = value;
        public string P() => note;
        public void H(string value) => note = value;

        public string DateText { get => date; set => date = value; }
        public string Party { get => party; set => party = value; }
        public string PartyName() => party;
        public string Code() => code;
        public string Classification() => code;
        public void SetClassification(string value) => code = value;
        public bool HasCode() => !string.IsNullOrWhiteSpace(code);
        public string ItemName { get => item; set => item = value; }
        public string Name() => item;
        public double UnitAmount { get => price; set => price = value; }
        public bool HasTaxPercent() => isPriceLocked;
        public double TaxPercent() => markup;
        public double Amount() => amount;
        public double TaxableValue() => amount;
        public double CentralTax() => centralTax;
        public double StateTax() => stateTax;
        public bool HasCess() => fee > 0;
        public string Group { get => category; set => category = value; }
        public string Narration { get => narration; set => narration = value; }
        public string Memo { get => memo; set => memo = value; }
        public DateTime? ItemDate { get => itemDate; set => itemDate = value; }
        public DateTime? Date() => itemDate;
        public List<BillAllocation> Allocations { get => allocations; set => allocations = value; }
        public string Status { get => status; set => status = value; }
        public string StatusText() => status;
        public string StatusNote { get => note; set => note = value; }

        public string Alias() => second;
        public string PartyCode() => sixth;
        public string RateText() => ninth;
        // No caller sets an exemption on a bill line.
        public bool IsExempt() => isExempt;
        public string Ledger { get; set; }
        // The names the bill generator sets each line through; the saved and posted line reads the same fields.
        public string PeriodText { get => displayDate; set => displayDate = value; }
        public string ItemReference { get => code; set => code = value; }
        public double EntryValue { get => quantity; set => quantity = value; }
        public double LineValue { get => net; set => net = value; }
        public double Share { get => amount; set => amount = value; }
        public double Adjustment { get => stateTax; set => stateTax = value; }
        public double Total { get => centralTax; set => centralTax = value; }
        public double Balance { get => fee; set => fee = value; }
        public double Paid { get => eighth; set => eighth = value; }
        public double BillTotal { get => total; set => total = value; }
        public string Remarks { get; set; }
        public string VoucherNumber { get => second; set => second = value; }
    }
}
