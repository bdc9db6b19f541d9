using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace WebServerFarmWatch.Tests
{
    // RemNotification.exe, started as "mono RemNotification.exe -INCOMINGMSGQ:.. -OUTLOGMSGQ:.. -OUTRESPMSGQ:.."
    public class AgentTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own three queue names
        /// and never reads another test's messages.
        /// </summary>
        readonly string m_strId = Guid.NewGuid().ToString("N").Substring(0, 8);

        string Req { get { return "req" + m_strId; } }
        string Resp { get { return "resp" + m_strId; } }
        string Log { get { return "log" + m_strId; } }

        MonoProcess StartAgent(string strDirectory = null)
        {
            TestHost.Queue(Resp);
            TestHost.Queue(Log);
            // Mono splits a command line as a shell does: a backslash is written twice
            MonoProcess agent = new MonoProcess("mono", string.Format(@"""{0}"" -INCOMINGMSGQ:.\\private$\\{1} -OUTLOGMSGQ:.\\private$\\{2} -OUTRESPMSGQ:.\\private$\\{3}",
                TestHost.AgentExe, Req, Log, Resp), strDirectory ?? Path.GetDirectoryName(TestHost.AgentExe));
            // Requests are sent only after the agent prints this line.
            agent.WaitForOutput("Started Listener");
            return agent;
        }

        XmlDocument Ask(string strOperation, string strPath)
        {
            TestHost.Send(Req, string.Format(@"<RequestMessage operationType=""{0}"" path=""{1}""/>", strOperation, strPath));
            return TestHost.Receive(Resp);
        }

        [Fact]
        public void StartsWithItsQueuesLogsToTheLogQueueAndStopsOnEnter()
        {
            using (MonoProcess agent = StartAgent())
            {
                TestHost.WaitFor(() => TestHost.ReceiveText(Log).Contains("Service started"), "the start on the log queue");
                // An empty line on standard input stops the agent, which must then exit with code
                // 0.
                agent.Process.StandardInput.WriteLine();
                Assert.True(agent.Process.WaitForExit(30000));
                Assert.Equal(0, agent.Process.ExitCode);
            }
            // Given only the incoming queue, the agent is expected to exit with 0 without starting
            // its listener.
            using (MonoProcess agent = new MonoProcess("mono", string.Format(@"""{0}"" -INCOMINGMSGQ:.\\private$\\x", TestHost.AgentExe), Path.GetTempPath()))
            {
                Assert.True(agent.Process.WaitForExit(30000));
                Assert.Equal(0, agent.Process.ExitCode);
                Assert.False(agent.Printed("Started Listener"));
            }
        }

        [Fact]
        public void AnswersGacInfoAndGacDumpFromTheGac()
        {
            using (StartAgent())
            {
                // a request that is not XML is logged and the next one still answered
                TestHost.Send(Req, "not xml");
                // A name that is not in the GAC gives one empty path, not an empty list.
                Assert.Equal(new[] { "" }, TestHost.Paths(Ask("GACINFO", "NoSuchAssembly.dll")));

                XmlDocument info = Ask("GACINFO", "System.Messaging.dll");
                Assert.Equal("GACINFO", info.DocumentElement.GetAttribute("type"));
                Assert.Equal(TestHost.Machine, info.DocumentElement.GetAttribute("serverName"));
                Assert.StartsWith("System.Messaging, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", TestHost.Paths(info).Single());

                List<string> dump = TestHost.Paths(Ask("gacDump", "gac"));
                Assert.Contains("System.Messaging, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", dump);
                // The dump covers the whole GAC, so it holds far more than the one assembly
                // checked above.
                Assert.True(dump.Count > 50);
            }
        }

        [Fact]
        public void CertChangesListOnlyCertificatesAddedAfterTheDump()
        {
            using (StartAgent())
            {
                List<string> before = TestHost.Paths(Ask("CertDump", "cert"));
                X509Certificate2 cert = TestHost.NewCertificate();
                // The certificate goes into the LocalMachine My store. It is removed in finally,
                // so a failed assertion leaves nothing behind.
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
                try
                {
                    XmlDocument changes = Ask("CertChanges", "cert");
                    Assert.Equal("CertChanges", changes.DocumentElement.GetAttribute("type"));
                    // Except checks that the new certificate is the only addition, and Intersect
                    // checks that nothing already in the dump is listed again.
                    Assert.Equal(new[] { cert.Thumbprint }, TestHost.Paths(changes).Except(before).ToArray());
                    Assert.Empty(TestHost.Paths(changes).Intersect(before));
                }
                finally
                {
                    store.Remove(cert);
                    store.Close();
                }
            }
        }

        [Fact]
        public void DbDumpListsDatabasesAndDbChangesOnlyNewOnes()
        {
            // The database name is unique to this test instance. It is dropped in finally, even if
            // the assertion fails.
            string strDatabase = "wsfwtest" + m_strId;
            using (StartAgent())
            {
                XmlDocument dump = Ask("DBDump", "SQLEXPRESS");
                Assert.Equal("DBDump", dump.DocumentElement.GetAttribute("type"));
                Assert.Contains("master", TestHost.Paths(dump));
                Assert.Contains("wsfw", TestHost.Paths(dump));

                TestHost.Execute("create database " + strDatabase);
                try
                {
                    XmlDocument changes = Ask("DBChanges", "SQLEXPRESS");
                    Assert.Equal(new[] { strDatabase }, TestHost.Paths(changes));
                }
                finally
                {
                    TestHost.Execute("drop database " + strDatabase);
                }
            }
        }

        [Fact]
        public void RegistryKeyChangeIsReported()
        {
            string strDirectory = TestHost.NewFolder("agent");
            string strKey = @"Software\WsfwTest" + m_strId;
            // The manifest sits in the agent's working folder and names the one key to watch.
            File.WriteAllText(Path.Combine(strDirectory, "regKeyManifest.xml"), @"<regKeys><regKey path=""HKLM\" + strKey + @""" /></regKeys>");
            // The key must exist before the agent starts, because ChangeUntilReported opens it
            // rather than creating it.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strKey))
                key.SetValue("Initial", 1);

            using (MonoProcess agent = StartAgent(strDirectory))
            {
                XmlDocument change = ChangeUntilReported(strKey);
                Assert.Equal("regkeyChanges", change.DocumentElement.GetAttribute("type"));
                // The hive and key are joined with the platform's separator: on Linux this gives
                // "HKLM/Software\WsfwTest" followed by the id.
                Assert.Equal("HKLM" + Path.DirectorySeparatorChar + strKey, TestHost.Paths(change).Single());

                agent.Process.StandardInput.WriteLine();
                Assert.True(agent.Process.WaitForExit(30000), "the registry monitor thread did not end");
            }

            // without a manifest, the four IIS keys
            Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Inetstp").Close();
            using (StartAgent(TestHost.NewFolder("agent")))
                Assert.Equal("HKLM" + Path.DirectorySeparatorChar + @"Software\Microsoft\Inetstp", TestHost.Paths(ChangeUntilReported(@"Software\Microsoft\Inetstp")).Single());
        }

        XmlDocument ChangeUntilReported(string strKey)
        {
            for (int i = 0; ; i++)
            {
                // a change made before the watch is armed is not reported: change again until one is
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(strKey, true))
                    key.SetValue("Value", i);
                try
                {
                    return TestHost.Receive(Resp, 2);
                }
                catch (TimeoutException)
                {
                    // The test gives up once about 30 changes have gone unreported.
                    Assert.True(i < 30, "no regkeyChanges response");
                }
            }
        }
    }
}
