/*
 * Drives whole transactions from a BaxiCtrl through TerminalSim: a purchase with its host round
 * trip, a host failure, Close during a running purchase, end of day with the last financial
 * result, and card data. Each test opens a TerminalSession, makes a call and waits for the events
 * that the terminal's handlers cause; the failure and cancel cases branch inside the terminal's
 * HostExchange.
 */
using FENSAREX.BAXI;
using Xunit;

namespace Baxi.Tests
{
    public class TransactionTests
    {
        private static TransferAmountArgs Purchase(string operId, int amount)
        {
            return new TransferAmountArgs { OperID = operId, Type1 = 0x30, Amount1 = amount, Type2 = 0x30, Type3 = 0x30 };
        }

        [Fact]
        public void PurchaseGoesThroughTheHostAndEndsWithItsLocalMode()
        {
            using (var session = new TerminalSession())
            {
                session.OpenReady();
                // The OperID with a letter is refused, leaving no command running, so the next
                // purchase is accepted.
                Assert.Equal(0, session.Baxi.TransferAmount(Purchase("12a4", 12345)));
                Assert.Equal(MethodReject.ARG_INVALID_OPERID, session.Baxi.MethodRejectCode);

                Assert.Equal(1, session.Baxi.TransferAmount(Purchase("0000", 12345)));
                Assert.Equal(0, session.Baxi.TransferAmount(Purchase("0000", 100)));
                Assert.Equal(MethodReject.PROCESSING_PREVIOUS_COMMAND, session.Baxi.MethodRejectCode);

                LocalModeEventArgs result = session.Wait<LocalModeEventArgs>();
                Assert.Equal(0, result.Result);
                Assert.Equal(12345, result.TotalAmount);
                Assert.Contains("123.45", session.Wait<PrintTextEventArgs>().PrintText);
                // OnTransferAmount builds the host request with amount=12345 from Amount1, and
                // that request is looked for in TerminalSim's log.
                Assert.Contains(session.Sim.LogLines, l => l.Contains("host: request") && l.Contains("amount=12345"));
            }
        }

        [Fact]
        public void HostFailureReachesTheTerminalAndTheTill()
        {
            // The settings run after the session sets HostPort, so the library is pointed at a
            // freed port with no listener and cannot reach the host.
            using (var session = new TerminalSession(settings: b => b.HostPort = TerminalSession.FreePort()))
            {
                session.OpenReady();
                Assert.Equal(1, session.Baxi.TransferAmount(Purchase("0000", 12345)));
                Assert.Equal(Error.ERR_HOST_CONTACT, session.Wait<BaxiErrorEventArgs>().ErrorCode);
                Assert.NotEqual(0, session.Wait<LocalModeEventArgs>().Result);
                // The library reports the failure to the terminal as SEND_DATA 15, which
                // HostExchange turns into a HOST ERROR rejection.
                Assert.Contains(session.Sim.ReceivedFrames, f => f[0] == DFS13Message.Cmd.SEND_DATA && f[1] == '1' && f[2] == '5');
            }
        }

        [Fact]
        public void CloseDuringATransactionCancelsIt()
        {
            // The listener lets connections complete but never answers, so HostExchange stays
            // waiting until Close sends the cancel.
            var silentHost = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            silentHost.Start();
            int hostPort = ((System.Net.IPEndPoint)silentHost.LocalEndpoint).Port;
            using (var session = new TerminalSession(settings: b => b.HostPort = hostPort))
            {
                session.OpenReady();
                Assert.Equal(1, session.Baxi.TransferAmount(Purchase("0000", 12345)));
                // Seeing PLEASE WAIT means the terminal has reached its host wait, so Close's
                // cancel arrives during it.
                Assert.True(session.Sim.WaitForLog(l => l.Contains("PLEASE WAIT"), 10000));
                Assert.Equal(1, session.Baxi.Close());
                // With no optional data, the last two bytes are the admin code bytes that
                // IsAdminCancel reads at 26 and 27.
                Assert.Contains(session.Sim.ReceivedFrames, f => f[0] == DFS13Message.Cmd.ADMINISTRATION && f[f.Length - 2] == '1' && f[f.Length - 1] == '2');
            }
            silentHost.Stop();
        }

        [Fact]
        public void EndOfDayReportsAndLastFinancialResultComeAsEvents()
        {
            using (var session = new TerminalSession())
            {
                session.OpenReady();
                Assert.Equal(1, session.Baxi.TransferAmount(Purchase("0000", 2500)));
                session.Wait<LocalModeEventArgs>();

                Assert.Equal(1, session.Baxi.Administration(new AdministrationArgs((int)AdministrationFunctions.LastFinancialReceipt, "0000")));
                // The 2500 purchase is the last financial result that OnTransferAmount remembered.
                Assert.Equal(2500, session.Wait<LastFinancialResultEventArgs>().TotalAmount);

                Assert.Equal(1, session.Baxi.Administration(new AdministrationArgs((int)AdministrationFunctions.END_OF_DAY, "0000")));
                // EndOfDay counts the one accepted purchase, so its 02 and 05 reports both carry
                // COUNT=1;TOTAL=2500; the filter keeps events whose fourth byte is '1'.
                Assert.Contains("TOTAL=2500", System.Text.Encoding.ASCII.GetString(session.Wait<TLDReceivedArgs>(t => t.TldData.Length > 4 && t.TldData[3] == '1').TldData));
                // Result == 1 skips the purchase's earlier LocalMode, which ends with Result 0 as
                // in the first test.
                Assert.Equal(2500, session.Wait<LocalModeEventArgs>(l => l.Result == 1).TotalAmount);
            }
        }

        [Fact]
        public void TransferCardDataIsAnsweredWithALocalMode()
        {
            using (var session = new TerminalSession())
            {
                session.OpenReady();
                // OnTransferCardData trims the leading ';' and keeps the digits up to '=',
                // 4925000000000004, so the display shows CARD ****0004.
                Assert.Equal(1, session.Baxi.TransferCardData(new TransferCardDataArgs(0x32, ";4925000000000004=2512101?")));
                Assert.Contains("0004", session.Wait<DisplayTextEventArgs>().DisplayText);
                Assert.Equal(1, session.Wait<LocalModeEventArgs>().Result);
            }
        }
    }
}
