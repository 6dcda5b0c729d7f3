/*
 * Drives BiB administration and BiB transactions through an open session with the simulator,
 * checking both the argument checks and the events that come back.
 */
using System.Text;
using FENSAREX.BAXI;
using Xunit;

namespace Baxi.Tests
{
    public class BiBTests
    {
        [Fact]
        public void BiBAdministrationIsCheckedAndAnswered()
        {
            using (var session = new TerminalSession())
            {
                session.OpenReady();
                // The first argument is the admin code and the second the operator id, so a letter
                // in "12x456" gives the operator id reject and the admin code 20 gives the admin
                // code reject; a refused call returns 0.
                Assert.Equal(0, session.Baxi.BiBAdministration(new BiBAdministrationArgs(0x3130, "12x456")));
                Assert.Equal(MethodReject.ARG_INVALID_OPERID, session.Baxi.MethodRejectCode);
                Assert.Equal(0, session.Baxi.BiBAdministration(new BiBAdministrationArgs(20, "123456")));
                Assert.Equal(MethodReject.ARG_INVALID_ADMIN_CODE, session.Baxi.MethodRejectCode);

                // A valid call returns 1, and the simulator answers with a display text and then a
                // local mode event.
                Assert.Equal(1, session.Baxi.BiBAdministration(new BiBAdministrationArgs(0x3130, "123456")));
                Assert.Contains("BIB ADMIN", session.Wait<DisplayTextEventArgs>().DisplayText);
                session.Wait<LocalModeEventArgs>();
                // The frame is decoded as ISO-8859-1 because its first byte lies above 0x7F; the
                // frame carries the operator id followed by the admin code digits.
                Assert.Contains(session.Sim.ReceivedFrames, f => Encoding.GetEncoding("ISO-8859-1").GetString(f) == "ª12345610");
            }
        }

        [Fact]
        public void BiBTransactionIsAnsweredFromItsData()
        {
            using (var session = new TerminalSession())
            {
                session.OpenReady();
                // The simulator builds its answer from the transaction data, so the amount digits
                // 000004200 come back as a TotalAmount of 4200.
                Assert.Equal(1, session.Baxi.BiBTransaction(new BiBTransactionArgs(Encoding.ASCII.GetBytes("1AMT000004200"))));
                Assert.Equal(4200, session.Wait<LocalModeEventArgs>().TotalAmount);
            }
        }
    }
}
