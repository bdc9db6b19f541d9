using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace WebServerFarmWatch.Tests
{
    // WebServerFarmWatchSvc.exe under mono-service in a working folder laid out by stubs/layout.sh, watching this
    // machine and a second server "web2" (whose Windows folders the Web Deploy stand-in serves from web2/)
    public class ServiceFixture : IDisposable
    {
        public readonly string Dir = TestHost.NewFolder("svc");
        public readonly string GacPrefix = TestHost.NewFolder("gac");
        public readonly MonoProcess Service;
        public readonly X509Certificate2 Certificate = TestHost.NewCertificate();

        public ServiceFixture() : this(true)
        {
        }

        protected ServiceFixture(bool bDoDBWatch)
        {
            TestHost.Queue("wsfwlog");
            Dictionary<string, string> environment = new Dictionary<string, string> { { "windir", @"C:\windows" }, { "MONO_GAC_PREFIX", GacPrefix } };
            // The empty name lays out this machine in Dir itself; "web2" is laid out under
            // Dir/web2.
            foreach (string strMachine in new[] { "", "web2" })
            {
                using (MonoProcess layout = new MonoProcess("bash", Path.Combine(TestHost.Root, "stubs/layout.sh") + " " + strMachine, Dir, environment))
                    layout.Process.WaitForExit();
            }
            // a third site, in a folder whose name begins with that of the other sites' folder
            Directory.CreateDirectory(Path.Combine(Dir, "sites1/app"));
            File.WriteAllText(AppHostConfig(), File.ReadAllText(AppHostConfig()).Replace("</sites>",
                string.Format(@"<site name=""App2"" id=""3""><application path=""/""><virtualDirectory path=""/"" physicalPath=""{0}/sites1/app"" /></application></site></sites>", Dir)));
            // The key has to exist because RegistryChangeOnTheWatchedMachineIsStored opens it for
            // writing.
            Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Inetstp").Close();
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                // The certificate's thumbprint must appear in certdump; Dispose removes it from
                // the store again.
                store.Add(Certificate);
            }
            // Every table is emptied so rows left by an earlier fixture cannot satisfy a wait.
            // NoDBWatchFixture uses the same database.
            foreach (string strTable in new[] { "TargetServer", "gacdump", "dbdump", "certdump", "contentdump", "gacchanges", "dbchanges", "certchanges",
                "regkeychanges", "ContentChanges", "configchanges", "servercompare", "configcompare" })
                TestHost.Execute("delete from " + strTable);
            // The last column is the database-watch flag of this machine; web2 always has it off.
            TestHost.Execute(string.Format("insert into TargetServer values ('{0}', '', '', {1}), ('web2', '', '', false)", TestHost.Machine, bDoDBWatch));

            // --no-daemon keeps the service in the foreground so its output can be read; the lock
            // file sits in Dir so fixtures do not share one.
            Service = new MonoProcess("mono-service", string.Format(@"--no-daemon -d:{0} -l:{0}/lock ""{1}""", Dir, TestHost.ServiceExe), Dir, environment);
            Service.WaitForOutput("On Start finished");
            Service.WaitForOutput("All threads finished successfully");
            // Tests assume the first snapshot is already in the database before they run.
            TestHost.WaitFor(() => Rows("select count(*) from gacdump where servername = '{0}'")[0] != "0", "the GAC dump");
        }

        public static List<string> Rows(string strSql)
        {
            // Every {0} becomes the machine name. SQL containing any other brace would make
            // string.Format throw.
            return TestHost.Query(string.Format(strSql, TestHost.Machine));
        }

        public string AppHostConfig(string strMachine = "")
        {
            // On Unix the backslashed Windows path is a single relative folder name, so the file
            // stays inside Dir or Dir/web2. Path.Combine skips the empty machine name.
            return Path.Combine(Dir, strMachine, @"C:\windows\system32\inetsrv\config", "applicationhost.config");
        }

        public void Request(string strOperation, string strServers)
        {
            // strServers is inserted as raw XML and must be well-formed server elements.
            TestHost.Send("wsfwreq", string.Format(@"<RequestMessage operationType=""{0}"">{1}</RequestMessage>", strOperation, strServers));
        }

        public void Dispose()
        {
            // The service is stopped before the certificate it may be reading is removed.
            Service.Dispose();
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(Certificate);
            }
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        readonly ServiceFixture m_Svc;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own 8-character tag for
        /// the files and rows it makes while sharing the one service.
        /// </summary>
        readonly string m_strId = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// This is an unclosed start tag; callers finish it with attributes and either "/&gt;" or
        /// "&gt;…&lt;/server&gt;".
        /// </summary>
        static readonly string LOCAL = string.Format(@"<server sourceServer=""{0}""", TestHost.Machine);

        public ServiceTests(ServiceFixture fixture)
        {
            m_Svc = fixture;
        }

        static List<string> Rows(string strSql)
        {
            return ServiceFixture.Rows(strSql);
        }

        // a change the service has not seen yet: the App1 pool's runtime version
        void EditAppHostConfig(string strMachine = "")
        {
            string strFile = m_Svc.AppHostConfig(strMachine);
            // This rewrites only the value that follows name="App1Pool"; for example, tag 1a2b3c4d
            // gives managedRuntimeVersion="v1a2b3c4d". It relies on that attribute order.
            File.WriteAllText(strFile, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(strFile),
                @"(name=""App1Pool"" managedRuntimeVersion="")[^""]*", "${1}v" + m_strId));
        }

        [Fact]
        public void StartLoadsTheServersAndStoresTheirDumps()
        {
            Assert.True(int.Parse(Rows("select count(*) from gacdump where servername = '{0}'")[0]) > 50);
            Assert.Contains("master", Rows("select dbname from dbdump where servername = '{0}'"));
            Assert.Contains(m_Svc.Certificate.Thumbprint, Rows("select path from certdump where servername = '{0}'"));
            Assert.Contains(Path.Combine(m_Svc.Dir, "sites/default"), Rows("select dirPath from contentdump where servername = '{0}'"));
            Assert.True(File.Exists(Path.Combine(m_Svc.Dir, "share", @"\" + TestHost.Machine + @"\apphostconfigArchiveDir", "applicationhost.config")));
            Assert.True(m_Svc.Service.Printed("Exception in getsnapshot:System.NotImplementedException"), "web2 is watched through WMI, which Mono lacks");
        }

        [Fact]
        public void EachResponseTypeIsStoredByItsProcedure()
        {
            string strServer = "resp" + m_strId;
            // Apostrophes become &apos; so the attribute stays well-formed; O'Neil then has to
            // survive the procedure's SQL.
            Func<string, string[], string> output = (type, paths) => string.Format(@"<?xml version=""1.0"" encoding=""utf-16""?><output type=""{0}"" serverName=""{1}"">{2}</output>",
                type, strServer, string.Concat(paths.Select(p => string.Format(@"<object path=""{0}"" />", p.Replace("'", "&apos;")))));
            // a response that is not XML does not stop the ones after it
            TestHost.Send("wsfwresp", "not xml", "ResponseMsg");
            TestHost.Send("wsfwresp", output("gacDump", new[] { "A, Version=1.0.0.0", "B, Version=1.0.0.0" }), "ResponseMsg");
            TestHost.Send("wsfwresp", output("gacDump", new[] { "C, Version=1.0.0.0" }), "ResponseMsg");
            TestHost.Send("wsfwresp", output("DBDump", new[] { "O'Neil" }), "ResponseMsg");
            TestHost.Send("wsfwresp", output("CertDump", new[] { "AB12" }), "ResponseMsg");
            TestHost.Send("wsfwresp", output("DBChanges", new[] { "newdb" }), "ResponseMsg");
            TestHost.Send("wsfwresp", output("CertChanges", new[] { "CD34" }), "ResponseMsg");
            TestHost.Send("wsfwresp", output("GACINFO", new[] { "D, Version=2.0.0.0" }), "ResponseMsg");
            TestHost.Send("wsfwresp", output("regkeyChanges", new[] { @"HKLM\Software\X" }), "ResponseMsg");

            string strWhere = " where servername = '" + strServer + "'";
            // The regkeyChanges response was sent last, and responses are stored in turn, so once
            // its row exists the earlier ones are stored too.
            TestHost.WaitFor(() => Rows("select path from regkeychanges" + strWhere).Count > 0, "the regkeyChanges row");
            // The second gacDump for this server replaces the first, so only C remains.
            Assert.Equal(new[] { "C, Version=1.0.0.0" }, Rows("select fullgacname from gacdump" + strWhere));
            Assert.Equal(new[] { "O'Neil" }, Rows("select dbname from dbdump" + strWhere));
            Assert.Equal(new[] { "AB12" }, Rows("select path from certdump" + strWhere));
            Assert.Equal(new[] { "newdb" }, Rows("select dbname from dbchanges" + strWhere));
            Assert.Equal(new[] { "CD34" }, Rows("select path from certchanges" + strWhere));
            Assert.Equal(new[] { "D, Version=2.0.0.0" }, Rows("select fullgacname from gacchanges" + strWhere));
            Assert.Equal(new[] { @"HKLM\Software\X" }, Rows("select path from regkeychanges" + strWhere));
        }

        [Fact]
        public void FileCreatedUnderASiteBecomesAContentChangesRow()
        {
            // sites1/app checks that a folder whose name only begins with "sites" is still matched
            // as its own site.
            foreach (string strSite in new[] { "sites/app1", "sites1/app" })
            {
                string strFile = Path.Combine(m_Svc.Dir, strSite, m_strId + ".txt");
                File.WriteAllText(strFile, "new");
                TestHost.WaitFor(() => Rows("select operationtype from ContentChanges where servername = '{0}' and path = '" + strFile + "'").Contains("Add Content"), "the ContentChanges row of " + strSite);
            }
        }

        [Fact]
        public void AssemblyInstalledInTheGacIsReportedAsGacInfo()
        {
            string strAssembly = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xunit.abstractions.dll");
            // The assembly is installed under the fixture's GAC prefix, which the service sees
            // through MONO_GAC_PREFIX.
            Assert.Equal(0, TestHost.Run("gacutil", string.Format(@"-i ""{0}"" -root ""{1}/lib""", strAssembly, m_Svc.GacPrefix), m_Svc.Dir));
            string strInstalled = Directory.GetFiles(Path.Combine(m_Svc.GacPrefix, "lib/mono/gac/xunit.abstractions"), "*.dll", SearchOption.AllDirectories).Single();
            // This tries for at most 60 × 0.5 s.
            for (int i = 0; !Rows("select fullgacname from gacchanges where servername = '{0}'").Any(n => n.StartsWith("xunit.abstractions, Version=2.0.0.0")); i++)
            {
                // Mono's inotify watcher misses a file written into a folder in the instant the folder is made: write it again
                Assert.True(i < 60, "no GACINFO row");
                File.Copy(strAssembly, strInstalled, true);
                System.Threading.Thread.Sleep(500);
            }
        }

        [Fact]
        public void MachineConfigChangeIsQueued()
        {
            File.AppendAllText(Path.Combine(m_Svc.Dir, @"C:\windows\microsoft.net", "Framework64/v4.0.30319/Config/machine.config"), "<!-- " + m_strId + " -->");
            m_Svc.Service.WaitForOutput("to m_MachineConfigQueue");
        }

        [Fact]
        public void GetChangesStoresTheConfigurationChangedSinceTheSnapshot()
        {
            EditAppHostConfig();
            m_Svc.Request("Get Changes", LOCAL + @"><action actionType=""AppHostConfig""/></server>");
            TestHost.WaitFor(() => Rows("select xmlblob from configchanges where servername = '{0}' and changetype = 'apphostconfigchanges'")
                .Any(x => x.Contains(@"type=""Update""") && x.Contains("applicationhost.config")), "the apphostconfigchanges row");
        }

        [Fact]
        public void AcceptChangesClearsTheHistoryAndTakesANewSnapshot()
        {
            TestHost.Execute(string.Format("insert into ContentChanges values ('{0}', 'Add Content', 'New File', 'Add', '/x', 'contentPath')", TestHost.Machine));
            EditAppHostConfig();
            m_Svc.Request("Accept Changes", LOCAL + "/>");
            // The backslashed part is a single folder name under share.
            string strArchive = Path.Combine(m_Svc.Dir, "share", @"\" + TestHost.Machine + @"\apphostconfigArchiveDir", "applicationhost.config");
            TestHost.WaitFor(() => File.ReadAllText(strArchive).Contains("v" + m_strId), "the new snapshot");
            // Accepting changes removes the row inserted above.
            Assert.Equal("0", Rows("select count(*) from ContentChanges where servername = '{0}'")[0]);
        }

        [Fact]
        public void CompareServersStoresTheDifferences()
        {
            EditAppHostConfig("web2");
            m_Svc.Request("Compare Servers", LOCAL + @" destServer=""web2""/>");
            TestHost.WaitFor(() => Rows("select xmlblob from configcompare where sourceservername = '{0}' and destservername = 'web2' and changetype = 'apphostconfigcompare'")
                .Any(x => x.Contains(m_Svc.AppHostConfig("web2"))), "the apphostconfigcompare row");
            List<string> gac = Rows("select message from servercompare where comparetype = 'gaccompare' and sourceserver = '{0}' and destserver = 'web2'");
            Assert.True(gac.Count > 50);
            // web2 has no GAC rows because its snapshot goes through WMI, so every assembly is
            // reported only on the source.
            Assert.All(gac, m => Assert.Equal("ONLY_ON_SOURCE", m));
            // Query joins the two columns with "|".
            Assert.Contains(Path.Combine(m_Svc.Dir, "sites/default") + "|ONLY_ON_SOURCE", Rows("select path, message from servercompare where comparetype = 'contentcompare'"));
        }

        [Fact]
        public void SyncServersCopiesTheWebServerToTheDestination()
        {
            File.WriteAllText(Path.Combine(m_Svc.Dir, "sites/default", m_strId + ".html"), m_strId);
            EditAppHostConfig();
            m_Svc.Request("Sync Servers", LOCAL + @" destServer=""web2""><action actionType=""Content""/></server>");
            // The whole source path is appended under web2/ with its leading '/' trimmed; a rooted
            // segment would make Path.Combine drop Dir and web2.
            string strCopy = Path.Combine(m_Svc.Dir, "web2", m_Svc.Dir.TrimStart('/'), "sites/default", m_strId + ".html");
            TestHost.WaitFor(() => File.Exists(strCopy), "the synced file");
            TestHost.WaitFor(() => File.ReadAllText(m_Svc.AppHostConfig("web2")).Contains("v" + m_strId), "the synced applicationhost.config");
        }

        [Fact]
        public void SyncChangesCopiesTheChangedContent()
        {
            string strFile = Path.Combine(m_Svc.Dir, "sites/app1", m_strId + ".txt");
            File.WriteAllText(strFile, m_strId);
            // Sync Changes copies what ContentChanges lists, so the row must exist before the
            // request is sent.
            TestHost.WaitFor(() => Rows("select count(*) from ContentChanges where path = '" + strFile + "'")[0] != "0", "the ContentChanges row");
            m_Svc.Request("Sync Changes", LOCAL + @" destServer=""web2""><action actionType=""Content""/></server>");
            string strCopy = Path.Combine(m_Svc.Dir, "web2", strFile.TrimStart('/'));
            TestHost.WaitFor(() => File.Exists(strCopy) && File.ReadAllText(strCopy) == m_strId, "the synced file");
        }

        [Fact]
        public void RegistryChangeOnTheWatchedMachineIsStored()
        {
            // Each pass writes a different value so every write is a change; it gives up after 60
            // passes of 0.5 s.
            for (int i = 0; Rows("select path from regkeychanges where servername = '{0}'").Count == 0; i++)
            {
                // a change made before the watch is armed is not reported: change again until one is
                Assert.True(i < 60, "no regkeyChanges row");
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Inetstp", true))
                    key.SetValue("MajorVersion", i);
                System.Threading.Thread.Sleep(500);
            }
            Assert.Contains(@"HKLM\Software\Microsoft\Inetstp", Rows("select path from regkeychanges where servername = '{0}'"));
        }

        [Fact]
        public void RequestNamingAnUnknownServerIsLoggedAndSkipped()
        {
            // a request that is not XML is logged, with the braces of its error, and the next one still carried out
            TestHost.Send("wsfwreq", "<RequestMessage operationType{/>");
            m_Svc.Service.WaitForOutput("'{' is an unexpected token");
            EditAppHostConfig();
            // The unknown server comes first, to show that it does not stop the valid server after
            // it.
            m_Svc.Request("Get Changes", @"<server sourceServer=""nosuch""><action actionType=""AppPoolConfig""/></server>" + LOCAL + @"><action actionType=""AppPoolConfig""/></server>");
            m_Svc.Service.WaitForOutput("The specified servername nosuch is not valid.");
            TestHost.WaitFor(() => Rows("select xmlblob from configchanges where servername = '{0}' and changetype = 'apppoolconfigchanges'").Any(x => x.Contains("applicationPools")), "the apppoolconfigchanges row");
        }

        [Fact]
        public void CompareManifestNamesOnlyWhatTheDestinationLacks()
        {
            string strSource = "src" + m_strId, strDest = "dst" + m_strId;
            // A exists only on the source, B on both servers, and C only on the destination; only
            // A belongs in the manifest.
            TestHost.Execute(string.Format("insert into gacdump values ('{0}', 'A'), ('{0}', 'B'), ('{1}', 'B'), ('{1}', 'C')", strSource, strDest));
            using (SqlConnection conn = new SqlConnection(TestHost.DBCONNECTSTRING))
            using (SqlCommand cmd = new SqlCommand("GACCompareManifest", conn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@sourceservername", strSource);
                cmd.Parameters.AddWithValue("@destservername", strDest);
                conn.Open();
                XmlReader reader = cmd.ExecuteXmlReader();
                reader.MoveToContent();
                Assert.Equal(@"<MSDeploy.gacAssembly><gacAssembly path=""A"" /></MSDeploy.gacAssembly>", reader.ReadOuterXml());
            }
        }
    }

    // the same service with the database watch of this machine off
    public class NoDBWatchFixture : ServiceFixture
    {
        public NoDBWatchFixture() : base(false)
        {
        }
    }

    public class NoDBWatchTests : IClassFixture<NoDBWatchFixture>
    {
        readonly NoDBWatchFixture m_Svc;

        public NoDBWatchTests(NoDBWatchFixture fixture)
        {
            m_Svc = fixture;
        }

        [Fact]
        public void GetChangesReportsNoDatabases()
        {
            // With no action element, the request covers everything on this machine.
            m_Svc.Request("Get Changes", string.Format(@"<server sourceServer=""{0}""/>", TestHost.Machine));
            m_Svc.Service.WaitForOutput("Finished processing all requests");
            // responses are stored in turn: once this one is, those the request sent are too
            TestHost.Send("wsfwresp", @"<output type=""regkeyChanges"" serverName=""after""><object path=""x"" /></output>", "ResponseMsg");
            TestHost.WaitFor(() => TestHost.Query("select path from regkeychanges where servername = 'after'").Count > 0, "the later response");
            Assert.Empty(ServiceFixture.Rows("select dbname from dbchanges where servername = '{0}'"));
        }
    }
}
