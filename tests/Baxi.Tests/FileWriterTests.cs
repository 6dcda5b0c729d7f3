/*
 * Checks that a new log file hides the token in its header, and that the shared FileWriter keeps
 * writing while another terminal is added and removed over and over with messages still queued for
 * it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FENSAREX.BAXI;
using Xunit;

namespace Baxi.Tests
{
    public class FileWriterTests
    {
        private static BaxiCtrl Terminal(string tid, string logDir)
        {
            // LogAlways makes every line reach the file, and the token is set so that its masking
            // can be checked.
            return new BaxiCtrl { _TerminalID = tid, _LogFilePath = logDir, _LogFilePrefix = tid, _TraceLevel = (int)EnTraceLevel.LogAlways, _Token = "tok-" + tid };
        }

        [Fact]
        public void NewLogFileHeaderHidesTheTokenAndTheWriterOutlivesARemovedTerminal()
        {
            string tid = "FW" + Guid.NewGuid().ToString("N").Substring(0, 8), other = tid + "B";
            string logDir = Path.Combine(Path.GetTempPath(), "baxi-log-" + tid);
            var fas = new FileAccessService();
            try
            {
                Assert.True(fas.Initialize(Terminal(tid, logDir)));   // registers tid and starts the writer
                fas.WriteToLog(EnTraceLevel.LogAlways, BaxiLogFileNameSuffix.Appl, "", "first", "1");
                Assert.True(TerminalSession.LogHolds(logDir, "*Appl_*.log", "first", 30));   // the writer may be busy with other tests' lines
                string log = File.ReadAllText(Directory.GetFiles(logDir, "*Appl_*.log").Single());
                // The header shows the token as asterisks, and the real value appears nowhere in
                // the log.
                Assert.Contains("Token                   = *****", log);
                Assert.DoesNotContain("tok-" + tid, log);

                // Another terminal comes and goes while the writer handles its messages.
                var churn = Terminal(other, logDir);
                // The churn runs for a fixed two-second window, shared by the background task and
                // the message loop.
                var until = DateTime.Now.AddSeconds(2);
                // The task adds and removes the other terminal over and over, so the writer often
                // handles a message for a terminal that was just removed.
                var task = Task.Run(() =>
                {
                    while (DateTime.Now < until)
                    {
                        FileWriter.Instance.AddOrUpdateBaxiInstance(other, churn);
                        FileWriter.Instance.RemoveBaxiInstance(other);
                    }
                });
                for (int i = 0; DateTime.Now < until; i++)
                {
                    FileWriter.Instance.AddLogMessage(new LogMessage(EnTraceLevel.LogAlways, BaxiLogFileNameSuffix.Appl, other, "", "1", "churn"));
                    // Sleeping 1 ms every 20 messages gives the churn task and the writer thread
                    // time to run.
                    if (i % 20 == 0)
                        Thread.Sleep(1);
                }
                task.Wait();
                // This line reaching the file shows the writer thread survived the churn.
                fas.WriteToLog(EnTraceLevel.LogAlways, BaxiLogFileNameSuffix.Appl, "", "after", "1");
                Assert.True(TerminalSession.LogHolds(logDir, "*Appl_*.log", "after", 30));   // queued behind the churn
            }
            finally
            {
                fas.Reset();
                // The other terminal is removed again, in case the task stopped right after adding
                // it.
                FileWriter.Instance.RemoveBaxiInstance(other);
                // A failed directory delete during cleanup does not fail the test.
                try { Directory.Delete(logDir, true); } catch (IOException) { }
            }
        }
    }
}
