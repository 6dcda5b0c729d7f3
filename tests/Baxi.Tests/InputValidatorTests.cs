/*
 * Checks that InputValidator accepts a full set of valid settings, and names exactly the one bad
 * setting or argument through its reject code.
 */
using FENSAREX.BAXI;
using Xunit;

namespace Baxi.Tests
{
    public class InputValidatorTests
    {
        static BaxiCtrl ValidBaxi()
        {
            // Every field here passes validation, so each test changes one field and expects the
            // reject code for that field alone.
            return new BaxiCtrl
            {
                _LogFilePrefix = "baxilog", _LogFilePath = "/tmp/baxilogs", _HostIpAddress = "127.0.0.1",
                _VendorInfoExtended = "ECR;Demo;1.0;ECR1;", _MsgRouterIpAddress = "127.0.0.1", _TraceLevel = 3,
                _BaudRate = 57600, _ComPort = 1, _DeviceString = "SAGEM Telium", _HostPort = 9670,
                _IndicateEotTransaction = 1, _CutterSupport = 1, _PrinterWidth = 38, _DisplayWidth = 20,
                _PowerCycleCheck = 0, _TidSupervision = 0, _AutoGetCustomerInfo = 0, _TerminalReady = 1,
                _UseDisplayTextID = 1, _UseExtendedLocalMode = 1, _MsgRouterOn = 0, _MsgRouterPort = 6000,
                _UseSplitDisplayText = 0, _AlwaysUseTotalAmountInExtendedLM = 0, _ClientID = "ECR1",
                _SocketListener = 0, _BluetoothTunnel = 0, _SocketListenerPort = 6001, _LinkControlTimeout = 7,
            };
        }

        [Fact]
        public void OpenValidationNamesTheOneBadSetting()
        {
            var validator = new InputValidator();
            // 0 means every setting passed.
            Assert.Equal(0, validator.ValidateForOpen(ValidBaxi()));

            var badVendor = ValidBaxi();
            badVendor._VendorInfoExtended = "ECR;Demo;1.0;ECR1";   // three separators, four needed
            Assert.Equal(MethodReject.PROPERTY_VENDOR_INFO_EXTENDED, validator.ValidateForOpen(badVendor));

            var badHostPort = ValidBaxi();
            // Port 80 is refused as a host port while 9670 passes.
            badHostPort._HostPort = 80;
            Assert.Equal(MethodReject.PROPERTY_HOST_PORT, validator.ValidateForOpen(badHostPort));
        }

        [Fact]
        public void TransferAmountRefusesNonDigitOperId()
        {
            var cmd = new GuiCommand(GuiCommand.enCommand.GUICMD_TRANSACTION)
            {
                OperID = "12a4", Type1 = 0x30, Amount1 = 100, Type2 = 0x30, Type3 = 0x30
            };
            // The operator id must be all digits, so one letter gives the operator id reject.
            Assert.Equal(MethodReject.ARG_INVALID_OPERID, new InputValidator().ValidateForTransferAmount(cmd));
        }
    }
}
