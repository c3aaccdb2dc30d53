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

        public void SetId(int value) => id = value;
        public void SetPrimaryExtras(Dictionary<string, double> value) => primaryExtras = value;
        public void SetSecondaryExtras(Dictionary<string, double> value) => secondaryExtras = value;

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
