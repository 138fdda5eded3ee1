using System;
using System.Threading.Tasks;
using Google.Api.Gax;
using Google.Cloud.PubSub.V1;
using Newtonsoft.Json;
using Google.Protobuf.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace calbeTia
{
    public class ClsMonitor
    {
        PublisherClient _publisher = null;
        DateTime _lastSend;

        public async Task loopForever()
        {
            await Task.Delay(3000);
            Global.workStrategy.InitOrderCbQueue();
            Global.AddInfo("-----------------------------------------------");
            Global.AddInfo("Worker-" + Global.auth.workerId + " is ready. Press Ctrl-C to break.");
            Global.AddInfo("version: " + Global.GetVersion());
            Global.AddInfo("-----------------------------------------------");
            Global.systemReady = true;

            _ = Global.workStrategy.StoreTime();

            _ = SendRunning();

            while (true)
            {
                await Task.Delay(1000);
                await SendAlive();
            }
        }

        public async Task SendString(string msg)
        {
            var topicName = TopicName.FromProjectTopic(Global.projectId, Global.topicServer);

            if (_publisher == null)
                _publisher = await new PublisherClientBuilder { TopicName = topicName, EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.BuildAsync();
            await _publisher.PublishAsync(msg);
        }

        public async Task Send<T>(string cmd, T data)
        {
            _lastSend = DateTime.Now;
            string msg = JsonConvert.SerializeObject(data);
            await SendString(cmd + " " + msg);
        }
        public async Task SendRunning() {
            await SendStatus("notify", "running");
        }

        public async Task SendQuoteToDisk<T>(string cmd, T data)
        {
            string qfile = "Quotes/Worker-" + Global.auth.workerId + ".quote";
            string msg = JsonConvert.SerializeObject(data);

            if (!Directory.Exists("Quotes"))
                Directory.CreateDirectory("Quotes");

            using (FileStream stream = new FileStream(qfile, FileMode.Create, FileAccess.Write))
            {
                using (var sw = new StreamWriter(stream))
                {
                    await sw.WriteLineAsync(msg);
                }
            }
        }

        public async Task SendStatus(string action, string status)
        {
            ClsPackage pkg = new ClsPackage();
            pkg.id = Global.auth.workerId;
            pkg.server = Global.auth.serverId;
            pkg.action = action;         // "notify", "quote", "eval"
            pkg.status = status;            // "running", "?"
            pkg.timestamp = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff");
            await Send("worker", pkg);
        }

        private async Task SendAlive()
        {
            DateTime deadline = _lastSend + TimeSpan.FromSeconds(60);
            if (DateTime.Now > deadline)
            {
                await SendRunning();
                Global.AddInfo("Send notify.");
            }
        }

        public async Task SendQuote(QuoteEntry qe)
        {
            ClsPackage pkg = new ClsPackage();
            pkg.id = Global.auth.workerId;
            pkg.server = Global.auth.serverId;
            pkg.action = "quote";         // "notify", "quote", "eval"
            pkg.status = "running";            // "running", "?"
            pkg.capital = 0;
            pkg.qe = qe;
            pkg.timestamp = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff");
            await SendQuoteToDisk("worker", pkg);
        }

        public async Task SendMessage(string info)
        {
            await SendString("msg [worker-" + Global.auth.workerId + "] " + info);
        }

        public void SystemExit()
        {
            Global.AddInfo("Program exits.");
            Environment.Exit(1);
        }

        public async Task RunCommand(string cmdline)
        { 
            try
            {
                if (!Global.systemReady) {
                    Global.AddInfo("Drop " + cmdline);
                    return;
                }

                string[] cmd = cmdline.Split(' ', 2);
                switch (cmd[0])
                {
                    case "stop":
                        CmdStop(cmd[1]);
                        break;
                    case "query":
                        await CmdQuery(cmd[1]);
                        break;
                    case "quote":
                        await CmdQuote(cmd[1]);
                        break;
                    case "start":
                        break;
                    case "logReq":
                        break;
                    default:
                        Global.AddInfo("Unknown command: " + cmdline);
                        break;
                }

            }
            catch (Exception ex)
            {
                Global.AddInfo("RunCommand " + cmdline + " failed. Exception: " + ex.Message);
            }
        }

        private void CmdStop(string workerId)
        {
            workerId = workerId.Trim();
            string wk = "worker-";
            if (!workerId.StartsWith(wk)) return;
            string ws = workerId.Substring(wk.Length);
            if (ws != Global.auth.workerId) return;
            Global.AddInfo("Receieve stop command.");
            Program.ProgramExit(0, "Receieve stop command.");
        }

        private async Task CmdQuery(string param)
        {
            if (param == "worker" || param == "all")
            {
                await SendRunning();
            }
        }

        private async Task CmdQuote(string sp) 
        {
            StgBase stg = Global.workStrategy;
            if (stg == null) return;

            decimal price = decimal.Parse(sp, System.Globalization.CultureInfo.InvariantCulture);
            QuoteEntry qe = new QuoteEntry();
            qe.symbol = stg.交易貨幣 + "USDT";
            qe.price = price;
            qe.timestamp = DateTime.Now.AddHours(-8);
            await stg.ExecQuote(qe);
        }
    }
}
