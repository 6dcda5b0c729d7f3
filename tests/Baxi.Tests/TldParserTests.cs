/*
 * Checks TLDParser's field building, lookup by tag, field validation and parsing of type names on
 * hand-written ASCII fields.
 */
using System.Linq;
using System.Text;
using FENSAREX.BAXI;
using Xunit;

namespace Baxi.Tests
{
    public class TldParserTests
    {
        static byte[] Ascii(string s) { return Encoding.ASCII.GetBytes(s); }

        [Fact]
        public void BuiltFieldIsFoundAgainByItsTag()
        {
            byte[] first, second, value;
            TLDParser.BuildTLDField(Ascii("4000"), Ascii("XY"), out first);
            TLDParser.BuildTLDField(Ascii("4001"), Ascii("ABC"), out second);
            // A field is tag, US, four-digit value length, US, value, RS; "0003" is a separate
            // literal because \x reads up to four hex digits and would swallow it.
            Assert.Equal(Ascii("4001\x1f" + "0003\x1f" + "ABC\x1e"), second);

            // The tag is found in the second field, after skipping the whole first field in the
            // same buffer.
            Assert.True(TLDParser.GetTLDTag(Ascii("4001"), first.Concat(second).ToArray(), out value));
            Assert.Equal(Ascii("ABC"), value);
        }

        [Theory]
        [InlineData("4001\x1f" + "0003\x1f" + "ABC\x1e", true)]
        [InlineData("4001\x1f" + "0003\x1f" + "ABCX", false)]   // no closing RS
        [InlineData("40A1\x1f" + "0003\x1f" + "ABC\x1e", false)] // tag not digits
        [InlineData("4001-0003\x1f" + "ABC\x1e", false)]          // separator not US
        [InlineData("4001\x1f" + "00\x1e", false)]                // too short
        public void ValidateTldFieldRefusesMalformedField(string field, bool valid)
        {
            Assert.Equal(valid, TLDParser.ValidateTldField(TLDParser.enType.INFO, Ascii(field)));
        }

        [Fact]
        public void UnknownTypeStringIsRefused()
        {
            TLDParser.enType type;
            Assert.False(TLDParser.GetTldTypeFromString("FOO", out type));
            // A failed parse still sets the out value, to NOT_SET.
            Assert.Equal(TLDParser.enType.NOT_SET, type);
        }
    }
}
