/*
 * Declares the delegate types through which the BAXI code raises events and calls back into its
 * host. Most follow the sender-plus-arguments pattern with a matching event-args type, while a few
 * take plain values such as a terminal id or a byte buffer. Delegates marked ComVisible(false) are
 * left out of COM type libraries; the unmarked public ones keep the assembly's default COM
 * visibility.
 */
using System.Runtime.InteropServices;

namespace FENSAREX.BAXI
{
    [ComVisible(false)]
    public delegate void ActivateBTCompanionEventHandler(object sender, ActivateBTCompanionEventArgs args);

    [ComVisible(false)]
    public delegate void BankModeTransactionStatusEventHandler(object sender, BankModeTransactionStatusEventArgs e);

    [ComVisible(false)]
    public delegate void BarcodeReaderEventHandler(object sender, BarcodeReaderEventArgs args);

    [ComVisible(false)]
    public delegate void BaxiErrorEventHandler(object sender, BaxiErrorEventArgs args);

    [ComVisible(false)]
    public delegate void BaxiEventHandler();

    public delegate void DataReceivedCallback(byte[] data);

    /// <summary>
    /// Internal, so only code inside this assembly can declare or raise events with the device
    /// arrival and removal signatures.
    /// </summary>
    internal delegate void DeviceArrivedEventHandler(object sender, DeviceArrivedEventArgs e);

    internal delegate void DeviceRemovedEventHandler(object sender, DeviceRemovedEventArgs e);

    public delegate void DisconnectTerminalEventHandler(string terminalId);

    [ComVisible(false)]
    public delegate void DisplayTextEventHandler(object sender, DisplayTextEventArgs e);

    /// <summary>
    /// Returns bool, so if several handlers are attached, invoking the multicast delegate yields
    /// only the last handler's result.
    /// </summary>
    public delegate bool IsOpenDelegateEventHandler(string terminalId);

    [ComVisible(false)]
    public delegate void JsonReceivedHandler(object sender, JsonReceivedArgs args);

    [ComVisible(false)]
    public delegate void KeepAliveReceivedHandler(object sender);

    [ComVisible(false)]
    public delegate void LastFinancialResultEventHandler(object sender, LastFinancialResultEventArgs args);

    [ComVisible(false)]
    public delegate void LocalModeEventHandler(object sender, LocalModeEventArgs args);

    public delegate void LocalModePreChecksEventHandler(object sender, LocalModeEventArgs args);

    [ComVisible(false)]
    public delegate void PrintTextEventHandler(object sender, PrintTextEventArgs args);

    public delegate void SendMessageToTerminalEventHandler(string terminalId, byte[] buffer, int length);

    [ComVisible(false)]
    public delegate void StdRspReceivedHandler(object sender, StdRspReceivedArgs args);

    [ComVisible(false)]
    public delegate void TLDReceivedHandler(object sender, TLDReceivedArgs args);

    [ComVisible(false)]
    public delegate void TerminalReadyEventHandler(object sender, TerminalReadyEventArgs args);
}
