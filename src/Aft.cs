/*
 * Newtonsoft.Json data contracts for an optional-data block whose JSON nests one object inside the
 * next: the root's "od" holds an object with "nets", then "ch13", "ta", "o", "ecr2psp" and finally
 * "aft", which carries the string fields. Each level from "od" down has its own "ver" string next
 * to its child. The JsonProperty names fix the wire keys, so renaming a C# property leaves the
 * JSON unchanged, while changing an attribute string changes the key.
 */
using System.Windows.Forms;

using Newtonsoft.Json;



namespace FENSAREX.BAXI
{
    /// <summary>
    /// Leaf of the chain. Every field is a string, so numeric-looking values such as mmfee are
    /// written and read as JSON strings. An unset property stays null and, under Newtonsoft's
    /// default null handling, is written as null rather than left out.
    /// </summary>
    public class Aft
    {
        // ver
        [JsonProperty("ver")]
        public string Ver { get; set; }

        // ttype
        [JsonProperty("ttype")]
        public string Ttype { get; set; }   

        // sref
        [JsonProperty("sref")]
        public string Sref { get; set; }    

        // sname
        [JsonProperty("sname")]
        public string Sname { get; set; }    

        // scity
        [JsonProperty("scity")]
        public string Scity { get; set; }    

        // sstate
        [JsonProperty("sstate")]
        public string Sstate { get; set; }    

        // scountry
        [JsonProperty("scountry")]
        public string Scountry { get; set; }   

        // saddr
        [JsonProperty("saddr")]
        public string Saddr { get; set; }   

        // rname
        [JsonProperty("rname")]
        public string Rname { get; set; }   

        // tcategory
        [JsonProperty("tcategory")]
        public string Tcategory { get; set; }  

        // tpurpose
        [JsonProperty("tpurpose")]
        public string Tpurpose { get; set; }   

        // albname
        [JsonProperty("albname")]
        public string Albname { get; set; }   

        // mmfee
        [JsonProperty("mmfee")]
        public string Mmfee { get; set; }   

        // saccn
        [JsonProperty("saccn")]
        public string Saccn { get; set; }   
    }

    /// <summary>
    /// Wraps the leaf under the key "aft"; a null Aft serializes as "aft": null instead of being
    /// omitted.
    /// </summary>
    public class Ecr2Psp
    {
        // ver
        [JsonProperty("ver")]
        public string Ver { get; set; }

        // aft
        [JsonProperty("aft")]
        public Aft Aft { get; set; }
    }

    public class O
    {
        // ver
        [JsonProperty("ver")]
        public string Ver { get; set; }

        // ecr2psp
        [JsonProperty("ecr2psp")]
        public Ecr2Psp Ecr2Psp { get; set; }
    }

    public class Ta
    {
        // ver
        [JsonProperty("ver")]
        public string Ver { get; set; }

        // o
        [JsonProperty("o")]
        public O O { get; set; }
    }

    public class Ch13
    {
        // ver
        [JsonProperty("ver")]
        public string Ver { get; set; }

        // ta
        [JsonProperty("ta")]
        public Ta Ta { get; set; }
    }

    public class Nets
    {
        // ver
        [JsonProperty("ver")]
        public string Ver { get; set; }

        // ch13
        [JsonProperty("ch13")]
        public Ch13 Ch13 { get; set; }
    }

    public class TransferAmountAttr
    {
        // ver
        [JsonProperty("ver")]
        public string Ver { get; set; }

        // nets
        [JsonProperty("nets")]
        public Nets Nets { get; set; }
    }

    public class TransferAmountOptionalData
    {
        [JsonProperty("od")]
        public TransferAmountAttr Od { get; set; }
    }
}
