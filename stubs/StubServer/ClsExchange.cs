// Stand-in for Binance USDⓈ-M futures: the REST endpoints and websocket streams calbeTia uses.
// It keeps a USDT wallet and, per symbol, leverage, margin type, position amount and entry price;
// MARKET orders fill at the last trade price. API key and signatures are checked against --key/--secret,
// and, as on Binance, a parameter given twice or a number not written with a decimal point is refused.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StubServer
{
    public class ClsExchange
    {
        public class ClsPosition
        {
            public string symbol { get; set; }
            public bool isolated { get; set; }
            public int leverage { get; set; } = 20;
            public string positionSide { get; set; } = "BOTH";
            public decimal positionAmt { get; set; }
            public decimal entryPrice { get; set; }
            public decimal unrealizedProfit { get; set; }
        }

        private readonly string _key;
        private readonly byte[] _secret;
        private readonly object _lock = new();
        private decimal _wallet = 10000;
        private long _nextId = 0;
        private readonly Dictionary<string, ClsPosition> _positions = new[] { "BTCUSDT", "ETHUSDT", "BNBUSDT" }
            .ToDictionary(s => s, s => new ClsPosition { symbol = s });
        private readonly ConcurrentDictionary<string, decimal> _lastPrice = new();
        private readonly ConcurrentDictionary<WebSocket, string> _streams = new();
        private readonly ConcurrentDictionary<string, bool> _listenKeys = new();
        private readonly SemaphoreSlim _sending = new(1);

        public ClsExchange(string key, string secret)
        {
            _key = key;
            _secret = Encoding.UTF8.GetBytes(secret);
        }

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        private static IResult Error(int status, int code, string msg) => Results.Json(new { code, msg }, statusCode: status);

        // each REST call: the API key, and the signature of a signed call, before the answer
        private IResult Call(HttpRequest req, bool signed, Func<IQueryCollection, IResult> answer)
        {
            if (req.Headers["X-MBX-APIKEY"] != _key)
                return Error(401, -2015, "Invalid API-key, IP, or permissions for action.");
            if (signed)
            {
                string query = req.QueryString.Value?.TrimStart('?') ?? "";
                int i = query.LastIndexOf("&signature=");
                string expect = i < 0 ? null : Convert.ToHexStringLower(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(query[..i])));
                if (expect == null || expect != query[(i + 11)..] || !req.Query.ContainsKey("timestamp"))
                    return Error(400, -1022, "Signature for this request is not valid.");
            }
            if (req.Query.Any(p => p.Value.Count > 1))
                return Error(400, -1101, "Duplicate values for a parameter detected.");
            lock (_lock)
                return answer(req.Query);
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/fapi/v1/time", () => new { serverTime = Now });
            app.MapGet("/fapi/v1/ping", () => new { });
            app.MapGet("/fapi/v2/account", (HttpRequest req) => Call(req, true, q => Results.Json(Account())));
            app.MapGet("/fapi/v1/positionSide/dual", (HttpRequest req) => Call(req, true, q => Results.Json(new { dualSidePosition = false })));
            app.MapPost("/fapi/v1/leverage", (HttpRequest req) => Call(req, true, q =>
            {
                if (!_positions.TryGetValue(q["symbol"], out var pos)) return Error(400, -1121, "Invalid symbol.");
                pos.leverage = int.Parse(q["leverage"]);
                return Results.Json(new { pos.symbol, pos.leverage });
            }));
            app.MapPost("/fapi/v1/marginType", (HttpRequest req) => Call(req, true, q =>
            {
                if (!_positions.TryGetValue(q["symbol"], out var pos)) return Error(400, -1121, "Invalid symbol.");
                bool isolated = q["marginType"] == "ISOLATED";
                if (pos.isolated == isolated) return Error(400, -4046, "No need to change margin type.");
                pos.isolated = isolated;
                return Results.Json(new { code = 200, msg = "success" });
            }));
            app.MapPost("/fapi/v1/order", async (HttpRequest req) =>
            {
                IResult answer = Call(req, true, Order);
                await Task.Delay(200);   // the fill on the user data streams first, then the answer, as Binance may
                return answer;
            });
            app.MapDelete("/fapi/v1/allOpenOrders", (HttpRequest req) => Call(req, true,
                q => Results.Json(new { code = 200, msg = "The operation of cancel all open order is done." })));
            app.MapPost("/fapi/v1/listenKey", (HttpRequest req) => Call(req, false, q =>
            {
                string listenKey = Guid.NewGuid().ToString("N");
                _listenKeys[listenKey] = true;
                return Results.Json(new { listenKey });
            }));
            app.MapPut("/fapi/v1/listenKey", (HttpRequest req) => Call(req, false, q => Results.Json(new { })));
            app.Map("/ws/{stream}", async (HttpContext ctx, string stream) =>
            {
                if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
                using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
                _streams[ws] = stream;
                var buffer = new byte[1024];
                try
                {
                    while (ws.State == WebSocketState.Open && (await ws.ReceiveAsync(buffer, ctx.RequestAborted)).MessageType != WebSocketMessageType.Close) { }
                }
                catch (Exception) { }
                _streams.TryRemove(ws, out _);
            });
        }

        private object Account()
        {
            foreach (var pos in _positions.Values)
                pos.unrealizedProfit = pos.positionAmt * (_lastPrice.GetValueOrDefault(pos.symbol, pos.entryPrice) - pos.entryPrice);
            decimal unrealized = _positions.Values.Sum(p => p.unrealizedProfit);
            decimal margin = _positions.Values.Sum(p => Math.Abs(p.positionAmt) * p.entryPrice / p.leverage);
            var usdt = new { asset = "USDT", walletBalance = _wallet, unrealizedProfit = unrealized, availableBalance = _wallet + unrealized - margin };
            return new
            {
                totalWalletBalance = _wallet, totalUnrealizedProfit = unrealized, usdt.availableBalance,
                canTrade = true, canWithdraw = true, canDeposit = true,
                assets = new[] { usdt }, positions = _positions.Values
            };
        }

        private IResult Order(IQueryCollection q)
        {
            string symbol = q["symbol"], side = q["side"];
            if (q["type"] != "MARKET") return Error(400, -1116, "Invalid orderType.");
            if (!_positions.TryGetValue(symbol, out var pos)) return Error(400, -1121, "Invalid symbol.");
            if (!_lastPrice.TryGetValue(symbol, out decimal price)) return Error(400, -2010, "No trade price for " + symbol + " yet.");
            if (!decimal.TryParse(q["quantity"], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal qty))
                return Error(400, -1100, "Illegal characters found in parameter 'quantity'.");
            decimal amt = (side == "BUY") ? qty : -qty;

            if (pos.positionAmt == 0 || Math.Sign(pos.positionAmt) == Math.Sign(amt))
                pos.entryPrice = (pos.entryPrice * Math.Abs(pos.positionAmt) + price * qty) / (Math.Abs(pos.positionAmt) + qty);
            else
            {
                decimal closed = Math.Min(Math.Abs(pos.positionAmt), qty);
                _wallet += closed * (price - pos.entryPrice) * Math.Sign(pos.positionAmt);
                if (qty > Math.Abs(pos.positionAmt)) pos.entryPrice = price;
            }
            pos.positionAmt += amt;
            if (pos.positionAmt == 0) pos.entryPrice = 0;

            long orderId = Interlocked.Increment(ref _nextId);
            string clientOrderId = q["newClientOrderId"].FirstOrDefault() ?? "stub-" + orderId;
            var update = new Dictionary<string, object>
            {
                ["e"] = "ORDER_TRADE_UPDATE", ["E"] = Now, ["T"] = Now,
                ["o"] = new Dictionary<string, object> { ["s"] = symbol, ["c"] = clientOrderId, ["S"] = side, ["o"] = "MARKET",
                    ["q"] = qty, ["ap"] = price, ["X"] = "FILLED", ["x"] = "TRADE", ["i"] = orderId, ["l"] = qty, ["z"] = qty, ["L"] = price }
            };
            _ = Send(s => _listenKeys.ContainsKey(s), update);
            return Results.Json(new { orderId, clientOrderId, symbol, side, type = "MARKET", origQty = qty, status = "NEW", positionSide = "BOTH" });
        }

        public async Task Trade(string symbol, decimal price)
        {
            _lastPrice[symbol] = price;
            string stream = symbol.ToLowerInvariant() + "@aggTrade";
            long id = Interlocked.Increment(ref _nextId);
            await Send(s => s == stream, new Dictionary<string, object> { ["e"] = "aggTrade", ["E"] = Now, ["s"] = symbol, ["a"] = id,
                ["p"] = price.ToString(CultureInfo.InvariantCulture), ["q"] = "1", ["T"] = Now, ["m"] = false });
        }

        private async Task Send(Func<string, bool> toStream, object msg)
        {
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(msg);
            await _sending.WaitAsync();
            try
            {
                foreach (var (ws, stream) in _streams)
                {
                    if (!toStream(stream)) continue;
                    try { await ws.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None); }
                    catch (Exception) { }
                }
            }
            finally { _sending.Release(); }
        }
    }
}
