/*
 * Configures one BaxiCtrl through its properties, opens it, waits for the terminal to report
 * ready, runs four requests one after another and then closes. Each request method only returns
 * whether the control accepted it. The real outcome arrives later as an event, so the handlers
 * signal wait handles and Run blocks on the handle that belongs to each request.
 */
using System;
using System.Text;
using System.Threading;
using FENSAREX.BAXI;

namespace EcrDemo
{
    /// <summary>
    /// The library's example: a till that opens the terminal, makes a purchase and an end of day,
    /// asks for the terminal ID by TLD and sends a JSON request, printing every event, then closes.
    /// Start TerminalSim first (see README).
    /// </summary>
    class Program
    {
        /// <summary>
        /// Signalled by OnLocalMode, which is how the purchase and the end of day show they have
        /// finished. It is auto-reset, so each wait uses up one signal and the next request waits
        /// for its own.
        /// </summary>
        static readonly AutoResetEvent Result = new AutoResetEvent(false);
        static readonly AutoResetEvent Answer = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset, so once the terminal has reported ready it stays signalled.
        /// </summary>
        static readonly ManualResetEvent Ready = new ManualResetEvent(false);

        static int Main(string[] args)
        {
            // Assigning these properties marks the settings as set by hand, so Open fills the rest
            // from defaults rather than the ini file. The first argument picks the listener port:
            // "EcrDemo 6002" listens on 6002. A non-numeric argument makes int.Parse throw.
            var baxi = new BaxiCtrl
            {
                LogFilePath = "baxilogs",
                VendorInfoExtended = "ECR;Demo;1.0;ECR1;",
                HostIpAddress = "127.0.0.1",
                HostPort = 9670,
                SocketListener = 1,
                SocketListenerPort = args.Length > 0 ? int.Parse(args[0]) : 6001,
            };
            // Every handler runs on the control's dispatch thread, not on Main's thread.
            baxi.OnTerminalReady += (s, e) => { Console.WriteLine("TerminalReady, terminal " + baxi.TerminalID); Ready.Set(); };
            baxi.OnDisplayText += (s, e) => Console.WriteLine("Display: " + e.DisplayText);
            baxi.OnPrintText += (s, e) => Console.WriteLine("Print:\n" + e.PrintText);
            baxi.OnLocalMode += (s, e) => { Console.WriteLine("LocalMode: result " + e.Result + ", total " + e.TotalAmount); Result.Set(); };
            baxi.OnLastFinancialResult += (s, e) => Console.WriteLine("LastFinancialResult: " + e.ResultData);
            baxi.OnStdRsp += (s, e) => Console.WriteLine("StdRsp: " + e.Response);
            baxi.OnBarcodeReader += (s, e) => Console.WriteLine("Barcode: " + e.BarcodeText);
            // Only a TLD of type RESP ends the TLD request; any other TLD is just printed.
            baxi.OnTLDReceived += (s, e) => { Console.WriteLine("TLD " + e.TldType + ": " + Encoding.ASCII.GetString(e.TldData)); if (e.TldType == "RESP") Answer.Set(); };
            baxi.OnJsonReceived += (s, e) => { Console.WriteLine("JSON: " + e.JsonString); Answer.Set(); };
            baxi.OnError += (s, e) => Console.WriteLine("Error " + e.ErrorCode + ": " + e.ErrorString);

            if (baxi.Open() != 1)
            {
                Console.WriteLine("Open refused: " + baxi.MethodRejectCode + " " + baxi.MethodRejectInfo);
                return 1;
            }
            Console.WriteLine("Open, waiting for the terminal on port " + baxi.SocketListenerPort);
            // If the terminal is not ready within 30 seconds, no request is sent and the demo goes
            // straight to Close.
            if (Ready.WaitOne(30000))
            {
                Run("Purchase", baxi.TransferAmount(new TransferAmountArgs { OperID = "0000", Type1 = 0x30, Amount1 = 12345, Type2 = 0x30, Type3 = 0x30 }), baxi, Result);
                Run("End of day", baxi.Administration(new AdministrationArgs((int)AdministrationFunctions.END_OF_DAY, "0000")), baxi, Result);
                Run("TLD request", baxi.SendTld(new SendTldArgs("REQ", TLDParser.TLD_TAG_TERMINAL_ID)), baxi, Answer);
                Run("JSON request", baxi.SendJson(new SendJsonArgs("{\"ping\":\"1\"}", "1>")), baxi, Answer);
            }
            baxi.Close();
            Console.WriteLine("Closed");
            // The log files are written in the background; give the writer a moment before exit.
            Thread.Sleep(1000);
            return 0;
        }

        /// <summary>
        /// Prints "Purchase" on acceptance or "Purchase refused: code info" otherwise. It waits up
        /// to 30 seconds for the event, but only after an acceptance. A timeout is not reported,
        /// and the next request starts anyway.
        /// </summary>
        static void Run(string what, int accepted, BaxiCtrl baxi, AutoResetEvent end)
        {
            Console.WriteLine(what + (accepted == 1 ? "" : " refused: " + baxi.MethodRejectCode + " " + baxi.MethodRejectInfo));
            if (accepted == 1)
                end.WaitOne(30000);
        }
    }
}
