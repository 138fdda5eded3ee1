/*
 * Owns the session with the exchange broker and a watchdog loop around it. DoLogin creates a
 * Binance broker and, once it logs in, starts a five-second timer loop. Each tick runs IncTimeout,
 * which logs in again during a fixed daily window or after 20 ticks without quotes, and every 60th
 * tick sends a keep-alive. Quotes reset the broker's timeoutCount, so the count measures silence
 * on the trade stream. Order, cancel and position calls pass through to the broker, and the order
 * calls return an empty id when nothing is sent.
 */
namespace calbeTia
{
    public class ClsAgent
    {
        /// <summary>
        /// Null means logged out; IsLogin and several of the pass-through methods test it.
        /// </summary>
        protected ClsBroker _broker;

        public ClsAgent() { _broker = null; }
        public bool IsLogin { get { return (_broker != null); } }

        /// <summary>
        /// Compared against the local clock's time of day, so the daily re-login follows the
        /// machine's time zone.
        /// </summary>
        static private TimeSpan _restartTime = new TimeSpan(7, 58, 30);  // via USA closing
        /// <summary>
        /// Static, so every agent shares this guard. It lets only the first tick inside the restart
        /// window log in again, and the first tick outside the window clears it.
        /// </summary>
        static private bool _duringRestart = false;

        public async Task DoLogin(ClsAccount account)
        {
            if (_broker != null)
                return;

            if (string.IsNullOrEmpty(account.APIKey) || string.IsNullOrEmpty(account.Secret))
            {
                Global.Error("API Key must be set first.");
                return;
            }

            // proxy
            _broker = new ClsBrokerBinance(this, account, (account.Broker == "testnet"));

            bool login = await _broker.DoLogin();
            if (!login)
            {
                _broker = null;
                return;
            }

            // non-blocking
            _ = Global.agent.StartTimer();
        }

        public async Task DoLogout()
        {
            if (_broker == null)
                return;

            Global.agent.StopTimer();
            _broker.DoLogout();
            _broker = null;
        }

        public void DoKeepAlive()
        {
            _broker?.DoKeepAlive();
        }

        /// <summary>
        /// Token of the running timer loop. StartTimer stores a fresh object and loops only while
        /// this field still holds it, so StopTimer's null or a newer token ends the old loop after
        /// its current tick.
        /// </summary>
        object? _localTimer;
        /// <summary>
        /// Counts ticks modulo 60; at five seconds a tick, a keep-alive goes out every 300 seconds.
        /// </summary>
        int aliveCount = 0;
        public async Task StartTimer()
        {
            if (_localTimer == null)
            {
                Global.AddInfo("Start watching timer.");
                object timer = _localTimer = new object();

                try
                {
                    while (_localTimer == timer)  // a re-login's new loop takes over
                    {
                        await Task.Delay(5 * 1000);
                        await DoTimerTick();
                    }
                }
                catch (Exception ex)
                {
                    Global.AddInfo("Timer exception: " + ex.Message);
                }
            }
        }
        public void StopTimer()
        {
            if (_localTimer != null)
            {
                Global.AddInfo("Stop watching timer.");
                _localTimer = null;
            }
        }
        private async Task DoTimerTick()
        {
            await IncTimeout();

            aliveCount = (aliveCount + 1) % 60;
            if (aliveCount == 0)
            {
                DoKeepAlive();
            }
        }

        public async Task IncTimeout()
        {
            if (_broker == null)
                return;

            try
            {
                // Binance 會固定在美東時間早上 7:59:59 關閉 websocket，所以隔天要重新登入。
                double diff = (DateTime.Now.TimeOfDay - _restartTime).TotalSeconds;
                // The window is 6 s either side, 07:58:24 to 07:58:36 by the local clock.
                // Five-second ticks can land in it more than once, hence the _duringRestart guard.
                if (Math.Abs(diff) < 6)
                {
                    if (!_duringRestart)
                    {
                        _duringRestart = true;
                        // Re-Login
                        string msg = "RESTART and login again...";
                        Global.AddInfo(msg);

                        // DoLogout also stops the timer. The following DoLogin starts a new loop,
                        // and this one exits once its token no longer matches.
                        DoLogout();
                        await Task.Delay(2 * 1000);
                        Global.workStrategy.Start();
                        await DoLogin(Global.account);
                    }
                }
                else
                {
                    _duringRestart = false;

                    // websocket has been disconnected in Binance
                    _broker.timeoutCount++;
                    int qt = _broker.timeoutCount;
                    if (qt >= 20)  // over 100 seconds
                    {
                        _broker.timeoutCount = 0;
                        string msg = $"DISCONNECTED by over {qt * 5} seconds. Try to login again...";
                        Global.AddInfo(msg);
                        await Global.monitor.SendMessage(msg);
                        await ClsUtil.TeleString(msg);

                        DoLogout();
                        await Task.Delay(2 * 1000);
                        await DoLogin(Global.account);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so the timer loop keeps ticking.
                Global.AddInfo("IncTimeout exception: " + ex.Message);
            }
        }

        public async Task<string> DoMarketOrder(ClsOrder order)
        {
            string orderId = "";
            // An empty id means no order was sent: zero quantity, no broker, or a failure the
            // broker reported itself.
            if (order.qty != 0 && _broker != null)
            {
                orderId = await _broker.DoMarketOrder(order);
            }
            return orderId;
        }
        public async Task<string> DoLimitOrder(ClsOrder order)
        {
            string orderId = "";
            if (order.qty != 0 && _broker != null)
            {
                orderId = await _broker.DoLimitOrder(order);
            }
            return orderId;
        }
        public async Task DoCancelOrder(ClsOrder order)
        {
            // The local record is dropped before the request and stays dropped even if the cancel
            // fails.
            Global.dictOrder.TryRemove(order.orderId, out _);
            await _broker.DoCancelOrder(order.symbol, order.orderId);
        }
        public async Task DoCancelAllOrders(string symbol)
        {
            await _broker.DoCancelAllOrders(symbol);
        }
        public async Task<decimal> GetPositionAmt(string symbol)
        {
            return await _broker.GetPositionAmt(symbol);
        }
        public async Task DoSaveTradeRecord(string fileName)
        {
            if (_broker != null)
                await _broker.DoSaveTradeRecord(fileName);
        }

        public bool IsTradeCoin(string coin) { return(Global.tradeCoin == coin); }
        public bool IsWorkSymbol(string symbol)
        {
            // Assumes a four-character base coin suffix. For BTCUSDT, n is 7, the suffix USDT is
            // compared and BTC is checked as the trade coin. A symbol shorter than four characters
            // makes Substring throw.
            int n = symbol.Length;
            if (symbol.Substring(n - 4) != Global.account.BaseCoin)
                return false;

            string coin = symbol.Substring(0, n - 4);
            return IsTradeCoin(coin);
        }

    }
}
