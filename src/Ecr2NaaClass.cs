/*
 * Two plain data shapes whose properties Newtonsoft.Json reads and writes under the short
 * lowercase JSON keys given, not their C# names.
 */
using Newtonsoft.Json;

namespace FENSAREX.BAXI
{
    public class Options
    {
        [JsonProperty("ver")]
        public string Ver { get; set; }
        [JsonProperty("preauthtype")]
        public string Preauthtype { get; set; }
    }

    public class Ecr2Naa
    {
        [JsonProperty("ver")]
        public string Ver { get; set; }

        [JsonProperty("lang")]
        public string Lang { get; set; }
    }
}
