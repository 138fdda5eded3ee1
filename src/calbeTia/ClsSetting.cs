using System.Collections.Generic;
using Google.Cloud.Firestore;

namespace calbeTia
{
    public class ClsUnitSize
    {
        public decimal BTC { get; set; }
        public decimal ETH { get; set; }
        public decimal BNB { get; set; }
    }

    public class ClsSetting
    {
        public ClsUnitSize unitSize = new ClsUnitSize();
        public int leverage { get; set; }
        public int keepDays { get; set; }

        public void LoadDocument(DocumentSnapshot doc)
        {
            var dict = doc.ToDictionary();
            ClsUtil.LoadDocumentObject(this, dict);
            var dictUnit = dict["unitSize"] as Dictionary<string, object>;
            if (dictUnit != null)
                ClsUtil.LoadDocumentObject(unitSize, dictUnit);
        }

        public decimal GetUnit(string coin)
        {
            switch (coin) {
                case "BTC": return unitSize.BTC;
                case "ETH": return unitSize.ETH;
                case "BNB": return unitSize.BNB;
            }
            Global.Error("Unsupported token " + coin + " in GetUnit.");
            return 1;
        }
    }
}
