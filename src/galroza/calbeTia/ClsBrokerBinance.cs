/*
 * Implements the broker against Binance futures REST and websocket endpoints through ApiClient and
 * BinanceClient. DoLogin retries DoLoginKern up to five times. Each attempt builds new clients,
 * checks server time, subscribes the aggregate-trade stream for the trade coin, reads the account,
 * enforces isolated margin and the configured leverage on work symbols, and opens the user data
 * stream. Trade messages become QuoteEntry objects handed to 執行報價, and order updates are queued on
 * Global.queueOrderUpdate. Order and cancel calls catch their own exceptions, so callers see an
 * empty id or nothing rather than a throw.
 */
using Binance.API.Csharp.Client;
using Binance.API.Csharp.Client.Models.WebSocket;

namespace calbeTia
{
    public class ClsBrokerBinance : ClsBroker
    {
        private bool _testnet;
        private ApiClient? _apiClient;
        private BinanceClient? _binanceClient;

        /// <summary>
        /// Set by RegUserDataStreams and cleared on logout; DoKeepAlive refreshes the user stream
        /// only while it is non-empty.
        /// </summary>
        private string _listenKey;  // for user data stream

        /// <summary>
        /// Read on each access: an environment variable overrides the address, otherwise the
        /// testnet flag picks the test endpoint over production.
        /// </summary>
        public string urlApi { get { return Environment.GetEnvironmentVariable("BINANCE_API_URL") ?? (_testnet ? "https://testnet.binancefuture.com" : "https://fapi.binance.com"); } }
        public string urlStream { get { return Environment.GetEnvironmentVariable("BINANCE_STREAM_URL") ?? (_testnet ? "wss://stream.binancefuture.com/ws/" : "wss://fstream.binance.com/ws/"); } }

        /// <summary>
        /// Failed attempts in the current DoLogin; DoLoginKern reads it to word the retry message.
        /// </summary>
        private int _retried = 0;

        public ClsBrokerBinance(ClsAgent agent, ClsAccount account, bool testnet) : base(agent, account)
        {
            _testnet = testnet;
        }
        public void AddServerInfo(string msg)
        {
            Global.AddInfo(msg);
        }


        public override async Task<bool> DoLogin()
        {
            bool succ = false;
            _retried = 0;
            // At most five attempts, and attempts two to five each wait first.
            while (!succ && (_retried < 5))
            {
                if (_retried > 0)
                {
                    // random wait: 15~20 sec
                    double wait_sec = ((new Random()).NextDouble() * 5.0) + 15.0;
                    string msg = "Wait " + wait_sec.ToString("0.000") + " seconds to retry login again.";
                    AddServerInfo(msg);
                    await Task.Delay((int)(wait_sec * 1000));
                }
                succ = await DoLoginKern();
                if (!succ)
                    _retried++;
            }

            if (!succ)
            {
                // Reached only after five failed attempts.
                Program.ProgramExit(-1, "Failed to login for 5 times. Exit it.");
            }

            return succ;
        }

        private async Task<bool> DoLoginKern()
        {
            // Fresh clients are created on every attempt from the account's key and secret and the
            // current URLs.
            _apiClient = new ApiClient(_account.APIKey, _account.Secret, urlApi, urlStream, true);

            _binanceClient = new BinanceClient(_apiClient, false);

            if (_retried > 0)
            {
                string xtimes = "second";
                // _retried counts earlier failures, so the attempt number is one more: 1 gives
                // second, 2 third, 3 gives 4th and 4 gives 5th.
                switch (_retried)
                {
                    case 1:
                        xtimes = "second"; break;
                    case 2:
                        xtimes = "third"; break;
                    default:
                        xtimes = $"{_retried + 1}th"; break;
                }
                string msg = "Retry login for " + xtimes + " time.";
                AddServerInfo(msg);
            }

            // get connected server time
            try
            {
                DateTime serverTime = await apiServerTime();

                // calc timelap
                double timelap = (DateTime.Now - serverTime.ToLocalTime()).TotalSeconds;
                AddServerInfo($"Connect successfully. [timelap={timelap}s]");
            }
            catch (Exception ex)
            {
                AddServerInfo("Connect failed. Exception: " + ex.Message);
                return false;
            }

            // update all account products
            try
            {
                // Any throw from here through RegUserDataStreams fails the attempt, and DoLogin
                // retries with new clients.
                DoSubscribeProducts();

                // read account positions
                JAccountInfo accountInfo = await apiAccount();
                PrintUpdateInfo(accountInfo);

                // Needs the positions from apiAccount, so it runs after it.
                await DoSetAllLeverage(accountInfo);
                await RegUserDataStreams();

                AddServerInfo("LOGIN successfully.");
            }
            catch (Exception ex)
            {
                string msg = "LOGIN failed. Exception: " + ex.Message;
                AddServerInfo(msg);
                return false;
            }

            return true;
        }

