using Newtonsoft.Json;

namespace calbeTia.Tests
{
    // a Firestore folder made by the tests: Config/Setting, Account/demo, StgPool/1
    public static class TestData
    {
        public const string Key = "testKey0123456789abcdef";
        public const string Secret = "testSecret0123456789abcdef";

        public static string Make()
        {
            string dir = Directory.CreateTempSubdirectory("calbeTia-").FullName;
            Write(dir, "Config/Setting", new { unitSize = new { BTC = 0.001, ETH = 0.01, BNB = 0.1 }, leverage = 10, keepDays = 30 });
            Write(dir, "Account/demo", new { 會員 = "tester", email = "tester@localhost", APIKey = Key, Secret, Broker = "binance", BaseCoin = "USDT" });
            Write(dir, "StgPool/1", Worker("demo"));
            return dir;
        }

        public static object Worker(string account) => new
        {
            account,
            stg = new
            {
                策略 = "網格", 交易貨幣 = "BTC", 模式 = "做多", 停利 = "1%",
                子策略 = new object[] {
                    new { 編號 = 1, 啟動 = true, 進場價 = 30000, 下單數 = 1, 部位 = 0, 狀態 = "空手" },
                    new { 編號 = 2, 啟動 = true, 進場價 = 29000, 下單數 = 2, 部位 = 2, 狀態 = "持倉" },
                    new { 編號 = 3, 啟動 = false, 進場價 = 28000, 下單數 = 1, 部位 = 0, 狀態 = "空手" },
                }
            }
        };

        public static void Write(string dir, string doc, object data)
        {
            string file = Path.Combine(dir, doc + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonConvert.SerializeObject(data));
        }
    }
}
