using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Newtonsoft.Json;

using Google.Apis.Auth.OAuth2;
using Google.Cloud.Firestore;
using Google.Cloud.PubSub.V1;
using Grpc.Auth;
using Grpc.Core;
using Google.Api.Gax.ResourceNames;
using Google.Apis.Util;
using System.Threading.Channels;
using System.Security.Cryptography;

namespace calbeTia
{
    public class Program
    {
        static bool _exiting = false;
        static void Usage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("  calbeTia.exe workerId serverId");
            Environment.Exit(-1);
        }

        static public async Task Main(string[] args)
        {

            try
            {
                Console.CancelKeyPress += new ConsoleCancelEventHandler(Console_CancelKeyPress);

                if (args.Length != 2) Usage();

                Global.auth.GoogleCredential();
                Global.auth.SetIds(args[0], args[1]);

                Global.firestore.Initialize();
                await Global.firestore.LoadWorkerData(Global.auth.workerId);

                Global.workStrategy.啟動時間 = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                Global.workStrategy.Start();

                await Global.agent.DoLogin(Global.account);
                await Global.channel.Listen();

                // worker loop
                await Global.monitor.loopForever();
            }
            catch (Exception ex) {
                Console.WriteLine("Exception: " + ex.Message);
            }
        }

        static private void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e) {
            ProgramExit(0, "User Ctrl-C is pressed.");
        }

        static public async Task DoStopping(string msg)
        {
            string msg2 = "## STOP ## " + msg;
            Global.AddInfo(msg2);
            _ = Global.monitor.SendMessage(msg2);
            if (Global.workStrategy != null)
                await Global.workStrategy.DoStopStrategy();
            await Global.agent.DoLogout();
            await Global.channel.RemoveSubscription();
            await Global.monitor.SendStatus("notify", "stop");
        }

        static public void ProgramExit(int code, string msg) {
            if (_exiting) return;
            _exiting = true;
            Global.systemReady = false;
            DoStopping(msg).Wait();
            Global.AddInfo("Stop Service.");
            Environment.Exit(code);
        }
    }
}
