using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace WebServerFarmWatch.Tests
{
    public class OutputWriterTests
    {
        // SyncManager.DumpProvider writes a Web Deploy object through OutputWriter.DumpObjectXml, which masks secure attributes
        [Fact]
        public void DumpedObjectShowsSecureAttributesMasked()
        {
            string strDir = TestHost.NewFolder("dump");
            Assert.Equal(0, TestHost.Run("bash", Path.Combine(TestHost.Root, "stubs/layout.sh"), strDir));
            // DumpProvider is a private instance method, so it is reached by reflection on the
            // built service assembly.
            object syncManager = Activator.CreateInstance(Assembly.LoadFrom(TestHost.ServiceExe).GetType("WebServerFarmWatchSvc.SyncManager"));
            MethodInfo dumpProvider = syncManager.GetType().GetMethod("DumpProvider", BindingFlags.NonPublic | BindingFlags.Instance);
            string strCurrent = Environment.CurrentDirectory;
            string strXml;
            try
            {
                // The current directory is process-wide and shared by every later test, so the
                // finally block restores it even when the invoked method throws.
                Environment.CurrentDirectory = strDir;
                strXml = (string)dumpProvider.Invoke(syncManager, new object[] { "apppoolconfig", "", "", "", "", Path.Combine(strDir, "dump/pools.xml") });
            }
            finally
            {
                Environment.CurrentDirectory = strCurrent;
            }
            Assert.Contains(@"<processModel identityType=""SpecificUser"" userName=""app1"" password=""******"" />", strXml);
            // The plain password must not appear anywhere in the dump, not only inside the
            // processModel element.
            Assert.DoesNotContain("app1secret", strXml);
        }
    }
}
