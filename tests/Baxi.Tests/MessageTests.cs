/*
 * Unit checks of single library pieces that need no terminal connection: a message queue woken on
 * Dispose, command and status names, byte-to-char conversion bounded by a length, refusal of
 * incomplete merchant data, and keeping payment secrets off the console.
 */
using System;
using System.IO;
using System.Threading;
using FENSAREX.BAXI;
using Xunit;

namespace Baxi.Tests
{
    public class MessageTests
    {
        [Fact]
        public void DisposeWakesAReceiverWaitingOnTheNormalLane()
        {
            var queue = new MessageQueueNets("test");
            Message msg = null;
            Exception error = null;
            var receiver = new Thread(() =>
            {
                // The 5000 ms wait outlasts the 300 ms sleep plus the 2000 ms join, so a receiver
                // that returns in time was woken by Dispose, not by its timeout.
                try { queue.Receive("test", ref msg, 5000); }
                catch (Exception e) { error = e; }
            });
            receiver.Start();
            Thread.Sleep(300);
            queue.Dispose();
            Assert.True(receiver.Join(2000), "receiver still blocked");
            Assert.Null(error);
            Assert.Equal(Message.Type.TIMEOUT, msg.MsgType);
        }

        [Fact]
        public void EveryCommandAndStatusHasAName()
        {
            Assert.NotNull(new GuiCommand(GuiCommand.enCommand.GUICMD_INIT_PAY_AT_TABLE).GetName());
            Assert.NotNull(new GuiCommandResp(GuiCommandResp.Status.REJECT_PARAM).GetName());
        }

        [Fact]
        public void OnlyTheFrameLengthIsDecoded()
        {
            // The length 2 limits decoding to 65 and 66, so the two trailing zero bytes add
            // nothing.
            Assert.Equal("AB", new string(Conversions.ByteArr2CharArr(new byte[] { 65, 66, 0, 0 }, 2)));
        }

        [Fact]
        public void MerchantDataWithoutNameOrLogoIsRefused()
        {
            // The first document lacks name and the second lacks logo; each gap alone must make
            // Parse return false.
            Assert.False(new MerchantInformation("1").Parse("{\"logo\":\"l\",\"issuers\":{}}"));
            Assert.False(new MerchantInformation("1").Parse("{\"name\":\"n\",\"issuers\":{}}"));
        }

        [Fact]
        public void PaymentTokenIsNotWrittenToTheConsole()
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                IncomingMobileMessage.Create("{\"type\":\"ProcessPayment\",\"data\":{\"paymentToken\":\"TOKEN123\",\"cryptogramData\":\"CRYPTO456\"}}");
            }
            finally
            {
                // Restored in finally so that a throwing Create does not leave later tests writing
                // into this StringWriter.
                Console.SetOut(console);
            }
            Assert.DoesNotContain("TOKEN123", output.ToString());
            Assert.DoesNotContain("CRYPTO456", output.ToString());
        }
    }
}
