/*
 * Runs TLD and JSON requests through an opened BaxiCtrl against TerminalSim, and checks argument
 * refusal, decoding of a JSON SEND_DATA frame, and the error raised when the terminal reports a
 * reboot.
 */
using System.Linq;
using System.Text;
using FENSAREX.BAXI;
using Xunit;

namespace Baxi.Tests
{
    public class SendDataTests
    {
        [Fact]
        public void TldRequestIsAnsweredAsTldResponse()
        {
            using (var session = new TerminalSession())
            {
                session.OpenReady();
                Assert.Equal(1, session.Baxi.SendTld(new SendTldArgs("REQ", TLDParser.TLD_TAG_TERMINAL_ID)));
                // Other TLD events may already be recorded, so the wait filters for the RESP
                // answer, which must carry the terminal ID 87654321.
                TLDReceivedArgs answer = session.Wait<TLDReceivedArgs>(t => t.TldType == "RESP");
                Assert.Contains(TerminalSession.TerminalId, Encoding.ASCII.GetString(answer.TldData));
            }
        }

        [Fact]
        public void UnknownTldTypeIsRefused()
        {
            var baxi = new BaxiCtrl();
            // The control was never opened, yet the refusal reported is the unknown type.
            Assert.Equal(0, baxi.SendTld(new SendTldArgs("FOO", TLDParser.TLD_TAG_TERMINAL_ID)));
            Assert.Equal(MethodReject.ARG_TLD_UNKNOWN_TYPE, baxi.MethodRejectCode);
        }

        [Fact]
        public void JsonRequestRunsInBankModeAndLargePrintGoesInParts()
        {
            using (var session = new TerminalSession())
            {
                session.OpenReady();
                Assert.Equal(1, session.Baxi.SendJson(new SendJsonArgs("{\"ping\":\"7\"}", "1>")));
                Assert.Contains("\"ping\":\"7\"", session.Wait<JsonReceivedArgs>().JsonString);
                // Bank mode must be reported on and then off around the JSON exchange, in that
                // order.
                Assert.Equal(new[] { true, false }, session.Events.OfType<BankModeTransactionStatusEventArgs>().Select(e => e.isBankMode));

                // 100 rows of 40 'x' plus the row index give well over 6000 characters; row x99 is
                // last, so waiting for it waits for the whole print, and more than one frame
                // holding printmsg shows it was split.
                string rows = string.Join(",", Enumerable.Range(0, 100).Select(i => "{\"type\":\"text\",\"data\":\"" + new string('x', 40) + i + "\"}"));
                string print = "{\"printmsg\":{\"ver\":\"1\",\"rows\":[" + rows + "]}}";
                Assert.True(print.Length > 6000);
                Assert.Equal(1, session.Baxi.SendJson(new SendJsonArgs(print, "1>")));
                Assert.True(session.Sim.WaitForReceived(f => Encoding.ASCII.GetString(f).Contains("x99"), 20000));
                Assert.True(session.Sim.ReceivedFrames.Count(f => Encoding.ASCII.GetString(f).Contains("printmsg")) > 1);
            }
        }

        [Fact]
        public void JsonResponseKeepsNonAsciiLetters()
        {
            // ISO-8859-1 makes Å and ü single bytes above 127, which the parser must give back
            // unchanged.
            byte[] frame = Encoding.GetEncoding("ISO-8859-1").GetBytes("1?20000000{\"name\":\"Åse Müller\"}");
            string json;
            Assert.True(JsonParser.CreateJsonStringFromReceivedSendData(new DFS13SendDataMessage(frame, frame.Length), out json));
            Assert.Equal("{\"name\":\"Åse Müller\"}", json);
        }

        [Fact]
        public void TerminalRebootIsReportedWithPowerCycleCheck()
        {
            using (var session = new TerminalSession(settings: b => b.PowerCycleCheck = 1))
            {
                session.OpenReady();
                Assert.True(session.Sim.SendRebootStatus());
                Assert.Equal(Error.ERR_TERMINAL_REBOOT_DETECTED, session.Wait<BaxiErrorEventArgs>().ErrorCode);
            }
        }
    }
}