        public override void DoLogout()
        {
            DoUnsubscribeProducts();

            // Clearing the key stops DoKeepAlive from refreshing the user stream; the clients are
            // rebuilt by the next DoLoginKern.
            _listenKey = null;
            _binanceClient = null;
            _apiClient = null;

            AddServerInfo("LOGOUT successfully.");
        }
        public override void DoKeepAlive()
        {
            // ClsAgent calls this every 60 ticks; the user-stream refresh is started without
            // waiting for its result.
            _apiClient.KeepAlive();
            if (_binanceClient != null && !string.IsNullOrEmpty(_listenKey))
            {
                _ = _binanceClient.KeepAliveUserStream(_listenKey);
            }
            AddServerInfo("Keep alive.");
        }

        private void PrintUpdateInfo(JAccountInfo accountInfo)
        {
            Global.AddInfo("Binance: ");
            AddServerInfo($"  TotalWalletBalance = {accountInfo.totalWalletBalance}");
            AddServerInfo($"  TotalAvailableBalance = {accountInfo.availableBalance}");
            AddServerInfo($"  TotalUnrealizedProfit = {accountInfo.totalUnrealizedProfit}");

            // Only USDT and BUSD assets are printed, and below them only non-zero positions.
            foreach (JAsset asset in accountInfo.assets)
            {
                if (asset.asset == "USDT" || asset.asset == "BUSD")
                {
                    Global.AddInfo("  " + asset.asset + ": ");
                    AddServerInfo($"    TotalWalletBalance = {asset.walletBalance}");
                    AddServerInfo($"    TotalAvailableBalance = {asset.availableBalance}");
                    AddServerInfo($"    TotalUnrealizedProfit = {asset.unrealizedProfit}");
                }
            }

            Global.AddInfo("  Positions: ");
            foreach (JPosition position in accountInfo.positions)
            {
                if (position.positionAmt != 0)
                {
                    AddServerInfo($"    {position.symbol} = {position.positionAmt}");
                }
            }
        }

        public async Task<DateTime> apiServerTime()
        {
            string endpoint = "/fapi/v1/time";
            var info = await _apiClient.CallAsync<JServerInfo>(Binance.API.Csharp.Client.Models.Enums.ApiMethod.GET, endpoint, false, null);
            return ClsUtil.TimestampToDateTime(info.ServerTime);
        }

        public async Task<JAccountInfo> apiAccount()
        {
            //GET /fapi/v2/account (HMAC SHA256)
            string endpoint = "/fapi/v2/account";
            var info = await _apiClient.CallAsync<JAccountInfo>(Binance.API.Csharp.Client.Models.Enums.ApiMethod.GET, endpoint, true, null);

            // JAccountInfo has no JSON mapping for dualSide, so a second request fetches the
            // position mode and copies its flag across.
            string endpointMode = "/fapi/v1/positionSide/dual";
            var positionMode = await _apiClient.CallAsync<JPositionMode>(Binance.API.Csharp.Client.Models.Enums.ApiMethod.GET, endpointMode, true, null);

            info.dualSide = positionMode.dualSidePosition;
            return info;
        }

