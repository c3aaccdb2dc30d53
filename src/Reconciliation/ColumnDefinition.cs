/*
 * One ledger's details as LedgerStore reads them from the accounting package and keeps them: its
 * company, name and the package's detail texts, an amount, a flag and a marker text. The detail
 * texts travel through the store in a fixed order and are read back by their accessors.
 */
namespace Reconciliation
{
    public sealed class ColumnDefinition
    {
        private int id;
        private double amount;
        private bool flag;
        private readonly string[] texts = new string[23];

        public void A(string value) => texts[0] = value;
        public void a(string value) => texts[1] = value;
        public void B(string value) => texts[2] = value;
        public void b(string value) => texts[3] = value;
        public void C(string value) => texts[4] = value;
        public void c(string value) => texts[5] = value;
        public void D(string value) => texts[6] = value;
        public void d(string value) => texts[7] = value;
        public void E(string value) => texts[8] = value;
        public void e(string value) => texts[9] = value;
        public void F(string value) => texts[10] = value;
        public void f(string value) => texts[11] = value;
        public void G(string value) => texts[12] = value;
        public void g(string value) => texts[13] = value;
        public void H(string value) => texts[14] = value;
        public void h(string value) => texts[15] = value;
        public void I(string value) => texts[16] = value;
        public void i(string value) => texts[17] = value;
        public void J(string value) => texts[18] = value;
        public void j(string value) => texts[19] = value;
        public void K(string value) => texts[20] = value;
        public void k(string value) => texts[21] = value;
        public void L(string value) => texts[22] = value;
        public void A(int value) => id = value;
        public void A(double value) => amount = value;
        public void A(bool value) => flag = value;

        public string a() => texts[0];
        public string B() => texts[1];
        public string b() => texts[2];
        public string C() => texts[3];
        public string c() => texts[4];
        public string D() => texts[5];
        public string d() => texts[6];
        public string E() => texts[7];
        public string e() => texts[8];
        public string F() => texts[9];
        public string f() => texts[10];
        public string G() => texts[11];
        public double g() => amount;
        public bool H() => flag;
        public string h() => texts[12];
        public string I() => texts[13];
        public string i() => texts[14];
        public string J() => texts[15];
        public string j() => texts[16];
        public string K() => texts[17];
        public string k() => texts[18];
        public string L() => texts[19];
        public string l() => texts[20];
        public string M() => texts[21];
        public string m() => texts[22];

        public string Name() => texts[1];
        public bool IsExcluded() => flag;
        public string Format() => texts[12];
        public string Field { get; set; }
        public string Value { get; set; }
    }
}
