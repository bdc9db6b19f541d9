using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Threading;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebServerFarmWatch.Tests
{
    // Runs the two programs as their users do (mono, mono-service) against the stand-ins, and waits on results.
    static class TestHost
    {
        public const string DBCONNECTSTRING = "Data Source=localhost;Initial Catalog=wsfw;User ID=wsfw;Password=wsfw";
        public static readonly string Machine = Environment.MachineName;
        /// <summary>
        /// This climbs five levels from bin/&lt;configuration&gt;/net48 of the test project up to
        /// the repository root.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        /// <summary>
        /// This is the configuration folder, such as Debug, so both programs are taken from the
        /// same build.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        public static readonly string AgentExe = Path.Combine(Root, "RemNotification/bin", Configuration, "net48/RemNotification.exe");
        public static readonly string ServiceExe = Path.Combine(Root, "WebServerFarmWatchSvc/bin", Configuration, "net48/WebServerFarmWatchSvc.exe");
        // one queue root and one registry store for the whole run; the programs get them through their environment
        public static readonly string QueueRoot = NewFolder("msmq");
        public static readonly string RegistryRoot = NewFolder("registry");

        /// <summary>
        /// Static field initialisers run first, so both folders exist before they are published.
        /// Child processes inherit the variables because ProcessStartInfo starts from this
        /// process's environment.
        /// </summary>
        static TestHost()
        {
            Environment.SetEnvironmentVariable("MSMQ_ROOT", QueueRoot);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryRoot);
        }

        public static string NewFolder(string strName)
        {
            string strPath = Path.Combine(Path.GetTempPath(), "wsfw-" + strName + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(strPath);
            return strPath;
        }

        /// <summary>
        /// The condition is checked before any sleep. A false result after nSeconds throws, and
        /// polling runs every 100 ms.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string strWhat, int nSeconds = 60)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > nSeconds)
                    throw new TimeoutException("Timed out waiting for " + strWhat);
                Thread.Sleep(100);
            }
        }

        public static MessageQueue Queue(string strName)
        {
            string strPath = @".\private$\" + strName;
            if (!MessageQueue.Exists(strPath))
                MessageQueue.Create(strPath);
            return new MessageQueue(strPath);
        }

        public static void Send(string strQueue, string strBody, string strLabel = "Request Message")
        {
            // Tests send responses with the label ResponseMsg and requests with the default label.
            Message message = new Message(strBody, new ActiveXMessageFormatter());
            message.Label = strLabel;
            Queue(strQueue).Send(message);
        }

        static readonly Dictionary<string, BlockingCollection<string>> s_Received = new Dictionary<string, BlockingCollection<string>>();

        // the next message of a queue: from the first call on, the queue is received from without a break
        public static string ReceiveText(string strQueue, int nSeconds = 60)
        {
            BlockingCollection<string> received;
            lock (s_Received)
            {
                if (!s_Received.TryGetValue(strQueue, out received))
                {
                    received = s_Received[strQueue] = new BlockingCollection<string>();
                    MessageQueue queue = Queue(strQueue);
                    // Bodies are expected to be strings, as Send writes them.
                    queue.ReceiveCompleted += (sender, e) => { received.Add((string)e.Message.Body); queue.BeginReceive(); };
                    queue.BeginReceive();
                }
            }
            string strBody;
            if (!received.TryTake(out strBody, nSeconds * 1000))
                throw new TimeoutException("No message on " + strQueue);
            return strBody;
        }

        public static XmlDocument Receive(string strQueue, int nSeconds = 60)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(ReceiveText(strQueue, nSeconds));
            return doc;
        }

        public static List<string> Paths(XmlDocument output)
        {
            return output.SelectNodes("/output/object/@path").Cast<XmlNode>().Select(n => n.Value).ToList();
        }

        public static List<string> Query(string strSql, string strConnection = DBCONNECTSTRING)
        {
            List<string> rows = new List<string>();
            using (SqlConnection conn = new SqlConnection(strConnection))
            using (SqlCommand cmd = new SqlCommand(strSql, conn))
            {
                conn.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                    while (dr.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, dr.FieldCount).Select(i => dr.GetValue(i).ToString())));
            }
            return rows;
        }

        public static void Execute(string strSql, string strConnection = DBCONNECTSTRING)
        {
            using (SqlConnection conn = new SqlConnection(strConnection))
            using (SqlCommand cmd = new SqlCommand(strSql, conn))
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public static System.Security.Cryptography.X509Certificates.X509Certificate2 NewCertificate()
        {
            string strFolder = NewFolder("cert");
            // -nodes writes the key without a passphrase. The certificate lasts one day.
            Assert.Equal(0, Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 1 -subj /CN=wsfwtest", strFolder));
            // Only cert.pem is loaded, so this certificate carries no private key.
            return new System.Security.Cryptography.X509Certificates.X509Certificate2(Path.Combine(strFolder, "cert.pem"));
        }

        public static int Run(string strFile, string strArgs, string strDirectory)
        {
            using (Process p = Process.Start(new ProcessStartInfo(strFile, strArgs) { WorkingDirectory = strDirectory, UseShellExecute = false }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }

    // a program started under mono, its output collected line by line
    public class MonoProcess : IDisposable
    {
        readonly Process m_Process;
        readonly List<string> m_Lines = new List<string>();

        public MonoProcess(string strProgram, string strArgs, string strDirectory, IDictionary<string, string> environment = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(strProgram, strArgs)
            {
                WorkingDirectory = strDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // These entries override inherited variables; null keeps the inherited environment
            // unchanged.
            foreach (KeyValuePair<string, string> variable in environment ?? new Dictionary<string, string>())
                info.EnvironmentVariables[variable.Key] = variable.Value;
            m_Process = new Process { StartInfo = info };
            // Both streams go into one list in arrival order. Handlers run on other threads, hence
            // the lock; a null Data marks the end of a stream.
            m_Process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (m_Lines) m_Lines.Add(e.Data); };
            m_Process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (m_Lines) m_Lines.Add(e.Data); };
            m_Process.Start();
            m_Process.BeginOutputReadLine();
            m_Process.BeginErrorReadLine();
        }

        public Process Process { get { return m_Process; } }

        public bool Printed(string strText)
        {
            lock (m_Lines)
                return m_Lines.Any(l => l.Contains(strText));
        }

        public void WaitForOutput(string strText, int nSeconds = 60)
        {
            // Waiting stops early if the process has exited; the assert then shows all output
            // collected.
            TestHost.WaitFor(() => Printed(strText) || m_Process.HasExited, "'" + strText + "'", nSeconds);
            Assert.True(Printed(strText), "Expected '" + strText + "' in:\n" + string.Join("\n", m_Lines));
        }

        public void Dispose()
        {
            // Kill gives the process no chance to shut down cleanly. WaitForExit makes sure it is
            // gone before the fixture continues.
            if (!m_Process.HasExited)
                m_Process.Kill();
            m_Process.WaitForExit();
        }
    }
}