        private async Task DoSetAllLeverage(JAccountInfo info)
        {
            // Only symbols passing IsWorkSymbol are touched. A cross-margin position is switched
            // to isolated first, and leverage is set only when it differs from
            // Global.setting.leverage.
            foreach (JPosition position in info.positions)
            {
                if (!Global.agent.IsWorkSymbol(position.symbol))
                    continue;

                if (!position.isolated)
                {
                    await DoSetIsolate(position.symbol);
                }
                int new_leverage = Global.setting.leverage;

                if (position.leverage != new_leverage)
                {
                    await DoSetLeverage(position.symbol, new_leverage);
                }
            }
        }

        private async Task DoSetLeverage(string symbol, int leverage)
        {
            // Failures are logged and swallowed here and in DoSetIsolate, so one symbol cannot
            // fail the whole login.
            try
            {
                string endpoint = "/fapi/v1/leverage";
                string args = string.Format("symbol={0}&leverage={1}", symbol, leverage);
                JLeverage info = await _apiClient.CallAsync<JLeverage>(Binance.API.Csharp.Client.Models.Enums.ApiMethod.POST, endpoint, true, args);
                AddServerInfo($"{info.symbol} leverage = {info.leverage}");
            }
            catch (Exception ex)
            {
                AddServerInfo("DoSetLeverage exception: " + ex.Message);
            }
        }

        private async Task DoSetIsolate(string symbol)
        {
            try
            {
                string endpoint = "/fapi/v1/marginType";
                string args = string.Format("symbol={0}&marginType=ISOLATED", symbol);
                JMarginTypeResult info = await _apiClient.CallAsync<JMarginTypeResult>(Binance.API.Csharp.Client.Models.Enums.ApiMethod.POST, endpoint, true, args);
                AddServerInfo($"Set {symbol} as isolated: code={info.code}, msg={info.msg}");
            }
            catch (Exception ex)
            {
                AddServerInfo("DoSetIsolate exception: " + ex.Message);
            }
        }

        private void AggregateTradesHandler(AggregateTradeMessage msg)
        {
            // Each aggregate trade becomes a QuoteEntry with symbol, trade time and price; 執行報價
            // also resets the watchdog count.
            QuoteEntry qe = new();
            qe.symbol = msg.Symbol;
            qe.timestamp = ClsUtil.TimestampToDateTime(msg.TradeTime);
            qe.price = msg.Price;

            執行報價(qe);
        }

        private void OrderUpdateHandler(OrderUpdatedMessage msg)
        {
            // Only queues the message; processing happens wherever Global.queueOrderUpdate is
            // consumed.
            Global.queueOrderUpdate.Add(msg);
        }

        private async Task RegUserDataStreams()
        {
            // Only the order-update handler is registered, and the key is kept for DoKeepAlive.
            _listenKey = await _binanceClient.ListenUserDataEndpoint(null, OrderUpdateHandler, null);
            Global.AddInfo("ListenKey obtained.");
        }

        private void DoSubscribeProducts()
        {
            AddServerInfo("BaseCoin = " + Global.account.BaseCoin);

            var handler = new ApiClient.MessageHandler<AggregateTradeMessage>(AggregateTradesHandler);
            // Both coins are lower-cased for the topic: trade coin BTC and base coin USDT give
            // btcusdt@aggTrade.
            string baseCoin = Global.baseCoin.ToLower();
            string tradeCoin = Global.tradeCoin.ToLower();
            string topic = string.Format("{0}{1}@aggTrade", tradeCoin, baseCoin);
            _apiClient.ConnectToWebSocket(topic, handler, false);

            AddServerInfo(tradeCoin + baseCoin + " is registered.");
        }

        private void DoUnsubscribeProducts()
        {
            try
            {
                // On a throw the error is logged and the success line is skipped, and the
                // exception does not reach DoLogout.
                _apiClient.CloseAllSockets();
            }
            catch (Exception ex)
            {
                AddServerInfo("CloseAllSockets exeception: " + ex.Message);
                return;
            }

            AddServerInfo("All symbols are unregistered.");
        }

