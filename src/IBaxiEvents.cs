/*
 * Defines a COM-visible dispatch-only callback interface with nine notifications, each passing a
 * sender and a typed event-args object and identified by a fixed dispatch id, so late-bound COM
 * clients can receive them.
 */
using System;
using System.Runtime.InteropServices;

namespace FENSAREX.BAXI
{
    /// <summary>
    /// COM clients find this interface by its fixed Guid, so changing the Guid breaks their
    /// registration.
    /// </summary>
    [ComVisible(true)]
    [Guid("CBF502A4-0B56-4B84-A5D5-4D85E6C84BD2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]  // important!
    public interface IBaxiEvents
    {
        /// <summary>
        /// Late-bound clients call by these DispId numbers, so renumbering or reusing one breaks
        /// existing handlers.
        /// </summary>
        [DispId(1)]
        void OnDisplayText(Object sender, DisplayTextEventArgs args);
        [DispId(2)]
        void OnPrintText(Object sender, PrintTextEventArgs args);
        [DispId(3)]
        void OnError(Object sender, BaxiErrorEventArgs args);
        [DispId(4)]
        void OnLocalMode(Object sender, LocalModeEventArgs args);
        [DispId(5)]
        void OnStdRsp(Object sender, StdRspReceivedArgs args);
        [DispId(6)]
        void OnTLDReceived(Object sender, TLDReceivedArgs args);
        [DispId(7)]
        void OnTerminalReady(Object sender, TerminalReadyEventArgs args);
        [DispId(8)]
        void OnLastFinancialResult(Object sender, LastFinancialResultEventArgs args);
        [DispId(9)]
        void OnJsonReceived(Object sender, JsonReceivedArgs args);
    }
}
