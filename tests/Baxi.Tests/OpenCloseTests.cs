using System;
using System.IO;
using System.Linq;
using System.Threading;
using FENSAREX.BAXI;
using Xunit;

namespace Baxi.Tests
{
    public class OpenCloseTests
    {
        [Fact]
        public void OpenLearnsTheTerminalRaisesItsEventsAndCloses()
        {
            using (var session = new TerminalSession())
            {
                session.OpenReady();
                Assert.Equal(TerminalSession.TerminalId, session.Baxi.TerminalID);

                Assert.True(session.Sim.SendDisplayText("INSERT CARD"));
                Assert.True(session.Sim.SendBarcode("5701234567899"));
                Assert.Equal("INSERT CARD", session.Wait<DisplayTextEventArgs>().DisplayText);
                Assert.Equal("5701234567899", session.Wait<BarcodeReaderEventArgs>().BarcodeText);

                Assert.Equal(0, session.Baxi.Open());
                Assert.Equal(MethodReject.ALREADY_OPEN, session.Baxi.MethodRejectCode);

                // The log, a dated file with the settings at its top, is written in the background.
                string pattern = "*Appl_" + DateTime.Now.ToString("yyyy_MM_dd") + ".log";
                Assert.True(TerminalSession.LogHolds(session.LogDir, pattern, "VendorInfoExtended      = ECR;Test;1.0;ECR1;", 5));

                Assert.Equal(1, session.Baxi.Close());
                Assert.Equal(0, session.Baxi.Close());
                Assert.Equal(MethodReject.NOT_ACTIVE, session.Baxi.MethodRejectCode);

                // Open again at once on the same listener port: the terminal connects and is ready again.
                while (session.Events.TryDequeue(out _)) { }
                session.OpenReady();
            }
            // Reopened with the terminal ID it learnt, the BaxiCtrl is registered for logging under
            // that ID first, and Close leaves that in place. Later BaxiCtrls in this process must not
            // have their log lines for the same terminal written to this one's folder.
            FileWriter.Instance.RemoveBaxiInstance(TerminalSession.TerminalId);
        }

        [Fact]
        public void OpenIsRefusedForAClientIdInUseAndCloseRemovesIt()
        {
            string config = Path.Combine(Path.GetTempPath(), "baxi-multi-" + Guid.NewGuid().ToString("N"), "multi.config");
            Action<BaxiCtrl> multiInstance = b => { b.UseMultiInstance = 1; b.ClientID = "ECR7"; b.MultiInstanceConfigFile = config; };
            using (var first = new TerminalSession(settings: multiInstance))
            using (var second = new TerminalSession(settings: multiInstance))
            {
                first.OpenReady();
                Assert.Contains("ECR7", File.ReadAllLines(config));

                Assert.Equal(0, second.Baxi.Open());
                Assert.Equal(MethodReject.MULTI_INSTANCE_CLIENTID_IN_USE, second.Baxi.MethodRejectCode);

                Assert.Equal(1, first.Baxi.Close());
                Assert.DoesNotContain("ECR7", File.ReadAllLines(config));
            }
        }
    }
}
