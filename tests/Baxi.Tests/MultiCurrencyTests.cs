/*
 * Loads MultiCurrency.xml from a fresh temporary folder and checks both the mapping it yields and
 * the error code returned for each kind of bad file. xUnit builds a new instance for each test, so
 * the constructor gives every test its own empty folder and Dispose deletes it with everything
 * written.
 */
using System;
using System.IO;
using FENSAREX.BAXI;
using Xunit;

namespace Baxi.Tests
{
    public class MultiCurrencyTests : IDisposable
    {
        // Read as path + "MultiCurrency.xml", so the folder ends with a separator.
        readonly string _dir = Path.Combine(Path.GetTempPath(), "baxi-mc-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        public MultiCurrencyTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { Directory.Delete(_dir, true); }

        void WriteXml(string xml) { File.WriteAllText(_dir + "MultiCurrency.xml", xml); }

        [Fact]
        public void GoodFileLoadsPansAndCurrencies()
        {
            // Card number prefixes for terminal 0001; FindPAN(522200) below is answered from this
            // list.
            File.WriteAllLines(_dir + "nok.txt", new[] { "457100", "522200" });
            // On Linux the currency file is taken relative to the folder, elsewhere as written.
            string currencyFile = Conversions.IsRunningLinux() ? "nok.txt" : _dir + "nok.txt";
            WriteXml("<MultiCurrency>"
                + "<Terminal OperID=\"0001\" CurrencyCode=\"578\" CurrencyFile=\"" + currencyFile + "\"/>"
                + "<Terminal OperID=\"0002\" CurrencyCode=\"752\"/>"
                + "</MultiCurrency>");
            var mc = new MultiCurrency();

            // A good file returns 1, unlike the MethodReject codes the theory below expects.
            Assert.Equal(1, mc.ReadMultiCurrencyToMemory(_dir));
            Assert.Equal("0001", mc.FindPAN(522200));
            Assert.Equal("0002", mc.FindPAN(999999));   // terminal without a currency file is the fallback
            Assert.Equal("578", mc.FindCurrency("0001"));
            Assert.Equal("752", mc.FindCurrency("0002"));
        }

        [Theory]
        [InlineData("<MultiCurrency><Terminal OperID=", MethodReject.MULTI_CURRENCY_XML_ERROR)]
        [InlineData("<MultiCurrency><Terminal CurrencyCode=\"578\"/></MultiCurrency>", MethodReject.MULTI_CURRENCY_OPERID_MISSING)]
        [InlineData("<MultiCurrency><Terminal OperID=\"0001\"/></MultiCurrency>", MethodReject.MULTI_CURRENCY_CURRENCYCODE_MISSING)]
        [InlineData("<MultiCurrency><Terminal OperID=\"0001\" CurrencyCode=\"578\" CurrencyFile=\"missing.txt\"/></MultiCurrency>", MethodReject.MULTI_CURRENCY_FILE_NOT_EXISTING)]
        [InlineData(null, MethodReject.MULTI_CURRENCY_FILE_ERROR)]
        public void BadFileGivesItsErrorCode(string xml, int expected)
        {
            // In the null row no XML is written, so the read fails with FILE_ERROR for a missing
            // file, while the truncated first row gives XML_ERROR.
            if (xml != null)
                WriteXml(xml);
            Assert.Equal(expected, new MultiCurrency().ReadMultiCurrencyToMemory(_dir));
        }
    }
}
