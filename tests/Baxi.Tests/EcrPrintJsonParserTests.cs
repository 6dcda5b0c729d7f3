/*
 * Feeds large print JSON to renderECRPrintJsonMsg and checks that every chunk fits the maximum,
 * carries the right "more" flag and keeps all the row data in order.
 */
using System.Linq;
using FENSAREX.BAXI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Baxi.Tests
{
    public class EcrPrintJsonParserTests
    {
        [Fact]
        public void LargePrintJsonIsSplitIntoChunksThatFitAndKeepEveryRow()
        {
            const int maxSize = ECRPrintJsonParser.JSON_ITU_PRINT_MAXIMUM_DATA_TOTAL_LENGTH;
            const string prefix = "1>20000000";   // subFunction "1>" plus the fixed "20000000"
            // Each row is "row NNN " plus 40 x's, which is 48 characters, so 80 rows give JSON of
            // about 5 to 7 thousand characters.
            var rows = Enumerable.Range(0, 80).Select(i => "row " + i.ToString("D3") + " " + new string('x', 40)).ToList();
            string json = new JObject(new JProperty("printmsg", new JObject(
                new JProperty("ver", "1"),
                new JProperty("rows", new JArray(rows.Select(r => new JObject(new JProperty("type", "text"), new JProperty("data", r)))))))).ToString(Newtonsoft.Json.Formatting.None);
            // Pins the input size so that the split into several parts is what gets tested.
            Assert.InRange(json.Length, 5000, 7000);

            var parts = ECRPrintJsonParser.renderECRPrintJsonMsg(json, "1>", maxSize).ToList();

            Assert.True(parts.Count > 1);
            var printed = parts.SelectMany((p, i) =>
            {
                Assert.StartsWith(prefix, p.Data);
                string chunk = p.Data.Substring(prefix.Length);
                Assert.True(chunk.Length <= maxSize, "chunk " + i + " is " + chunk.Length + " long");
                var msg = JObject.Parse(chunk)["printmsg"];
                // Every chunk except the last has more=1 and the last has 0, which tells the
                // reader where the receipt ends.
                Assert.Equal(i == parts.Count - 1 ? 0 : 1, (int)msg["more"]);
                return msg["rows"].Select(r => (string)r["data"]);
            }).ToList();
            // Comparing the full list proves that no row is lost, duplicated or reordered across
            // the chunks.
            Assert.Equal(rows, printed);
        }

        [Fact]
        public void LongRowIsSplitIntoPiecesThatFit()
        {
            const int maxSize = ECRPrintJsonParser.JSON_ITU_PRINT_MAXIMUM_DATA_TOTAL_LENGTH;
            string data = new string('x', 10000);
            string json = "{\"printmsg\":{\"ver\":\"1.0\",\"rows\":[{\"type\":\"text\",\"data\":\"" + data + "\"}]}}";

            var parts = ECRPrintJsonParser.renderECRPrintJsonMsg(json, "1>", maxSize).ToList();

            Assert.True(parts.Count > 2);
            // 10 is the length of the "1>20000000" prefix that each part starts with.
            Assert.All(parts, p => Assert.True(p.Data.Length - 10 <= maxSize, "chunk is " + (p.Data.Length - 10) + " long"));
            // A single row longer than a chunk is cut into pieces across the parts; joining the
            // data pieces in order must give back all 10000 characters.
            Assert.Equal(data, string.Concat(parts.Select(p => (string)JObject.Parse(p.Data.Substring(10))["printmsg"]["rows"][0]["data"])));
        }
    }
}
