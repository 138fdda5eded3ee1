using Nito.AsyncEx;
using Binance.API.Csharp.Client.Models.WebSocket;
using System;
using System.Collections.Concurrent;
using log4net;
using Google.Cloud.PubSub.V1;

namespace calbeTia
{
    public class Global
    {
        public const bool KEEP_CHANNEL = false;

        public const string agentId = "YOUR_AGENT_ID";
        public const string projectId = "galroza-server";
        public const string topicServer = "serverQ";
        public const string topicClient = "clientQ";

        static public readonly ClsAccount account = new ClsAccount();
        static public readonly ClsAgent agent = new ClsAgent();

        static public readonly ClsAuth auth = new ClsAuth();
        static public readonly ClsChannel channel = new ClsChannel();
        static public readonly ClsFirestore firestore = new ClsFirestore();
        static public readonly ClsMonitor monitor = new ClsMonitor();
        static public readonly ClsSetting setting = new ClsSetting();

        static public string subscriptionId = "";

        static public ConcurrentDictionary<string, ClsOrder> dictOrder = new ConcurrentDictionary<string, ClsOrder>();
        static public AsyncCollection<OrderUpdatedMessage> queueOrderUpdate = new AsyncCollection<OrderUpdatedMessage>();

        static public StgBase workStrategy;

        static public decimal unitSize => setting.GetUnit(tradeCoin);
        static public decimal tradePrecision => (workStrategy.交易貨幣 == "BTC") ? 0.1M : 0.01M;
        static public bool systemReady = false;
        static public string tradeCoin { get { return workStrategy.交易貨幣; } }
        static public string baseCoin { get { return (account.BaseCoin != null) ? account.BaseCoin : "USDT"; } }

        static public ILog Log = null;

        internal static string GetVersion()
        {
            Version version = typeof(Program).Assembly.GetName().Version;
            DateTime buildDate = new DateTime(2000, 1, 1)
                .AddDays(version.Build);
            string displayableVersion = $"v{buildDate:yy.MM.dd}.{version.Revision:00000}";
            return displayableVersion;
        }

        static public void AddInfo(string msg)
        {
            Console.WriteLine("[worker-{0,3}] {1:HH:mm:ss} {2}", Global.auth.workerId, DateTime.Now, msg);
            if (Log != null)
                Log.Info(msg);
        }

        static public void Error(string fmt, params object[] args)
        {
            string msg = string.Format(fmt, args);
            Console.WriteLine("Error: " + msg);
            if (Log != null)
                Log.Info(msg);
            Program.ProgramExit(-1, msg);
        }

        internal static void Assert(bool flag, string msg)
        {
            if (!flag) Error(msg);
        }
    }
}
