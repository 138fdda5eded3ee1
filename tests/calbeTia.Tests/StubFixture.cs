using System.Diagnostics;
using System.Globalization;
using System.Text;
using Xunit;

namespace calbeTia.Tests
{
    // lines written to a console, kept for the tests to wait on
    public class Lines : TextWriter
    {
        private readonly List<string> _lines = new();
        public override Encoding Encoding => Encoding.UTF8;
        public override void WriteLine(string value) { lock (_lines) _lines.Add(value ?? ""); }
        public int Count { get { lock (_lines) return _lines.Count; } }

        public string WaitFor(string text, int from = 0)
        {
            string found = null;
            StubFixture.WaitFor(() => { lock (_lines) found = _lines.Skip(from).FirstOrDefault(l => l.Contains(text)); return found != null; }, "a line with " + text);
            return found;
        }
    }

    // the StubServer process, and worker 1 started in this process as Program starts it, on a machine whose numbers have a decimal comma
    public class StubFixture : IDisposable
    {
        public readonly string Data = TestData.Make();
        public readonly Lines Stub = new(), Console = new();
        private readonly Process _stub;
        private static readonly string Root = FindRoot(AppContext.BaseDirectory);
        private static readonly string BinPath = Path.GetRelativePath(Path.Combine(Root, "tests", "calbeTia.Tests"), AppContext.BaseDirectory);

        public StubFixture()
        {
            TestData.Write(Data, "StgPool/2", TestData.Worker("demo"));
            TestData.Write(Data, "StgPool/3", TestData.Worker("nokey"));
            TestData.Write(Data, "Account/nokey", new { APIKey = "", Secret = "" });
            Environment.SetEnvironmentVariable("FIRESTORE_DATA", Data);
            Environment.SetEnvironmentVariable("PUBSUB_EMULATOR_HOST", "127.0.0.1:8085");
            Environment.SetEnvironmentVariable("BINANCE_API_URL", "http://127.0.0.1:8086");
            Environment.SetEnvironmentVariable("BINANCE_STREAM_URL", "ws://127.0.0.1:8086/ws/");
            Environment.SetEnvironmentVariable("CYPERBOT_URL", "http://127.0.0.1:8086");
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");

            _stub = Start(Path.Combine(Root, "stubs", "StubServer", BinPath, "StubServer.dll"), Stub, "--key", TestData.Key, "--secret", TestData.Secret);
            Stub.WaitFor("StubServer is ready");
            System.Console.SetOut(Console);
            _ = Task.Run(() => Program.Main(new[] { "1", "server1" }));
            WaitFor(() => Global.systemReady, "worker 1 ready");
        }

        public void Dispose() => _stub.Kill(true);

        private static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "calbeTia.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir));

        private static Process Start(string dll, Lines output, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.ArgumentList.Add(dll);
            foreach (string a in args) psi.ArgumentList.Add(a);
            psi.WorkingDirectory = Directory.CreateTempSubdirectory("calbeTia-run-").FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "log4net.xml"), Path.Combine(psi.WorkingDirectory, "log4net.xml"));
            Process p = Process.Start(psi);
            p.OutputDataReceived += (_, e) => { if (e.Data != null) output.WriteLine(e.Data); };
            p.BeginOutputReadLine();
            return p;
        }

        // the worker as a program process, with the same settings and Firestore folder
        public Process StartWorker(Lines output, params string[] args) => Start(Path.Combine(Root, "src", "calbeTia", BinPath, "calbeTia.dll"), output, args);

        // a line typed on the StubServer's console
        public void Type(string line) => _stub.StandardInput.WriteLine(line);

        // worker 1's strategy with every item enabled and 空手
        public StgBase Reset(string 模式 = "做多")
        {
            StgBase stg = Global.workStrategy;
            stg.模式 = 模式;
            foreach (var item in stg.子策略)
            {
                item.啟動 = true;
                item.狀態 = enum狀態.空手;
                item.部位 = 0;
            }
            return stg;
        }

        public static void WaitFor(Func<bool> done, string what, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < until)
                Thread.Sleep(50);
            Assert.True(done(), "Waited in vain for " + what);
        }
    }

    [CollectionDefinition("worker")]
    public class WorkerCollection : ICollectionFixture<StubFixture> { }
}
