// Stand-in for the payment terminal / payment host, used for trying and testing the library.
// It is not a terminal: it speaks the library's link layer and frames and computes every answer
// from what it receives. This file: the command line and the stdin commands.
using System;
using System.Globalization;
using System.Threading;

namespace TerminalSim
{
    /// <summary>
    /// Runs the terminal simulator from the command line. Main parses the options, starts a
    /// Simulator and reads commands from stdin on a background thread. It stops the simulator once
    /// "quit", "exit" or Ctrl+C sets the one shared event; Ctrl+C sets Cancel so the process lives
    /// long enough for Stop to run. Parse returns null for --help, which prints the usage and exits
    /// 0, and a bad option exits 2. When stdin closes, the simulator keeps running until it is
    /// killed.
    /// </summary>
    public static class Program
    {
        private const string Usage = @"TerminalSim: stand-in payment terminal (and payment host) for trying and testing the library.

Usage: mono TerminalSim.exe [options]
  --tid ID              terminal id (default 12345678)
  --connect HOST:PORT   connect to the library's socket listener (default mode, 127.0.0.1:6001)
  --listen PORT         be the message router: listen for the library's TcpIO (MsgRouterPort, e.g. 6000)
  --serial DEVICE       use a serial device, e.g. a socat pty end (no length prefix)
  --baud N              serial baud rate (default 57600)
  --host-port PORT      also be the payment host on PORT (the library's HostPort, e.g. 9670)
  --decline AMOUNT      the host declines this amount, in minor units (12345 = 123.45)
  --host-timeout S      host timeout written into SEND_DATA 10 (default 20)
  --connect-retry S     keep trying to connect this long, 0 = for ever (default 30)
  --keepalive S         keep-alive interval towards the socket listener, 0 = none (default 2)
  --sw-version V        software version, SRR tag 1005 (default 1.0.0)
  --term-type T         terminal type, SRR tag 1004 (default TerminalSim)
  --encoding E          ISO-8859-1 (default) or UTF-8, announced in the SRR ""od"" attributes
  --issuerid-len N      issuer id length announced and used in results (default 2)
  --issuer-id N         issuer id in results (default 3)
  --pan DIGITS          card number used in results (default 4925000000000004)
  --https-port PORT     also be the HTTPS management server on 127.0.0.1:PORT (certificate: make-cert.sh)
  --https-cert FILE     its .pfx (default $TERMINALSIM_PFX or ~/.terminalsim/terminalsim.pfx)
  --quiet               no log on the console
  --help                this text

Commands on stdin, one a line:
  display TEXT          send a display text
  barcode TEXT          send a barcode reader text
  reboot                send a terminal status TLD with the reboot tag (1016)
  tms HOST:PORT GET PATH | POST PATH SIZE [; ...]
                        management session through the library (e.g. GET /cfg?size=20000)
  quit                  stop and exit
Without stdin it runs until killed.";

        public static int Main(string[] args)
        {
            SimulatorOptions o;
            try { o = Parse(args); }
            catch (Exception e) { Console.Error.WriteLine(e.Message); Console.Error.WriteLine("Try --help."); return 2; }
            if (o == null) { Console.WriteLine(Usage); return 0; }

            var sim = new Simulator(o);
            var quit = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
            sim.Start();
            new Thread(() => ReadCommands(sim, quit)) { IsBackground = true, Name = "stdin" }.Start();
            quit.Wait();
            sim.Stop();
            return 0;
        }

        private static void ReadCommands(Simulator sim, ManualResetEventSlim quit)
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                int space = line.IndexOf(' ');
                string word = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
                string rest = space < 0 ? "" : line.Substring(space + 1);
                switch (word)
                {
                    case "": break;
                    case "display": Report(word, sim.SendDisplayText(rest)); break;
                    case "barcode": Report(word, sim.SendBarcode(rest)); break;
                    case "reboot": Report(word, sim.SendRebootStatus()); break;
                    case "tms": ManagementCommand.Run(sim, rest); break;
                    case "quit": case "exit": quit.Set(); return;
                    default: Console.WriteLine("commands: display TEXT | barcode TEXT | reboot | tms HOST:PORT GET PATH | quit"); break;
                }
            }
            // stdin closed: keep running until killed
        }

        private static void Report(string command, bool ok) { if (!ok) Console.WriteLine(command + ": not acknowledged"); }

        /// <summary>Options from the command line; null for --help.</summary>
        public static SimulatorOptions Parse(string[] args)
        {
            var o = new SimulatorOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(a + " needs a value");
                int Int() => int.Parse(Next(), CultureInfo.InvariantCulture);
                switch (a)
                {
                    case "--help": case "-h": case "/?": return null;
                    case "--tid": o.TerminalId = Next(); break;
                    case "--connect":
                        string hp = Next();
                        int colon = hp.LastIndexOf(':');
                        if (colon < 0) o.ConnectPort = int.Parse(hp);
                        else { o.ConnectHost = hp.Substring(0, colon); o.ConnectPort = int.Parse(hp.Substring(colon + 1)); }
                        o.Mode = ConnectionMode.Connect;
                        break;
                    case "--listen": o.ListenPort = Int(); o.Mode = ConnectionMode.Listen; break;
                    case "--serial": o.SerialDevice = Next(); o.Mode = ConnectionMode.Serial; break;
                    case "--baud": o.BaudRate = Int(); break;
                    case "--host-port": o.HostPort = Int(); break;
                    case "--decline": o.DeclinedAmount = long.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--host-timeout": o.HostTimeoutSeconds = Int(); break;
                    case "--connect-retry": o.ConnectRetrySeconds = Int(); break;
                    case "--keepalive": o.KeepAliveSeconds = Int(); break;
                    case "--sw-version": o.SoftwareVersion = Next(); break;
                    case "--term-type": o.TerminalType = Next(); break;
                    case "--encoding": o.Encoding = Next(); break;
                    case "--issuerid-len": o.IssuerIdLength = Int(); break;
                    case "--issuer-id": o.IssuerId = Int(); break;
                    case "--pan": o.CardPan = Next(); break;
                    case "--https-port": o.HttpsPort = Int(); break;
                    case "--https-cert": o.HttpsCertificate = Next(); break;
                    case "--quiet": o.LogToConsole = false; break;
                    default: throw new ArgumentException("unknown option " + a);
                }
            }
            return o;
        }
    }
}
