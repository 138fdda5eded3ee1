/*
 * Base broker whose virtual methods do nothing or return neutral values (true, empty id, zero
 * position), and ClsBrokerBinance overrides them. 執行報價 is where quotes enter the strategy, and it
 * also feeds ClsAgent's watchdog by zeroing timeoutCount.
 */
namespace calbeTia
{
    public class ClsBroker
    {
        protected ClsAgent _agent;
        protected ClsAccount _account;
        /// <summary>
        /// ClsAgent.IncTimeout increments this each tick and every quote zeroes it here; 20 ticks
        /// without a quote trigger a re-login.
        /// </summary>
        public int timeoutCount;
        private object _lock執行報價 = new();
        private bool _quoteExecuting = false;

        public ClsBroker(ClsAgent agent, ClsAccount account)
        {
            _agent = agent; _account = account;
            timeoutCount = 0;
        }

        public virtual async Task<bool> DoLogin()
        {
            return true;
        }
        public virtual void DoLogout()
        {
        }
        public virtual void DoKeepAlive()
        {
        }

        public virtual void 執行報價(QuoteEntry qe)
        {
            timeoutCount = 0;
            try {
                // A quote that finds the flag set skips DoQuote instead of waiting on the lock, so
                // quotes are dropped rather than queued while the strategy is busy.
                if (! _quoteExecuting)
                {
                    _quoteExecuting = true;
                    lock (_lock執行報價)
                    {
                        Global.workStrategy.DoQuote(qe);
                    }
                }
            } finally { _quoteExecuting = false; }
        }

        public virtual async Task<string> DoMarketOrder(ClsOrder order)
        {
            return "";
        }
        public virtual async Task<string> DoLimitOrder(ClsOrder order)
        {
            return "";
        }
        public virtual async Task DoCancelOrder(string symbol, string orderId)
        {
        }
        public virtual async Task DoCancelAllOrders(string symbol)
        {
        }
        public virtual async Task<decimal> GetPositionAmt(string symbol)
        {
            return 0;
        }
        public virtual async Task DoSaveTradeRecord(string fileName)
        {
        }
    }
}
