/*
 * Runs terminal management sessions through BaxiCtrl to the simulator's HTTPS server. The tests
 * check that requests arrive intact, that large answers and uploads cross the link in several
 * frames, and that a stopped server gives an error frame. The tests also cover an answer without
 * Content-Length and the parsing of a long request text by HTTPHeader.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using FENSAREX.BAXI;
using TerminalSim;
using Xunit;

namespace Baxi.Tests
{
    public class ManagementTunnelTests
    {
        /// <summary>
        /// The terminal's management session (SEND_DATA 31/34/36/33) goes through BaxiCtrl's
        /// HostMSTMS to TerminalSim's HTTPS stand-in at the address the open frame names, with the
        /// certificate checked as usual (make-cert.sh makes this machine trust it).
        /// </summary>
        [Fact]
        public void RequestsReachTheHttpsServerAndItsAnswersComeBackInParts()
        {
            // Without the certificate file the session cannot succeed, so the test stops early
            // with a hint on how to make one.
            string pfx = HttpsServer.DefaultCertificatePath;
            Assert.True(File.Exists(pfx), "No certificate for TerminalSim's HTTPS stand-in at " + pfx + ": "
                + HttpsServer.MissingCertificateHint + ", then run the tests again.");
            const string path = "/tms/config?size=20000";
            byte[] upload = ManagementRequest.SampleBody(5000);
            // HostMSTMS answers in parts of up to 6134 bytes; the link must carry such frames.
            using (var session = new TerminalSession(o => o.HttpsPort = 0, b => b.BufferSize = 8192))
            {
                session.OpenReady();
                HttpsServer https = session.Sim.Https;
                // Both requests run in one session, in order, and answers holds their results in
                // the same order.
                var answers = session.Sim.RunManagementSession("127.0.0.1", https.Port,
                    new[] { ManagementRequest.Get(path), ManagementRequest.Post("/tms/upload", upload) });

                ManagementAnswer get = answers[0], post = answers[1];
                string hint = " (a TrustFailure means this machine does not trust the certificate: " + HttpsServer.MissingCertificateHint + ")";
                Assert.True(get.Failure == null && !get.ErrorFrame, get + hint);
                Assert.True(post.Failure == null && !post.ErrorFrame, post + hint);
                // The server records each request with its body length, so a GET shows 0 and the
                // upload shows 5000.
                Assert.Equal(new[] { "GET " + path + " 0", "POST /tms/upload 5000" }, https.Requests);

                Assert.Equal(200, get.Status);
                // The answer is the path plus a newline repeated and cut to 20000 bytes. The path
                // has 22 characters, so 20000 / 23 + 1 = 870 copies give 20010 characters, which
                // are cut back to 20000.
                string expected = string.Concat(Enumerable.Repeat(path + "\n", 20000 / (path.Length + 1) + 1)).Substring(0, 20000);
                Assert.Equal(expected, Encoding.ASCII.GetString(get.Body));
                // 20000 bytes do not fit in one frame, so the answer comes back in several frames.
                Assert.True(get.AnswerFrames > 1, get.ToString());
                Assert.True(get.Checked);

                Assert.Equal(200, post.Status);
                // The 5000-byte upload also crosses in several request frames.
                Assert.True(post.RequestFrames > 1, post.ToString());
                string hash;
                using (var sha = SHA256.Create())
                    hash = string.Concat(sha.ComputeHash(upload).Select(b => b.ToString("X2")));
                // The server answers with the length and the uppercase hex SHA-256 of what it got,
                // which proves the upload arrived byte for byte.
                Assert.Equal("length=5000;sha256=" + hash, Encoding.ASCII.GetString(post.Body));

                // What the terminal got: the handle, requests for the request's next parts, and
                // the answer in partial parts, then the last part.
                string[] received = session.Sim.ReceivedFrames.Select(f => Encoding.ASCII.GetString(f, 0, Math.Min(4, f.Length))).ToArray();
                Assert.Contains("I322", received);
                Assert.Contains("I362", received);
                Assert.Contains("I351", received);
                Assert.Contains("I352", received);

                // With the server stopped, the next session must end in an error frame, and the
                // server's request list must stay unchanged.
                https.Stop();
                ManagementAnswer refused = session.Sim.RunManagementSession("127.0.0.1", https.Port, new[] { ManagementRequest.Get(path) }).Single();
                Assert.True(refused.ErrorFrame, refused.ToString());
                // The error answer is the frame that begins with these 11 characters.
                Assert.Contains(session.Sim.ReceivedFrames, f => f.Length > 11 && Encoding.ASCII.GetString(f, 0, 11) == "I3720000000");
                Assert.Equal(new[] { "GET " + path + " 0", "POST /tms/upload 5000" }, https.Requests);
            }
        }

        [Fact]
        public void AnAnswerWithoutContentLengthComesBackWhole()
        {
            Assert.True(File.Exists(HttpsServer.DefaultCertificatePath), HttpsServer.MissingCertificateHint);
            using (var session = new TerminalSession(o => o.HttpsPort = 0, b => b.BufferSize = 8192))
            {
                session.OpenReady();
                ManagementAnswer get = session.Sim.RunManagementSession("127.0.0.1", session.Sim.Https.Port,
                    new[] { ManagementRequest.Get("/tms/config?size=3000&nolength") }).Single();
                Assert.True(get.Checked, get.ToString());
                Assert.False(get.Headers.ContainsKey("Content-Length"));
            }
        }

        [Fact]
        public void ALongRequestTextKeepsItsBody()
        {
            string body = new string('x', 2000);
            // The 2000-byte body follows the header text, and parsing must keep all of it as Data.
            var header = new HTTPHeader("POST /tms/upload HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: 2000\r\n\r\n" + body);
            Assert.Equal("POST", header.ReqType);
            Assert.Equal(Encoding.ASCII.GetBytes(body), header.Data);
        }
    }
}
