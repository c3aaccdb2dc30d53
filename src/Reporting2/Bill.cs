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

        public int Id() => id;
        public void SetId(int value) => id = value;
        public void SetTaxPercent(double value) => markup = value;
        public void SetHasTaxPercent(bool value) => isPriceLocked = value;
        public bool IsDiscounted() => isDiscounted;
        public void SetDiscounted(bool value) => isDiscounted = value;
        public void SetCentralTax(double value) => centralTax = value;
        public void SetStateTax(double value) => stateTax = value;
        public double Cess() => fee;
        public void SetCess(double value) => fee = value;
        public double TaxAmount() => seventh;
        public void SetTaxAmount(double value) => seventh = value;
        public void SetPartyCode(string value) => sixth = value;
        public string K() => seventhText;
        public void d(string value) => seventhText = value;
        public void SetRateText(string value) => ninth = value;
        public string GroupKey() => eleventh;
        public void SetGroupKey(string value) => eleventh = value;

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
