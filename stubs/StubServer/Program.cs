// Stand-in for the servers calbeTia talks to, in one process on loopback:
// Google Pub/Sub (gRPC on 127.0.0.1:8085), Binance USDⓈ-M futures and the CyperBot (HTTP on 127.0.0.1:8086),
// and, on this console, the galroza server: each line typed is published to clientQ,
// except "trade SYMBOL PRICE", which is a trade on the exchange. Every published message is printed.
using System.Net;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace StubServer
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            string key = builder.Configuration["key"], secret = builder.Configuration["secret"];
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(secret))
            {
                Console.WriteLine("Usage: StubServer --key APIKEY --secret SECRET");
                Environment.Exit(2);
            }
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, 8085, o => o.Protocols = HttpProtocols.Http2);
                k.Listen(IPAddress.Loopback, 8086, o => o.Protocols = HttpProtocols.Http1);
            });
            var pubsub = new ClsPubSub();
            var exchange = new ClsExchange(key, secret);
            builder.Services.AddSingleton(pubsub);
            builder.Services.AddGrpc();

            var app = builder.Build();
            app.UseWebSockets();
            app.MapGrpcService<ClsPublisher>();
            app.MapGrpcService<ClsSubscriber>();
            exchange.Map(app);
            app.MapGet("/exec", (string say) =>
            {
                Console.WriteLine("[bot] " + say);
                return "OK";
            });
            await app.StartAsync();
            Console.WriteLine("StubServer is ready: Pub/Sub on 127.0.0.1:8085, Binance and the bot on 127.0.0.1:8086.");
            Console.WriteLine("Type a command for clientQ (query all, quote 30000, stop worker-1) or trade SYMBOL PRICE.");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                if (w[0] == "trade" && w.Length == 3 && decimal.TryParse(w[2], out decimal price))
                    await exchange.Trade(w[1].ToUpperInvariant(), price);
                else
                    pubsub.Publish("projects/galroza-server/topics/clientQ", line.Trim());
            }
            await app.WaitForShutdownAsync();
        }
    }
}