        public override async Task<string> DoMarketOrder(ClsOrder order)
        {
            if (order.qty == 0)
                return "";

            // Invariant formatting keeps a decimal point in quantity whatever the machine culture,
            // giving 0.5 rather than 0,5; recvWindow is 5000 ms.
            string args = FormattableString.Invariant($"symbol={order.symbol}&side={order.bs}&quantity={order.qty}&recvWindow=5000");
            args += "&type=MARKET";

            // The client order id parameter is added only outside testnet.
            if (!_testnet)
                args += "&newClientOrderId=x-BROKER_ID";

            try
            {
                var rs = await _apiClient.CallAsync<JOrder>(Binance.API.Csharp.Client.Models.Enums.ApiMethod.POST, "/fapi/v1/order", true, args);
                AddServerInfo($"[Order] {rs.status} {rs.orderId} --> Market {order.bs,-4} {order.qty}");
                return rs.orderId.ToString();
            }
            catch (Exception ex)
            {
                // Ampersands become commas in the report. The monitor and TeleString sends are
                // started without awaiting, and the empty id tells the caller nothing was placed.
                string msg = "DoMarketOrder exception: [" + args.Replace('&', ',') + "] " + ex.Message;
                AddServerInfo(msg);
                _ = Global.monitor.SendMessage(msg);
                _ = ClsUtil.TeleString(msg);
                return "";
            }
        }

        public override async Task<string> DoLimitOrder(ClsOrder order)
        {
            if (order.qty == 0)
                return "";

            string args = FormattableString.Invariant($"symbol={order.symbol}&side={order.bs}&quantity={order.qty}&recvWindow=5000");
            // GTC keeps the limit order open until filled or cancelled; unlike market orders, no
            // client order id is sent.
            args += FormattableString.Invariant($"&type=LIMIT&price={order.price}&timeInForce=GTC");

            try
            {
                var rs = await _apiClient.CallAsync<JOrder>(Binance.API.Csharp.Client.Models.Enums.ApiMethod.POST, "/fapi/v1/order", true, args);
                AddServerInfo($"[Order] {rs.status} {rs.orderId} --> Limit  {order.bs,-4} {order.qty} @{order.price}");
                return rs.orderId.ToString();
            }
            catch (Exception ex)
            {
                string msg = "DoLimitOrder exception: [" + args.Replace('&', ',') + "] " + ex.Message;
                AddServerInfo(msg);
                _ = Global.monitor.SendMessage(msg);
                _ = ClsUtil.TeleString(msg);
                return "";
            }
        }

        public override async Task DoCancelOrder(string symbol, string orderId)
        {
            string args = "symbol=" + symbol + "&orderId=" + orderId;

            try
            {
                var rs = await _apiClient.CallAsync<JOrder>(Binance.API.Csharp.Client.Models.Enums.ApiMethod.DELETE, "/fapi/v1/order", true, args);
                AddServerInfo($"[Order] {rs.status} {rs.orderId}");
            }
            catch (Exception ex)
            {
                // Cancel failures are only logged, so callers cannot tell a failed cancel from a
                // successful one.
                string msg = "DoCancelOrder exception: [" + orderId + "], " + ex.Message;
                AddServerInfo(msg);
            }
        }

        public override async Task DoCancelAllOrders(string symbol)
        {
            string args = "symbol=" + symbol;

            try
            {
                // The response body is not used.
                await _apiClient.CallAsync<JOrder>(Binance.API.Csharp.Client.Models.Enums.ApiMethod.DELETE, "/fapi/v1/allOpenOrders", true, args);
                AddServerInfo($"[Order] Cancel all open orders.");
            }
            catch (Exception ex)
            {
                string msg = "DoCancelAllOrders exception: [" + symbol + "], " + ex.Message;
                AddServerInfo(msg);
            }
        }

        public override async Task<decimal> GetPositionAmt(string symbol)
        {
            // Each call makes both account requests in apiAccount and lets their exceptions
            // propagate. The first position entry matching the symbol is returned, or 0 if none
            // matches.
            var accountInfo = await apiAccount();
            decimal pos = 0;
            foreach (JPosition position in accountInfo.positions)
            {
                if (position.symbol == symbol)
                {
                    pos = position.positionAmt;
                    break;
                }
            }
            return pos;
        }
    }
}
