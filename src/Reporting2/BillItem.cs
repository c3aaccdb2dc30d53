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

        public void A(int value) => id = value;
        public string a() => date;
        public void A(string value) => date = value;
        public string B() => displayDate;
        public void a(string value) => displayDate = value;
        public string b() => first;
        public void B(string value) => first = value;
        public string C() => second;
        public void b(string value) => second = value;
        public string c() => account;
        public void C(string value) => account = value;
        public double D() => amount;
        public void A(double value) => amount = value;
        public string d() => third;
        public void c(string value) => third = value;
        public string E() => fourth;
        public void D(string value) => fourth = value;
        public string e() => fifth;
        public void d(string value) => fifth = value;
        public List<BillAllocation> F() => allocations;
        public void A(List<BillAllocation> value) => allocations = value;
        public string f() => status;
        public void E(string value) => status = value;
        public string G() => note;
        public void e(string value) => note = value;

        public string ItemKey() => status;
        public string Status { get => status; set => status = value; }
        public string StatusNote { get => note; set => note = value; }
    }
}
