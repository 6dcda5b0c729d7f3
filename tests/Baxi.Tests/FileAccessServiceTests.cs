/*
 * Checks that a per-terminal ini file fills BaxiCtrl's properties, and that a client id already
 * listed in the multi-instance file is refused.
 */
using System;
using System.IO;
using FENSAREX.BAXI;
using Xunit;

namespace Baxi.Tests
{
    public class FileAccessServiceTests
    {
        [Fact]
        public void PerTerminalIniFileFillsBaxiCtrl()
        {
            // A random terminal id keeps this file apart from other runs and from files left
            // behind.
            string tid = "UT" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The ini file is looked up in BaxiIniFiles beside the library assembly and is named
            // after the terminal id.
            string iniDir = Path.Combine(Path.GetDirectoryName(typeof(BaxiCtrl).Assembly.Location), "BaxiIniFiles");
            string iniFile = Path.Combine(iniDir, tid + "_baxi.ini");
            string logDir = Path.Combine(Path.GetTempPath(), "baxi-log-" + tid);
            Directory.CreateDirectory(iniDir);
            File.WriteAllLines(iniFile, new[]
            {
                "# test terminal",
                "HostPort=9999",
                "TraceLevel=0",   // LogNever: no log writer is started
                "VendorInfoExtended=ECR;Demo;1.0;ECR1;",
                "HostIpAddress=127.0.0.1",
                "LogFilePath=" + logDir,
                "LogFilePrefix=fromini",
            });
            var fas = new FileAccessService();
            try
            {
                // Only the terminal id is set, because it selects which ini file is read.
                var baxi = new BaxiCtrl { _TerminalID = tid };
                fas.ReadPropertiesFromIniFile(baxi);

                Assert.Equal(9999, baxi.HostPort);
                Assert.Equal(0, baxi.TraceLevel);
                Assert.Equal("ECR;Demo;1.0;ECR1;", baxi.VendorInfoExtended);
                Assert.Equal("127.0.0.1", baxi.HostIpAddress);
                Assert.Equal(logDir, baxi.LogFilePath);
                Assert.Equal(tid, baxi.LogFilePrefix);   // a per-terminal file names its logs after the terminal
                Assert.Equal(iniFile, baxi.PathForBaxiIni);
                Assert.Equal(3072, baxi.BufferSize);   // no BufferSize key: the default, 3 KiB
            }
            finally
            {
                // The finally block runs even when an assertion fails, so the service is reset and
                // the ini file cannot leak into later tests.
                fas.Reset();
                File.Delete(iniFile);
            }
        }

        [Fact]
        public void MultiInstanceClientIdAlreadyListedIsRefused()
        {
            // The config file lists one client id per line.
            string config = Path.GetTempFileName();
            try
            {
                File.WriteAllLines(config, new[] { "ECR1", "ECR2" });
                var fas = new FileAccessService();
                // "ecr2" matches the listed "ECR2", so the lookup ignores case; an id that is not
                // listed gives -1.
                Assert.Equal(MethodReject.MULTI_INSTANCE_CLIENTID_IN_USE, fas.CheckMultiInstanceClientId("ecr2", config));
                Assert.Equal(-1, fas.CheckMultiInstanceClientId("ECR3", config));
            }
            finally
            {
                File.Delete(config);
            }
        }
    }
}
