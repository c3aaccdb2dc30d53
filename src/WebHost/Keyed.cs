/*
 * A coded name as LedgerStore.LoadCodedNames reads it: four texts, the third holding digits only.
 */
namespace WebHost
{
    public sealed class Keyed
    {
        private string first;
        private string second;
        private string digits;
        private string fourth;

        public string A() => first;
        public void A(string value) => first = value;
        public string a() => second;
        public void a(string value) => second = value;
        public string B() => digits;
        public void B(string value) => digits = value;
        public string b() => fourth;
        public void b(string value) => fourth = value;
    }
}
