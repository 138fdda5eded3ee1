/*
 * Holds one account's exchange credentials and settings, defaulting to the binance broker and USDT
 * base coin, and can refill itself from a Firestore document snapshot.
 */
using Google.Cloud.Firestore;

namespace calbeTia
{
    public class ClsAccount
    {
        public string 會員 { get; set; }
        public string email { get; set; }
        public string APIKey { get; set; }
        public string Secret { get; set; }
        /// <summary>
        /// ClsAgent.DoLogin treats the value "testnet" as the switch to test endpoints.
        /// </summary>
        public string Broker { get; set; }
        public string BaseCoin { get; set; }

        public ClsAccount()
        {
            Broker = "binance";
            BaseCoin = "USDT";
        }
        public void LoadDocument(DocumentSnapshot doc)
        {
            Dictionary<string, object> dict = doc.ToDictionary();
            ClsUtil.LoadDocumentObject(this, dict);
        }
    }
}
