/*
 * Newtonsoft.Json contracts for terminal attributes nested under "od" and then "termattr", whose
 * "mtid" object carries terminal id, language, country code and currency strings.
 */
using System.Windows.Forms;

using Newtonsoft.Json;

using System.ComponentModel;

using System.Text;



namespace FENSAREX.BAXI
{
    public class PayAtTableTidInfo
    {
        [JsonProperty("tid")]
        public string Tid { get; set; }

        [JsonProperty("lang")]
        public string Lang { get; set; }

        [JsonProperty("countrycode")]
        public string CountryCode { get; set; }

        [JsonProperty("curr")]
        public string Curr { get; set; }
    }

    public class PayAtTableTermAttrInfo
    {
        [JsonProperty("ver")]
        public string Ver { get; set; }

        /// <summary>
        /// Integer fields: a missing key leaves 0, and a JSON value that cannot be read as an
        /// integer fails deserialization.
        /// </summary>
        [JsonProperty("pay_table")]
        public int PayTable { get; set; }

        [JsonProperty("tids")]
        public int Tids { get; set; }

        /// <summary>
        /// Null when "mtid" is absent from the JSON.
        /// </summary>
        [JsonProperty("mtid")]
        public PayAtTableTidInfo Mtid { get; set; }

        /// <summary>
        /// Populate with DefaultValue(2) means JSON without issuerid_len yields 2 instead of 0,
        /// while an explicit "issuerid_len": 4 still gives 4.
        /// </summary>
        [JsonProperty("issuerid_len", DefaultValueHandling = DefaultValueHandling.Populate), DefaultValue(2)]
        public int issIdLen { get; set; }

        [JsonProperty("hostip")]
        public string HostIp { get; set; }  // IP address in string format

        [JsonProperty("hostport")]
        public int HostPort { get; set; }

        [JsonProperty("encoding")]
        public string Encoding { get; set; }

    }

    public class PayAtTableTermAttr
    {
        [JsonProperty("ver")]
        public string Ver { get; set; }
        [JsonProperty("termattr")]
        public PayAtTableTermAttrInfo TermAttr { get; set; }

    }

    public class PayAtTableOptionalData
    {
        [JsonProperty("od")]
        public PayAtTableTermAttr Od { get; set; }
    }
}
