using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;
using Google.Cloud.Firestore;
using Binance.API.Csharp.Client.Models.WebSocket;

namespace calbeTia
{
    public class ClsFirestore
    {
        public FirestoreDb db;

        public void Initialize()
        {
            db = FirestoreDb.Create(Global.projectId);
        }

        static public T Get<T>(Dictionary<string, object> dict, string key)
        {
            object value = dict[key];
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public async Task LoadWorkerData(string workerId)
        {
            var doc = await db.Collection("StgPool").Document(workerId).GetSnapshotAsync();
            if (!doc.Exists) Global.Error("Cannot find stgid " + workerId + " in DB StgPool.");
            string name = ClsUtil.FSGetString(doc, "account");
            await LoadSettingData();
            await LoadAccountData(name);
            await LoadStrategyData(doc);
        }

        public async Task LoadSettingData()
        {
            var doc = await db.Collection("Config").Document("Setting").GetSnapshotAsync();
            if (!doc.Exists) Global.Error("Cannot find Setting in DB Config.");
            ClsSetting data = Global.setting;

            data.LoadDocument(doc);
            Global.AddInfo("Setting: ");
            Global.AddInfo($"  unitBTC: {data.unitSize.BTC}");
            Global.AddInfo($"  unitETH: {data.unitSize.ETH}");
            Global.AddInfo($"  unitBNB: {data.unitSize.BNB}");
            Global.AddInfo($"  leverage: {data.leverage}");
            Global.AddInfo($"  keepDays: {data.keepDays}");
        }

        public async Task LoadAccountData(string account)
        {
            var doc = await db.Collection("Account").Document(account).GetSnapshotAsync();
            if (!doc.Exists) Global.Error("Cannot find account " + account + " in Account.");
            ClsAccount acc = Global.account;
            acc.LoadDocument(doc);

            string apikey = (acc.APIKey.Length < 12) ? "" :
                            acc.APIKey.Substring(0, 6) + "**********" + acc.APIKey.Substring(acc.APIKey.Length - 6);

            string secret = (acc.Secret.Length < 12) ? "" : "**********";

            Global.AddInfo("Account:");
            Global.AddInfo("  Broker: " + acc.Broker);
            Global.AddInfo("  APIKey: " + apikey);
            Global.AddInfo("  Secret: " + secret);
            Global.AddInfo("  BaseCoin: " + acc.BaseCoin);
            Global.AddInfo("  email: " + acc.email);
            Global.AddInfo("  會員: " + acc.會員);
        }

        public async Task LoadStrategyData(DocumentSnapshot doc)
        {
            var stmap = doc.GetValue<Dictionary<string, Object>>("stg");
            Global.Assert(stmap != null, "Cannot find stg in DB StgPool");
            Global.Assert(stmap.ContainsKey("策略"), "Cannot find stg/策略 in DB StgPool");
            string name = stmap["策略"] as string;
            StgBase stg = StgBase.CreateStrategy(name);
            Global.Assert(stg != null, "Cannot create stg '" + name + "'");
            stg.LoadDocument(doc);
            Global.workStrategy = stg;
        }

        internal async Task StoreToDb(DocumentReference doc, Dictionary<string, object> data, int maxRetry)
        {
            while (maxRetry > 0)
            {
                try
                {

                    await doc.SetAsync(data, SetOptions.MergeAll);
                    break;
                }
                catch (Exception ex)
                {
                    maxRetry--;
                    Global.AddInfo($"StoreDb failed (retry={maxRetry}). Exception: {ex.Message}.");
                    await Task.Delay(1000);
                }
            }
        }
    }
}
