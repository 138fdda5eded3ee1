/*
 * Sets up process identity and logging. GoogleCredential points the Google Cloud credential
 * variable at a key file beside the executable, before any Firestore client is built. SetIds
 * records the ids, a fresh UUID and the process id, then redirects log4net to a per-worker file.
 */
using Google.Cloud.Firestore;
using log4net.Appender;
using log4net.Config;
using log4net;

namespace calbeTia
{
    public class ClsAuth
    {
        public string workerId { get; set; }
        public string serverId { get; set; }
        public string? UUID { get; set; }
        public int processId { get; set; }

        public void GoogleCredential()
        {
            string credentialPath = AppDomain.CurrentDomain.BaseDirectory + "galroza-server.json";
            Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", credentialPath);
        }
        public void SetIds(string workerId, string serverId)
        {
            this.serverId = serverId;
            this.workerId = workerId;
            UUID = Guid.NewGuid().ToString();
            processId = System.Diagnostics.Process.GetCurrentProcess().Id;

            string logPath = "Log/calbeTia-" + workerId + ".log";
            XmlConfigurator.Configure(new FileInfo("log4net.xml"));

            // reset log file path
            RollingFileAppender app = (RollingFileAppender)LogManager.GetRepository().GetAppenders()[0];
            app.File = logPath;
            app.ActivateOptions();
            Global.Log = LogManager.GetLogger("");

            Global.AddInfo("Start log " + logPath);
            Global.AddInfo("serverId: " + this.serverId);
            Global.AddInfo("workerId: " + this.workerId);
            Global.AddInfo("UUID: " + UUID);
            Global.AddInfo($"ProcessId: {processId}");
        }
    }
}
