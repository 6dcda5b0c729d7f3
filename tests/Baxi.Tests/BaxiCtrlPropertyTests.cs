/*
 * Checks that the BaudRate setter refuses an unsupported rate: the property then reads -1 and
 * MethodRejectCode holds the baud-rate reject code.
 */
using FENSAREX.BAXI;
using Xunit;

namespace Baxi.Tests
{
    public class BaxiCtrlPropertyTests
    {
        [Fact]
        public void SetterRefusesBadValueWithItsCode()
        {
            var baxi = new BaxiCtrl();
            baxi.BaudRate = 12345;
            Assert.Equal(-1, baxi.BaudRate);
            Assert.Equal(MethodReject.PROPERTY_BAUD_RATE, baxi.MethodRejectCode);
        }
    }
}
