/*
 * A party ledger as LedgerStore.LoadLedgerInfos reads it: its name, its second name and three
 * flags.
 */
using System.Collections.Generic;

namespace WebHost
{
    public sealed class Identified
    {
        private string name;
        private string alias;
        private bool first;
        private bool second;
        private bool third;

        public void SetName(string value) => name = value;
        public string GetAlias() => alias;
        public void SetAlias(string value) => alias = value;
        public void A(bool value) => first = value;
        public bool b() => second;
        public void a(bool value) => second = value;
        public bool C() => third;
        public void B(bool value) => third = value;

        public string Name => name;
        public IEnumerable<string> Aliases => new[] { name, alias };
    }
}
