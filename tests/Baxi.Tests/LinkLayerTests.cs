/*
 * Runs DFS13LinkLayerRs232SM on its own thread between a controller queue and a low-level queue. A
 * recording transport stands in for the terminal line. Each test feeds bytes as if they came from
 * the terminal and checks what the link layer writes back and what it delivers to the controller.
 * The tests cover DLE doubling, the LRC, ACK and EOT after a sent frame, and ACK or NAK for a
 * received frame.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using FENSAREX.BAXI;
using Xunit;

namespace Baxi.Tests
{
    /// <summary>
    /// Drives DFS13LinkLayerRs232SM through its queues on its own thread, as BaxiCtrl.Open does,
    /// with a fake transport that records every write.
    /// </summary>
    public class LinkLayerTests
    {
        /// <summary>
        /// These are the link control bytes that appear in frames and handshakes.
        /// </summary>
        const byte DLE = 0x10, STX = 0x02, ETX = 0x03, EOT = 0x04, ACK = 0x06, NAK = 0x15;
        /// <summary>
        /// The timeout for every wait, so a missing write fails the test instead of hanging it.
        /// </summary>
        const int WaitMs = 3000;

        // Print text frame from the terminal whose payload carries a DLE: 'B', "  *", 'A', DLE, 'B'.
        static readonly byte[] Payload = { DFS13Message.Cmd.PRINT_TEXT, 32, 32, 42, (byte)'A', DLE, (byte)'B' };

        /// <summary>
        /// Every transport call succeeds; SendMessage keeps a copy of the first length bytes, so a
        /// buffer the link layer reuses later cannot change what was recorded.
        /// </summary>
        internal sealed class RecordingTerminalIO : TerminalIO
        {
            /// <summary>
            /// A BlockingCollection lets the test wait for the next write with a timeout.
            /// </summary>
            public readonly BlockingCollection<byte[]> Written = new BlockingCollection<byte[]>();
            internal override bool SendMessage(byte[] buf, int length) { Written.Add(buf.Take(length).ToArray()); return true; }
            internal override bool Connect() { return true; }
            internal override bool Disconnect() { return true; }
            internal override bool Open(int port, int baud, string deviceString) { return true; }
            internal override bool IsOpen() { return true; }
            internal override bool Close(bool bUserClose) { return true; }
            public override void Dispose() { }
        }

        sealed class Harness : IDisposable
        {
            public readonly MessageQueueNets Controller = new MessageQueueNets("controller");
            public readonly MessageQueueNets LowLevel = new MessageQueueNets("lowlevel");
            public readonly RecordingTerminalIO IO = new RecordingTerminalIO();
            readonly DFS13LinkLayerRs232SM _sm;
            readonly Thread _thread;

            public Harness()
            {
                _sm = new DFS13LinkLayerRs232SM(Controller, LowLevel, IO, new FileAccessService(), 1024);
                // The loop runs on its own background thread, as it does under Open.
                _thread = new Thread(_sm.DoMainLinkLayerLoop) { IsBackground = true };
                _thread.Start();
            }

            public void Feed(params byte[] bytes)
            {
                // The bytes enter the low-level queue as data read from the terminal.
                LowLevel.Send(new DataReceived(Message.Type.DATA) { data = bytes }, false);
            }

            public byte[] NextWrite()
            {
                byte[] written;
                Assert.True(IO.Written.TryTake(out written, WaitMs), "nothing written to the terminal");
                return written;
            }

            public void Dispose()
            {
                // The loop is stopped and joined, so its thread does not outlive the test.
                _sm.StopLinkLayerLoop();
                Assert.True(_thread.Join(WaitMs), "link layer loop did not stop");
            }
        }

        // LRC: XOR over the unescaped payload, then DLE and ETX of the trailer.
        static byte Lrc(byte[] payload)
        {
            // The LRC is worked out before escaping. For example, the payload { 0x41 } gives 0x41
            // ^ 0x10 ^ 0x03 = 0x52.
            return (byte)(payload.Aggregate((byte)0, (a, b) => (byte)(a ^ b)) ^ DLE ^ ETX);
        }

        static byte[] Frame(byte[] payload, byte lrc)
        {
            // A DLE inside the payload is doubled, so the receiver cannot mistake it for the DLE
            // of a frame start or end.
            var escaped = payload.SelectMany(b => b == DLE ? new[] { DLE, DLE } : new[] { b });
            return new[] { DLE, STX }.Concat(escaped).Concat(new[] { DLE, ETX, lrc }).ToArray();
        }

        [Fact]
        public void SentFrameDoublesDleAndEndsWithLrc()
        {
            using (var h = new Harness())
            {
                // Card data frame: 'R', '0', track type '2', then the track "A" DLE "B".
                var cmd = new GuiCommand(GuiCommand.enCommand.GUICMD_TRANSFER_CARDDATA) { TrackType = (byte)'2', TrackData = "A\x10" + "B" };
                h.LowLevel.Send(new DFS13TransferCardDataMessage(cmd), false);

                byte[] payload = { DFS13Message.Cmd.TRANSFER_CARD_DATA, (byte)'0', (byte)'2', (byte)'A', DLE, (byte)'B' };
                // The expected frame has the DLE doubled, while its LRC comes from the payload
                // with a single DLE.
                byte[] expected = { DLE, STX, DFS13Message.Cmd.TRANSFER_CARD_DATA, (byte)'0', (byte)'2', (byte)'A', DLE, DLE, (byte)'B', DLE, ETX, Lrc(payload) };
                Assert.Equal(expected, h.NextWrite());

                // Once the terminal ACKs the frame, the link layer ends the exchange with EOT.
                h.Feed(ACK);
                Assert.Equal(new[] { EOT }, h.NextWrite());
            }
        }

        [Fact]
        public void ReceivedFrameIsAckedAndDeliveredWithSingleDle()
        {
            using (var h = new Harness())
            {
                // A frame with the right LRC is answered with ACK.
                h.Feed(Frame(Payload, Lrc(Payload)));
                Assert.Equal(new[] { ACK }, h.NextWrite());

                // EOT closes the exchange before the test reads the controller queue.
                h.Feed(EOT);
                Message msg = null;
                h.Controller.Receive("test", ref msg, WaitMs);
                var frame = Assert.IsType<DFS13PrintTextMessage>(msg);
                // The delivered data is the unescaped payload, with a single DLE.
                Assert.Equal(Payload, frame.GetData());
            }
        }

        [Fact]
        public void ReceivedFrameWithWrongLrcIsNaked()
        {
            using (var h = new Harness())
            {
                // XOR with 0x5A changes the LRC, so the frame is answered with NAK.
                h.Feed(Frame(Payload, (byte)(Lrc(Payload) ^ 0x5A)));
                Assert.Equal(new[] { NAK }, h.NextWrite());
                // A frame that was NAKed is never delivered to the controller.
                Assert.Equal(0, h.Controller.NumberOfMessagesInQueue());
            }
        }
    }
}
