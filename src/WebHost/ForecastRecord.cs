/*
 * One ledger's forecast row: three primary and three secondary quantities, each side with extra
 * quantities by key, a status, and the two computed amounts.
 */
using System.Collections.Generic;

namespace WebHost
{
    public sealed class ForecastRecord
    {
        private int id;
        private string name;
        private double primaryA;
        private double primaryB;
        private double primaryC;
        private double secondaryA;
        private double secondaryB;
        private double secondaryC;
        private Dictionary<string, double> primaryExtras = new Dictionary<string, double>();
        private Dictionary<string, double> secondaryExtras = new Dictionary<string, double>();
        private string status;

        public void A(int value) => id = value;
        public string a() => name;
        public void A(string value) => name = value;
        public double B() => primaryA;
        public void A(double value) => primaryA = value;
        public double b() => primaryB;
        public void a(double value) => primaryB = value;
        public double C() => primaryC;
        public void B(double value) => primaryC = value;
        public double c() => secondaryA;
        public void b(double value) => secondaryA = value;
        public double D() => secondaryB;
        public void C(double value) => secondaryB = value;
        public double d() => secondaryC;
        public void c(double value) => secondaryC = value;
        public Dictionary<string, double> E() => primaryExtras;
        public void A(Dictionary<string, double> value) => primaryExtras = value;
        public Dictionary<string, double> e() => secondaryExtras;
        public void a(Dictionary<string, double> value) => secondaryExtras = value;
        public string F() => status;
        public void a(string value) => status = value;

        public string Name { get => name; set => name = value; }
        public double PrimaryA { get => primaryA; set => primaryA = value; }
        public double PrimaryB { get => primaryB; set => primaryB = value; }
        public double PrimaryC { get => primaryC; set => primaryC = value; }
        public double SecondaryA { get => secondaryA; set => secondaryA = value; }
        public double SecondaryB { get => secondaryB; set => secondaryB = value; }
        public double SecondaryC { get => secondaryC; set => secondaryC = value; }
        public Dictionary<string, double> PrimaryExtras => primaryExtras;
        public Dictionary<string, double> SecondaryExtras => secondaryExtras;
        public string Status { get => status; set => status = value; }
        public double PrimaryAmount { get; set; }
        public double SecondaryAmount { get; set; }
    }
}
