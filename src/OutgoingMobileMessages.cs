/*
 * Builds the JSON sent to the mobile side and parses the payment and merchant data used to fill
 * it. Most message classes derive from OutgoingMobileMessage, set Type in their constructor and
 * pass an anonymous data object to CreateJson, which wraps it as {type, version, data}. The two
 * payment-response classes build the same envelope themselves with type OnPaymentResponse.
 * Anonymous member names become JSON property names unchanged, so their casing is part of the wire
 * format. MerchantInformation is filled by Parse and handed to the session-start messages, which
 * read its properties only when ToJSON runs.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FENSAREX.BAXI
{
    /// <summary>
    /// Unlike OnSessionStartMessageWithOptionalData, this omits merchantId and any payment block.
    /// </summary>
    public class OnSessionStartMessage : OutgoingMobileMessage
    {
        private MerchantInformation merchantInfo;

        public OnSessionStartMessage(MerchantInformation merchantInfo)
        {
            this.merchantInfo = merchantInfo;
            Type = "OnSessionStart";
        }

        public string ToJSON()
        {
            // Produces data.merchantInfo with the keys Name, Logo, Chain, ParentCompany, Gln and
            // Issuers. Issuers is a JObject, so it is written as nested JSON, or as null if Parse
            // never set it. merchantInfo must be non-null because its members are read here.
            var data = new {
                merchantInfo = new {
                    merchantInfo.Name, merchantInfo.Logo, merchantInfo.Chain, merchantInfo.ParentCompany, merchantInfo.Gln, merchantInfo.Issuers
                }
            };

            return CreateJson(data);
        }
    }

    public class OutgoingMobileMessage
    {
        public string Type { get; set; }
        public string Version { get; set; }

        public OutgoingMobileMessage()
        {
            // Every derived message starts with this version, and a subclass may overwrite it
            // after construction.
            Version = "1.23";
        }

        /// <summary>
        /// For example, Type "OnSetData" with data {Id="7", Status="OK", Reason=""} serializes as
        /// {"type":"OnSetData","version":"1.23","data":{"Id":"7","Status":"OK","Reason":""}}.
        /// </summary>
        protected string CreateJson(Object dataField)
        {
            return JsonConvert.SerializeObject(new
            {
                type = this.Type,
                version = this.Version,
                data = dataField
            });
        }
    }

    /// <summary>
    /// Does not derive from OutgoingMobileMessage, so its type and version are fixed inside
    /// ToMobileJSON.
    /// </summary>
    class OnPaymentFailureMessage
    {
        private string msg = null;
        private System.Net.WebException webException;

        public OnPaymentFailureMessage(String message, System.Net.WebException webException)
        {
            this.msg = message;
            this.webException = webException;
        }

        /// <summary>
        /// The output has the shape
        /// {"type":"OnPaymentResponse","version":"1.23","data":{"status":"DECLINED","reason":{"error":…,"exception":…}}}.
        /// webException must be non-null because its ToString is called here.
        /// </summary>
        internal string ToMobileJSON()
        {
            string type = "OnPaymentResponse";
            string version = "1.23";
            string status = "DECLINED";
            var reason = new {
                error = msg,
                exception = webException.ToString()
            };

            var data = new
            {
                status = status,
                reason = reason
            };

            return JsonConvert.SerializeObject(new {
                type = type,
                version = version,
                data = data
            });
        }
    }

    class OnPaymentSuccessMessage
    {
        /// <summary>
        /// Both "details" and "receipt" feed DecodePaymentDetails. A field present in both takes
        /// the value from whichever key comes later in the JSON, and rows from both are appended to
        /// Receipt. Invalid JSON makes the constructor throw.
        /// </summary>
        public OnPaymentSuccessMessage(string json)
        {
            JObject dataObject = JObject.Parse(json);

            foreach (var keyVal in dataObject)
            {
                string key = keyVal.Key;
                string value = keyVal.Value.ToString();
                if (key.Equals("details"))
                {
                    DecodePaymentDetails(value);
                }
                else if(key.Equals("receipt"))
                {
                    DecodePaymentDetails(value);
                }
                else if(key.Equals("error"))
                {
                    Error = value;
                }
            }
        }

        /// <summary>
        /// The section arrives as text and is re-parsed, so it may be an object or a string holding
        /// object text. Each key is tested with its own if, and unrecognised keys are ignored.
        /// </summary>
        private void DecodePaymentDetails(string json) {
            JObject dataObject = JObject.Parse(json);

            foreach (var keyVal in dataObject)
            {
                string key = keyVal.Key;
                string value = keyVal.Value.ToString();
                if (key.Equals("paymentMethodName"))
                {
                    Name = value;
                }
                if (key.Equals("issuerId"))
                {
                    IssuerID = value;
                }
                if (key.Equals("authorizationId"))
                {
                    this.AuthorizationId = value;
                }
                if (key.Equals("amount"))
                {
                    Amount = value;
                }
                if (key.Equals("amountStr"))
                {
                    AmountString = value;
                }
                if (key.Equals("currencyCode"))
                {
                    CurrencyCode = value;
                }
                if (key.Equals("transactionId"))
                {
                    TransactionId = value;
                }
                if (key.Equals("merchantId"))
                {
                    MerchantID = value;
                }
                if (key.Equals("maskedPan"))
                {
                    MaskedPAN = value;
                }
                if (key.Equals("timestamp"))
                {
                    TimeStamp = value;
                }

                if (key.Equals("rows")) //json array
                {
                    // rows must be a JSON array, or the cast throws InvalidCastException. Each row
                    // is appended followed by CRLF; for example, ["A","B"] adds "A\r\nB\r\n".
                    // Receipt starts null, and concatenation treats that null as empty.
                    JArray receiptRows = (JArray)dataObject["rows"];
                    foreach (JToken row in receiptRows)
                    {
                        Receipt += row + "\r\n";
                    }
                }
            }    
        }

        public string Receipt { get; set; }
        public string Error { get; set; }
        public string Name { get; set; }
        public string IssuerID { get; set; }
        public string AuthorizationId { get; set; }
        public string Amount { get; set; }
        public string AmountString { get; set; }
        public string CurrencyCode { get; set; }
        public string TransactionId { get; set; }
        public string MerchantID { get; set; }
        public string MaskedPAN { get; set; }
        public string TimeStamp { get; set; }

        /// <summary>
        /// Reports only status APPROVED; none of the decoded fields appear in this JSON.
        /// </summary>
        internal string ToMobileJSON()
        {
            string type = "OnPaymentResponse";
            string version = "1.23";

            var data = new {
                status = "APPROVED"
            };

            return JsonConvert.SerializeObject(new {
                type = type,
                version = version,
                data = data
            });
        }
    }

    /// <summary>
    /// Serializes data with the keys AmountString, TotalAmount, Currency and TransId, exactly as
    /// the fields are named.
    /// </summary>
    class OnNewPaymentMessage : OutgoingMobileMessage
    {
        private string AmountString;
        private string TotalAmount;
        private string Currency;
        private string TransId;

        public OnNewPaymentMessage(string amountString, string totalAmount, string currency, string transactionId)
        {
            Type = "OnNewPayment";
            AmountString = amountString;
            TotalAmount = totalAmount;
            Currency = currency;
            TransId = transactionId;
        }

        public string ToJSON()
        {
            var data = new {
                AmountString, TotalAmount, Currency, TransId
            };

            return CreateJson(data);
        }
    }

    /// <summary>
    /// The fields are filled only by Parse. merchantId starts with the constructor value and is
    /// replaced only if the JSON carries one.
    /// </summary>
    public class MerchantInformation
    {
        public string Name { get; private set; }
        public string Logo { get; private set; }
        public string Chain { get; private set; }
        public string ParentCompany { get; private set; }
        public string Gln { get; private set; }
        public string merchantId { get; private set; }

        public JObject Issuers { get; private set; }

        public MerchantInformation(string merchantId)
        {
            Issuers = null;
            this.merchantId = merchantId;
        }

        /// <summary>
        /// Returns true when name and logo are non-empty, chain, parentCompany and gln are present
        /// even if empty, and issuers was given. A null property makes ?.Length null and the
        /// comparison false, so Chain "" passes (0 &gt;= 0) while a missing chain fails. Invalid
        /// JSON throws instead of returning false.
        /// </summary>
        public bool Parse(string json)
        {
            bool status = false;

            JObject dataObject = JObject.Parse(json);

            // Values from an earlier Parse call remain for any key that this JSON lacks.
            foreach (var keyVal in dataObject)
            {

                if (keyVal.Key.Equals("name")) Name = keyVal.Value.ToString();
                else if (keyVal.Key.Equals("logo")) Logo = keyVal.Value.ToString();
                else if (keyVal.Key.Equals("chain")) Chain = keyVal.Value.ToString();
                else if (keyVal.Key.Equals("parentCompany")) ParentCompany = keyVal.Value.ToString();
                else if (keyVal.Key.Equals("gln")) Gln = keyVal.Value.ToString();
                else if (keyVal.Key.Equals("merchantId")) merchantId = keyVal.Value.ToString();
                else if (keyVal.Key.Equals("issuers")) Issuers = JObject.Parse(keyVal.Value.ToString());
                
            }

            // Fail if missing any fields
            if (Name?.Length > 0 && Logo?.Length > 0 && Chain?.Length >= 0 && ParentCompany?.Length >= 0 && Gln?.Length >= 0 && Issuers != null)
            {
                status = true;
            }

            return status;
        }
    }

    /// <summary>
    /// Uses the same type string as OnSessionStartMessage, but also sends merchantId and an
    /// optional paymentInfo block.
    /// </summary>
    public class OnSessionStartMessageWithOptionalData : OutgoingMobileMessage
    {
        private MerchantInformation merchantInfo;
        private PaymentInformation paymentInfo;
        public string transactionId { get; private set; }
        

        public OnSessionStartMessageWithOptionalData(MerchantInformation merchantInfo)
        {
            this.merchantInfo = merchantInfo;
            Type = "OnSessionStart";
       
        }

        public OnSessionStartMessageWithOptionalData(MerchantInformation merchantInfo, string totalAmountString, string totalAmount, string currency, string transactionId)
        {
            this.merchantInfo = merchantInfo;
            // The four payment values are wrapped in PaymentInformation, whose camelCase property
            // names become the JSON keys under data.paymentInfo.
            this.paymentInfo = new PaymentInformation(totalAmountString, totalAmount, currency, transactionId);
            Type = "OnSessionStart";

        }

        public string ToJSON()
        {
            var merchant = new
            {
                merchantInfo.Name,
                merchantInfo.Logo,
                merchantInfo.Chain,
                merchantInfo.ParentCompany,
                merchantInfo.Gln,
                merchantInfo.merchantId,
                merchantInfo.Issuers
            };

            // With the one-argument constructor, paymentInfo is null, and Json.NET's default
            // settings write it as "paymentInfo": null rather than omitting it.
            var data = new
            {
                merchantInfo = merchant,
                paymentInfo
            };

            return CreateJson(data);
        }

        public class PaymentInformation
        {
            public PaymentInformation(string totalAmountString, string totalAmount, string currency, string transactionId)
            {
                this.totalAmountString = totalAmountString;
                this.totalAmount = totalAmount;
                this.currency = currency;
                this.transactionId = transactionId;
            }
            public string totalAmountString{ get; private set; }
            public string totalAmount { get; private set; }
            public string currency { get; private set; }
            public string transactionId { get; private set; }

        }


    }

    public class OnSetData : OutgoingMobileMessage
    {
        /// <summary>
        /// The data keys come out as Id, Status and Reason, taken from the property names.
        /// </summary>
        public OnSetData(string id, string status, string reason)
        {
            this.Id = id;
            this.Status = status;
            this.Reason = reason;
            Type = "OnSetData";
        }

        public string ToJSON()
        {
            var data = new {
                Id, Status, Reason
            };

            return CreateJson(data);
        }

        public string Id { get; private set; }
        public string Status { get; private set; }
        public string Reason { get; private set; }
    }
}
