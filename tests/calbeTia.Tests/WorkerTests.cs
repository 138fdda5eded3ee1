using System.Reflection;
using Binance.API.Csharp.Client;
using Binance.API.Csharp.Client.Models.Enums;
using Binance.API.Csharp.Client.Models.WebSocket;
using Google.Api.Gax;
using Google.Cloud.PubSub.V1;
using Grpc.Core;
using Xunit;

namespace calbeTia.Tests
{
    // the jobs, with the StubServer on loopback; tests share the static Global, so they run one at a time
    [Collection("worker")]
    public class WorkerTests
    {
        private const string Running = "\"status\":\"running\"";
        private readonly StubFixture F;
        public WorkerTests(StubFixture fixture) { F = fixture; }

        private static SubscriberServiceApiClient Subscriptions() =>
            new SubscriberServiceApiClientBuilder { EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.Build();

        // the record of the item's new order, once it is filled and stored in TradeRecord/1
        private static Dictionary<string, object> Stored(StgBase stg, List<string> before, string 動作)
        {
            ClsTradeRecord rec = null;
            StubFixture.WaitFor(() => (rec = stg.dictRecord.Values.FirstOrDefault(r => !before.Contains(r.OrderId) && r.動作 == 動作)) != null, 動作);
            var doc = Global.firestore.db.Collection("TradeRecord").Document("1");
            StubFixture.WaitFor(() => doc.GetSnapshotAsync().Result.ContainsField(rec.OrderId), "TradeRecord " + rec.OrderId);
            return doc.GetSnapshotAsync().Result.GetValue<Dictionary<string, object>>(rec.OrderId);
        }

        [Fact]
        public async Task Start_logs_in_sets_the_exchange_and_reports_running()
        {
            Assert.Contains(Running, F.Stub.WaitFor("[serverQ] worker {\"id\":\"1\""));

            var api = new ApiClient(TestData.Key, TestData.Secret, "http://127.0.0.1:8086", "", true);
            var btc = (await api.CallAsync<JAccountInfo>(ApiMethod.GET, "/fapi/v2/account", true)).positions.Single(p => p.symbol == "BTCUSDT");
            Assert.True(btc.isolated);
            Assert.Equal(10, btc.leverage);

            var ex = await Assert.ThrowsAsync<RpcException>(() => Subscriptions().CreateSubscriptionAsync(
                new SubscriptionName(Global.projectId, "clientQ-worker-1"), new TopicName(Global.projectId, "clientQ"), null, 10));
            Assert.Equal(StatusCode.AlreadyExists, ex.StatusCode);

            var stg = (await Global.firestore.db.Collection("StgPool").Document("1").GetSnapshotAsync()).GetValue<Dictionary<string, object>>("stg");
            Assert.Equal(Global.workStrategy.啟動時間, stg["啟動時間"]);
        }

        [Fact]
        public void A_trade_at_the_entry_price_buys_and_one_at_the_target_sells()
        {
            StgBase stg = F.Reset();
            StgItemBase item = stg.子策略[0];   // 進場價 30000, 停利 1%
            var before = stg.dictRecord.Keys.ToList();

            F.Type("trade BTCUSDT 30000");
            var buy = Stored(stg, before, "BUY");
            Assert.Equal(enum狀態.持倉, item.狀態);
            Assert.Equal(1, item.部位);
            Assert.Equal("FILLED", buy["狀態"]);
            Assert.Equal(30000.0, buy["成交價"]);
            Assert.Equal(1L, buy["子策略"]);

            F.Type("trade BTCUSDT 30300");
            var sell = Stored(stg, before, "SELL");
            Assert.Equal(enum狀態.空手, item.狀態);
            Assert.Equal(0, item.部位);
            Assert.Equal(0.001, sell["數量"]);
        }

        [Fact]
        public void Commands_on_clientQ_are_answered()
        {
            F.Reset();
            int mark = F.Stub.Count;
            F.Type("query all");
            Assert.Contains(Running, F.Stub.WaitFor("[serverQ] worker {\"id\":\"1\"", mark));

            string quote = "Quotes/Worker-1.quote";
            if (File.Exists(quote)) File.Delete(quote);
            F.Type("quote 31000.5");
            StubFixture.WaitFor(() => File.Exists(quote) && File.ReadAllText(quote).Contains("\"price\":31000.5"), "the quote");

            F.Type("hello worker");
            F.Console.WaitFor("Unknown command: hello worker");

            Global.systemReady = false;
            try
            {
                F.Type("query worker");
                F.Console.WaitFor("Drop query worker");
            }
            finally { Global.systemReady = true; }
        }

        [Fact]
        public void Heartbeat_sends_running_after_60_quiet_seconds()
        {
            int mark = F.Stub.Count;
            typeof(ClsMonitor).GetField("_lastSend", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Global.monitor, DateTime.Now.AddSeconds(-61));
            Assert.Contains(Running, F.Stub.WaitFor("[serverQ] worker {\"id\":\"1\"", mark));
        }

        [Fact]
        public async Task No_quote_for_100_seconds_reports_and_logs_in_again()
        {
            int mark = F.Stub.Count, logins = F.Console.Count;
            var broker = typeof(ClsAgent).GetField("_broker", BindingFlags.NonPublic | BindingFlags.Instance);
            int ticks = ((ClsBroker)broker.GetValue(Global.agent)).timeoutCount;
            StubFixture.WaitFor(() => ((ClsBroker)broker.GetValue(Global.agent)).timeoutCount != ticks, "a timer tick");   // so that the timer's loop sleeps through the re-login
            for (int i = 0; i < 20; i++)
                await Global.agent.IncTimeout();
            F.Stub.WaitFor("[serverQ] msg [worker-1] DISCONNECTED by over 100 seconds", mark);
            F.Stub.WaitFor("[bot] [worker-1] DISCONNECTED by over 100 seconds", mark);
            F.Console.WaitFor("LOGIN successfully.", logins);
            Assert.True(Global.agent.IsLogin);

            // one timer loop goes on: a tick every 5 seconds
            ClsBroker relogged = (ClsBroker)broker.GetValue(Global.agent);
            ticks = relogged.timeoutCount;
            await Task.Delay(10500);
            Assert.InRange(relogged.timeoutCount - ticks, 1, 3);
        }

        [Fact]
        public async Task Stop_command_ends_the_program_and_removes_its_subscription()
        {
            var output = new Lines();
            var worker = F.StartWorker(output, "2", "server1");
            output.WaitFor("Worker-2 is ready", 0);
            int mark = F.Stub.Count;
            F.Type("stop worker-2");
            Assert.True(worker.WaitForExit(30000));
            Assert.Equal(0, worker.ExitCode);
            Assert.Contains("[serverQ] worker {\"id\":\"2\"", F.Stub.WaitFor("\"status\":\"stop\"", mark));
            var ex = await Assert.ThrowsAsync<RpcException>(() => Subscriptions().DeleteSubscriptionAsync(new SubscriptionName(Global.projectId, "clientQ-worker-2")));
            Assert.Equal(StatusCode.NotFound, ex.StatusCode);
        }

        [Fact]
        public void Mistakes_at_start_end_the_program_with_an_error()
        {
            var cases = new (string[] args, string said)[] {
                (new string[0], "Usage:"),
                (new[] { "9", "server1" }, "Cannot find stgid 9 in DB StgPool."),
                (new[] { "3", "server1" }, "API Key must be set first."),
            };
            foreach (var (args, said) in cases)
            {
                var output = new Lines();
                var worker = F.StartWorker(output, args);
                Assert.True(worker.WaitForExit(30000));
                Assert.Equal(255, worker.ExitCode);
                output.WaitFor(said);
            }
        }

        [Fact]
        public void Short_mode_sells_at_the_entry_price_and_buys_back_at_the_target()
        {
            StgBase stg = F.Reset("做空");
            stg.子策略[1].啟動 = stg.子策略[2].啟動 = false;
            StgItemBase item = stg.子策略[0];   // 進場價 30000, 停利 1%
            var before = stg.dictRecord.Keys.ToList();

            F.Type("trade BTCUSDT 30000");
            Assert.Equal("做空", Stored(stg, before, "SELL")["模式"]);
            Assert.Equal(enum狀態.持倉, item.狀態);

            F.Type("trade BTCUSDT 29800");
            F.Type("trade BTCUSDT 29700");
            Assert.Equal(29700.0, Stored(stg, before, "BUY")["價格"]);
            Assert.Equal(enum狀態.空手, item.狀態);
            Assert.Equal(2, stg.dictRecord.Keys.Except(before).Count());
        }

        [Fact]
        public async Task An_order_that_gets_no_id_puts_the_item_back()
        {
            StgBase stg = F.Reset();
            int records = stg.dictRecord.Count, mark = F.Stub.Count;
            stg.交易貨幣 = "ETH";   // no ETHUSDT trade on the exchange yet: the order is refused
            try
            {
                await stg.ExecQuote(new QuoteEntry { symbol = "ETHUSDT", price = 30000 });
                Assert.Equal(enum狀態.空手, stg.子策略[0].狀態);
                Assert.Equal(records, stg.dictRecord.Count);
                F.Stub.WaitFor("[bot] [worker-1] DoMarketOrder exception", mark);
            }
            finally { stg.交易貨幣 = "BTC"; }
        }

        [Fact]
        public void A_partial_fill_holds_the_item_until_the_order_is_filled_and_an_expired_order_puts_it_back()
        {
            StgBase stg = F.Reset();
            StgItemBase item = stg.子策略[0];
            item.狀態 = enum狀態.進場中;
            var rec = new ClsTradeRecord { OrderId = "900001", 子策略 = 1, 動作 = "BUY", 口數 = 1, 數量 = 0.001M, 狀態 = "NEW" };
            stg.dictRecord[rec.OrderId] = rec;

            Global.queueOrderUpdate.Add(new OrderUpdatedMessage { OrderId = 900001, Status = "PARTIALLY_FILLED", LastFilledQuantity = 0.0004M });
            StubFixture.WaitFor(() => rec.狀態 == "PARTIALLY_FILLED", "the partial fill");
            Assert.Equal(0.0004M, rec.部分成交量);
            Assert.Equal(enum狀態.進場中, item.狀態);

            Global.queueOrderUpdate.Add(new OrderUpdatedMessage { OrderId = 900001, Status = "FILLED", LastFilledQuantity = 0.0006M, AveragePrice = 30010 });
            StubFixture.WaitFor(() => item.狀態 == enum狀態.持倉, "the fill");
            Assert.Equal(0.001M, rec.部分成交量);
            Assert.Equal(30010M, rec.成交價);
            Assert.Equal(1, item.部位);

            // an exit order that expires leaves the item held
            item.狀態 = enum狀態.出場中;
            stg.dictRecord["900002"] = new ClsTradeRecord { OrderId = "900002", 子策略 = 1, 動作 = "SELL", 口數 = 1, 數量 = 0.001M, 狀態 = "NEW" };
            Global.queueOrderUpdate.Add(new OrderUpdatedMessage { OrderId = 900002, Status = "EXPIRED" });
            StubFixture.WaitFor(() => item.狀態 == enum狀態.持倉, "the item held again");
            Assert.Equal(1, item.部位);
        }
    }
}
