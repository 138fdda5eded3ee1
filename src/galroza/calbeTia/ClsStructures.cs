/*
 * Defines the data shapes used with the exchange. Newtonsoft.Json fills the J classes from REST
 * responses by their JsonProperty names, while ClsOrder and QuoteEntry carry orders and trade
 * prices between the agent, broker and strategy.
 */
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.ComponentModel;

namespace calbeTia
{
    // struct for binance
    public class JServerInfo
    {
        [JsonProperty("serverTime")]
        public long ServerTime { get; set; }
    }

    public class JAccountInfo
    {
        /// <summary>
        /// Not read from the account response; apiAccount fills it from the position-mode request.
        /// </summary>
        public bool dualSide;
        [JsonProperty("totalWalletBalance")]
        public decimal totalWalletBalance { get; set; }
        [JsonProperty("totalUnrealizedProfit")]
        public decimal totalUnrealizedProfit { get; set; }
        [JsonProperty("availableBalance")]
        public decimal availableBalance { get; set; }
        [JsonProperty("canTrade")]
        public bool canTrade { get; set; }
        [JsonProperty("canWithdraw")]
        public bool canWithdraw { get; set; }
        [JsonProperty("canDeposit")]
        public bool canDeposit { get; set; }
        [JsonProperty("assets")]
        public IEnumerable<JAsset> assets { get; set; }
        [JsonProperty("positions")]
        public IEnumerable<JPosition> positions { get; set; }
    }

    public class JAsset
    {
        [JsonProperty("asset")]
        public string asset { get; set; }

        [JsonProperty("walletBalance")]
        public decimal walletBalance { get; set; }

        [JsonProperty("unrealizedProfit")]
        public decimal unrealizedProfit { get; set; }

        [JsonProperty("availableBalance")]
        public decimal availableBalance { get; set; }
    }

    public class JPosition
    {
        [JsonProperty("symbol")]
        public string? symbol { get; set; }
        [JsonProperty("isolated")]
        public bool isolated { get; set; }

        [JsonProperty("leverage")]
        public int leverage { get; set; }

        [JsonProperty("positionSide")]
        public string positionSide { get; set; }

        [JsonProperty("positionAmt")]
        public decimal positionAmt { get; set; }

        [JsonProperty("entryPrice")]
        public decimal entryPrice { get; set; }

        [JsonProperty("unrealizedProfit")]
        public decimal unrealizedProfit { get; set; }

        [JsonProperty("maintMargin")]
        public decimal maintMargin { get; set; }

        [JsonProperty("isolatedWallet")]
        public decimal isolatedWallet { get; set; }

        /// <summary>
        /// Reported only for an isolated, open position with a non-zero isolated wallet, otherwise
        /// "--". Example: isolatedWallet 100 and unrealizedProfit -20 give a margin balance of 80,
        /// and maintMargin 4 then gives 4/80, shown as 5.0%. A margin balance of zero or less
        /// returns 0% instead of dividing by it.
        /// </summary>
        public string CalcMarginRatio()
        {
            if (isolated && (positionAmt != 0) && (isolatedWallet != 0))
            {
                decimal marginBalance = isolatedWallet + unrealizedProfit;
                if (marginBalance <= 0)
                    return "0%";
                return (maintMargin / marginBalance).ToString("0.0%");
            }
            return "--";
        }
    }

    public class JOrder
    {
        [JsonProperty("clientOrderId")]
        public string clientOrderId { get; set; }

        /// <summary>
        /// Numeric here; the broker returns it as a string for ClsOrder.orderId and for cancel
        /// requests.
        /// </summary>
        [JsonProperty("orderId")]
        public long orderId { get; set; }

        [JsonProperty("status")]
        public string status { get; set; }

        [JsonProperty("positionSide")]
        public string positionSide { get; set; }
    }

    public class JLeverage
    {
        [JsonProperty("symbol")]
        public string symbol { get; set; }

        [JsonProperty("leverage")]
        public int leverage { get; set; }
    }

    public class JMarginTypeResult
    {
        [JsonProperty("code")]
        public int code { get; set; }

        [JsonProperty("msg")]
        public string msg { get; set; }
    }

    public class JPositionMode
    {
        [JsonProperty("dualSidePosition")]
        public bool dualSidePosition { get; set; }
    }

    public class JTradeRecord
    {
        /// <summary>
        /// Browsable(false) hides these raw fields from components that honour BrowsableAttribute,
        /// such as property grids, and datetime shows the time in readable form instead.
        /// </summary>
        [JsonProperty("time")]
        [Browsable(false)]
        public long timeStamp { get; set; }
        /// <summary>
        /// Formats ClsUtil's conversion of timeStamp as yyyy/MM/dd HH:mm:ss.
        /// </summary>
        public string datetime { get { return ClsUtil.TimestampToDateTime(timeStamp).ToString("yyyy/MM/dd HH:mm:ss"); } }

        [JsonProperty("id")]
        [Browsable(false)]
        public long id { get; set; }
        [JsonProperty("orderId")]
        [Browsable(false)]
        public long orderId { get; set; }
        [JsonProperty("symbol")]
        public string symbol { get; set; }
        [JsonProperty("price")]
        public decimal price { get; set; }
        [JsonProperty("qty")]
        public decimal qty { get; set; }
        [JsonProperty("quoteQty")]
        public decimal quoteQty { get; set; }
        [JsonProperty("side")]
        public string side { get; set; }
        [JsonProperty("positionSide")]
        public string positionSide { get; set; }
        [JsonProperty("commission")]
        public decimal commission { get; set; }
        [JsonProperty("commissionAsset")]
        public string commissionAsset { get; set; }
        [JsonProperty("buyer")]
        public bool buyer { get; set; }
        [JsonProperty("maker")]
        public bool maker { get; set; }
        [JsonProperty("realizedPnl")]
        public decimal realizedPnl { get; set; }
    }

    /// <summary>
    /// Order request filled by callers. bs is sent as the side parameter and price is used only by
    /// limit orders. orderId holds the exchange id as a string and is the Global.dictOrder key
    /// removed on cancel.
    /// </summary>
    public class ClsOrder
    {
        public string symbol;
        public string bs;
        public decimal qty;
        public decimal price;
        public string orderId;
    }

    /// <summary>
    /// One trade price, built from an aggregate-trade message and passed to the strategy's DoQuote.
    /// </summary>
    public class QuoteEntry
    {
        public DateTime timestamp;
        public string symbol;
        public decimal price;
    }
}
