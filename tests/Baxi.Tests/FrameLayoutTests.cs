/*
 * Checks the byte layout of the transfer-amount and administration frames built from a GuiCommand.
 */
using System.Linq;
using FENSAREX.BAXI;
using Xunit;

namespace Baxi.Tests
{
    public class FrameLayoutTests
    {
        static string Text(byte[] bytes)
        {
            // Each byte becomes the char with the same code, so the frame can be compared as a
            // string.
            return new string(bytes.Select(b => (char)b).ToArray());
        }

        [Fact]
        public void TransferAmountLayout()
        {
            var cmd = new GuiCommand(GuiCommand.enCommand.GUICMD_TRANSACTION)
            {
                OperID = "1234", Type1 = 0x30, Amount1 = 12345, Type2 = 0x30, Type3 = 0x30
            };
            byte[] bytes;
            new DFS13TransferAmountMessage(cmd).GetByteArray(out bytes);

            // 0x30 is the character '0'. The first amount is written as 11 zero-padded digits, so
            // 12345 becomes 00000012345, and the two amounts that are not set stay as 11 spaces
            // each.
            string expected = "Q" + new string('0', 20) + "1234" + "0" + "0" + "00000012345"
                + "0" + new string(' ', 11) + "0" + new string(' ', 11);
            Assert.Equal(expected, Text(bytes));
        }

        [Fact]
        public void AdministrationLayoutWithAndWithoutOptionalData()
        {
            var cmd = new GuiCommand(GuiCommand.enCommand.GUICMD_ADMINISTRATION) { OperID = "1234", AdminCode = (int)AdministrationFunctions.END_OF_DAY };
            // The header is 'S', 20 zeros, the operator id, '0' and then the end-of-day admin code
            // as "10".
            string header = "S" + new string('0', 20) + "1234" + "0" + "10";
            byte[] bytes;

            new DFS13AdministrationMessage(cmd).GetByteArray(out bytes);
            Assert.Equal(header, Text(bytes));

            cmd.OptionalData = "{\"x\":1}";
            new DFS13AdministrationMessage(cmd).GetByteArray(out bytes);
            // Optional data is added only when set, after a 0x1C separator.
            Assert.Equal(header + "\x1c" + "{\"x\":1}", Text(bytes));
        }
    }
}
