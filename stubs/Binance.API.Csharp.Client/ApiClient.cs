// Stand-in for the Binance.API.Csharp.Client library, which is not served here.
// Only the members that calbeTia calls: REST calls with the X-MBX-APIKEY header and HMAC-SHA256
// signatures, websocket streams read with ClientWebSocket, messages parsed with Newtonsoft.Json.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Binance.API.Csharp.Client.Domain.Interfaces;
using Binance.API.Csharp.Client.Models.Enums;
using Binance.API.Csharp.Client.Models.WebSocket;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Binance.API.Csharp.Client.Models.Enums
{
    public enum ApiMethod { GET, POST, PUT, DELETE }
}

namespace Binance.API.Csharp.Client.Models.WebSocket
{
    public class AggregateTradeMessage
    {
        [JsonProperty("s")] public string Symbol { get; set; }
        [JsonProperty("p")] public decimal Price { get; set; }
        [JsonProperty("T")] public long TradeTime { get; set; }
    }

    // the "o" object of an ORDER_TRADE_UPDATE event; "x" and "L" are named so that they don't
    // fall on "X" and "l", as Json.NET matches a name without its own property case-insensitively
    public class OrderUpdatedMessage
    {
        [JsonProperty("i")] public long OrderId { get; set; }
        [JsonProperty("X")] public string Status { get; set; }
        [JsonProperty("x")] public string ExecutionType { get; set; }
        [JsonProperty("l")] public decimal LastFilledQuantity { get; set; }
        [JsonProperty("L")] public decimal LastFilledPrice { get; set; }
        [JsonProperty("ap")] public decimal AveragePrice { get; set; }
    }
}

namespace Binance.API.Csharp.Client.Domain.Interfaces
{
    public interface IApiClient
    {
        Task<T> CallAsync<T>(ApiMethod method, string endpoint, bool isSigned = false, string parameters = null);
        void ConnectToWebSocket<T>(string parameters, ApiClient.MessageHandler<T> messageHandler, bool useCustomParser = false);
    }
}

namespace Binance.API.Csharp.Client
{
    public class ApiClient : IApiClient
    {
        public delegate void MessageHandler<T>(T messageData);

        private readonly string _apiUrl;
        private readonly string _streamUrl;
        private readonly byte[] _secret;
        private readonly HttpClient _http = new HttpClient();
        private readonly List<ClientWebSocket> _sockets = new();

        public ApiClient(string apiKey, string apiSecret, string apiUrl, string webSocketEndpoint, bool addDefaultHeaders = true)
        {
            _apiUrl = apiUrl;
            _streamUrl = webSocketEndpoint;
            _secret = Encoding.UTF8.GetBytes(apiSecret);
            if (addDefaultHeaders)
                _http.DefaultRequestHeaders.Add("X-MBX-APIKEY", apiKey);
        }

        public async Task<T> CallAsync<T>(ApiMethod method, string endpoint, bool isSigned = false, string parameters = null)
        {
            string query = parameters ?? "";
            if (isSigned)
            {
                query += (query == "" ? "" : "&") + "timestamp=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                query += "&signature=" + Convert.ToHexStringLower(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(query)));
            }
            string url = _apiUrl + endpoint + (query == "" ? "" : "?" + query);
            using var request = new HttpRequestMessage(new HttpMethod(method.ToString()), url);
            using var response = await _http.SendAsync(request);
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new Exception($"{(int)response.StatusCode} {body}");
            return JsonConvert.DeserializeObject<T>(body);
        }

        public Task KeepAlive() => CallAsync<JObject>(ApiMethod.GET, "/fapi/v1/ping");

        public void ConnectToWebSocket<T>(string parameters, MessageHandler<T> messageHandler, bool useCustomParser = false)
        {
            var socket = new ClientWebSocket();
            lock (_sockets) _sockets.Add(socket);
            socket.ConnectAsync(new Uri(_streamUrl + parameters), CancellationToken.None).Wait();
            _ = Task.Run(async () =>
            {
                var buffer = new byte[8192];
                var text = new StringBuilder();
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult r;
                    try { r = await socket.ReceiveAsync(buffer, CancellationToken.None); }
                    catch (Exception) { break; }
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                    if (!r.EndOfMessage) continue;
                    messageHandler(JsonConvert.DeserializeObject<T>(text.ToString()));
                    text.Clear();
                }
            });
        }

        public void CloseAllSockets()
        {
            lock (_sockets)
            {
                foreach (var socket in _sockets)
                    socket.Abort();
                _sockets.Clear();
            }
        }
    }

    public class BinanceClient
    {
        private readonly IApiClient _apiClient;

        public BinanceClient(IApiClient apiClient, bool loadTradingRules = true)
        {
            _apiClient = apiClient;
        }

        // the user data stream: each ORDER_TRADE_UPDATE's "o" object goes to ordersHandler
        public async Task<string> ListenUserDataEndpoint(ApiClient.MessageHandler<JObject> accountHandler,
            ApiClient.MessageHandler<OrderUpdatedMessage> ordersHandler, ApiClient.MessageHandler<JObject> tradesHandler)
        {
            var result = await _apiClient.CallAsync<JObject>(ApiMethod.POST, "/fapi/v1/listenKey");
            string listenKey = (string)result["listenKey"];
            _apiClient.ConnectToWebSocket<JObject>(listenKey, msg =>
            {
                if ((string)msg["e"] == "ORDER_TRADE_UPDATE")
                    ordersHandler(msg["o"].ToObject<OrderUpdatedMessage>());
            });
            return listenKey;
        }

        public Task KeepAliveUserStream(string listenKey)
        {
            return _apiClient.CallAsync<JObject>(ApiMethod.PUT, "/fapi/v1/listenKey", false, "listenKey=" + listenKey);
        }
    }
}
