/*
 * One bill item row as LedgerStore saves and loads it: dates, texts, the cash account, the
 * amount, its allocations, and its posting status and note.
 */
using System.Collections.Generic;
using TaldeTor.Models;

namespace Reporting2
{
    public sealed class BillItem
    {
        private int id;
        private string date;
        private string displayDate;
        private string first;
        private string second;
        private string account;
        private double amount;
        private string third;
        private string fourth;
        private string fifth;
        private List<BillAllocation> allocations;
        private string status;
        private string note;

        public void SetId(int value) => id = value;
        public string Date() => date;
        public void SetDate(string value) => date = value;
        public string DisplayDate() => displayDate;
        public void SetDisplayDate(string value) => displayDate = value;
        public string CreditName() => first;
        public void SetCreditName(string value) => first = value;
        public string VoucherType() => second;
        public void SetVoucherType(string value) => second = value;
        public string DebitName() => account;
        public void SetDebitName(string value) => account = value;
        public double Amount() => amount;
        public void SetAmount(double value) => amount = value;
        public string Narration() => third;
        public void SetNarration(string value) => third = value;
        public string E() => fourth;
        public void D(string value) => fourth = value;
        public string e() => fifth;
        public void d(string value) => fifth = value;
        public List<BillAllocation> Allocations() => allocations;
        public void SetAllocations(List<BillAllocation> value) => allocations = value;

        public string ItemKey() => status;
        public string Status { get => status; set => status = value; }
        public string StatusNote { get => note; set => note = value; }
    }
}
