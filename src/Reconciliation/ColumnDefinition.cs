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

        public void SetCompany(string value) => texts[0] = value;
        public void SetName(string value) => texts[1] = value;
        public void SetText2(string value) => texts[2] = value;
        public void SetText3(string value) => texts[3] = value;
        public void SetNote(string value) => texts[4] = value;
        public void SetText5(string value) => texts[5] = value;
        public void SetText6(string value) => texts[6] = value;
        public void SetGroup(string value) => texts[7] = value;
        public void SetText8(string value) => texts[8] = value;
        public void SetText9(string value) => texts[9] = value;
        public void SetText10(string value) => texts[10] = value;
        public void SetText11(string value) => texts[11] = value;
        public void SetFormat(string value) => texts[12] = value;
        public void SetText13(string value) => texts[13] = value;
        public void SetText14(string value) => texts[14] = value;
        public void SetText15(string value) => texts[15] = value;
        public void SetText16(string value) => texts[16] = value;
        public void SetText17(string value) => texts[17] = value;
        public void SetText18(string value) => texts[18] = value;
        public void SetText19(string value) => texts[19] = value;
        public void SetText20(string value) => texts[20] = value;
        public void SetText21(string value) => texts[21] = value;
        public void SetText22(string value) => texts[22] = value;
        public void SetId(int value) => id = value;
        public void SetAmount(double value) => amount = value;
        public void SetExcluded(bool value) => flag = value;

        public string Company() => texts[0];
        public string Text2() => texts[2];
        public string Text3() => texts[3];
        public string Note() => texts[4];
        public string Text5() => texts[5];
        public string Text6() => texts[6];
        public string Group() => texts[7];
        public string Text8() => texts[8];
        public string Text9() => texts[9];
        public string Text10() => texts[10];
        public string Text11() => texts[11];
        public double Amount() => amount;
        public string Text13() => texts[13];
        public string Text14() => texts[14];
        public string Text15() => texts[15];
        public string Text16() => texts[16];
        public string Text17() => texts[17];
        public string Text18() => texts[18];
        public string Text19() => texts[19];
        public string Text20() => texts[20];
        public string Text21() => texts[21];
        public string Text22() => texts[22];

        public string Name() => texts[1];
        public bool IsExcluded() => flag;
        public string Format() => texts[12];
        public string Field { get; set; }
        public string Value { get; set; }
    }
}
