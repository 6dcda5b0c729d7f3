/*
 * Turns JSON text from the mobile side into typed message objects. IncomingMobileMessage.Create
 * parses the text once, finds the top-level "type" value and passes the parsed object to the
 * factory for Init, SetData or ProcessPayment. Each factory walks the top-level keys and then the
 * keys inside "data". Key matching is exact and case-sensitive, and unknown keys are ignored.
 * Invalid JSON, and missing required SetData fields, surface as exceptions to the caller, while an
 * unrecognised type gives null.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FENSAREX.BAXI
{

    public class IncomingMobileMessage
    {
        public string Type { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Returns null when "type" is absent or is not one of the three handled names; for
        /// example, {"type":"init"} gives null because the comparison with "Init" is
        /// case-sensitive.
        /// </summary>
        public static IncomingMobileMessage Create(string json)
        {
            IncomingMobileMessage incomingMessage = null;

            System.Console.WriteLine("MobileMessage::IncomingMobileMessage: message received");

            JObject messageObject = JObject.Parse(json);
            String incomingMessageType = String.Empty;

            foreach (var keyVal in messageObject)
            {
                string key = keyVal.Key;
                if (key.Equals("type"))
                {
                    // ToString on a string token yields its raw text without quotes, so the value
                    // compares directly against literals such as "Init".
                    incomingMessageType = keyVal.Value.ToString();
                    break;
                }
            }

            if (incomingMessageType.Equals("Init"))
            {
                incomingMessage = IncomingMobileInitMessage.Create(messageObject);
            }
            else if (incomingMessageType.Equals("SetData"))
            {
                incomingMessage = IncomingSetDataMessage.Create(messageObject);
            }
            else if (incomingMessageType.Equals("ProcessPayment"))
            {
                incomingMessage = IncomingProcessPaymentMessage.Create(messageObject);
            }
            else
            {
                System.Console.WriteLine("MobileMessage::IncomingMobileMessage: message not supported + " + incomingMessageType);
            }

            return incomingMessage;
        }


    }

    public class IncomingMobileInitMessage : IncomingMobileMessage
    {

        /// <summary>
        /// Filled only from data.agnesVersion by Create below.
        /// </summary>
        private string agnesVersion { get; set; }

        internal static IncomingMobileMessage Create(JObject jsonVal)
        {
            IncomingMobileInitMessage message = new IncomingMobileInitMessage();

            foreach (var keyVal in jsonVal)
            {
                string key = keyVal.Key;
                string value = keyVal.Value.ToString();

                if (key.Equals("type")) message.Type = keyVal.Value.ToString();
                else if (key.Equals("version")) message.Version = value;
                else if (key.Equals("data"))
                {
                    // The data value is re-parsed from its text, so data may be a JSON object or a
                    // string holding JSON object text. Any other value, such as a number or an
                    // array, makes JObject.Parse throw.
                    JObject dataObject = JObject.Parse(value);

                    foreach (var dataKeyVal in dataObject)
                    {
                        if (dataKeyVal.Key.Equals("agnesVersion"))
                        {
                            message.agnesVersion = dataKeyVal.Value.ToString();
                        }
                    }
                }
            }

            return message;
        }
    }


    public class IncomingSetDataMessage : IncomingMobileMessage
    {
        /// <summary>
        /// These hide the base Type and Version, so Create fills these copies rather than the base
        /// ones.
        /// </summary>
        public new string Type { get; private set; }
        public new string Version { get; private set; }
        public string Id { get; private set; }
        public string Key { get; private set; }
        public string Value { get; private set; }

        internal static IncomingMobileMessage Create(JObject jsonVal)
        {
            IncomingSetDataMessage message = new IncomingSetDataMessage();

            foreach (var keyVal in jsonVal)
            {
                if (keyVal.Key.Equals("type")) message.Type = keyVal.Value.ToString();
                else if (keyVal.Key.Equals("version")) message.Version = keyVal.Value.ToString();
                else if (keyVal.Key.Equals("data"))
                {
                    JObject dataObject = JObject.Parse(keyVal.Value.ToString());

                    foreach (var dataKeyVal in dataObject)
                    {
                        // Keys other than id, key and value inside data are ignored.
                        if (dataKeyVal.Key.Equals("id")) message.Id = dataKeyVal.Value.ToString();
                        else if (dataKeyVal.Key.Equals("key")) message.Key = dataKeyVal.Value.ToString();
                        else if (dataKeyVal.Key.Equals("value")) message.Value = dataKeyVal.Value.ToString();
                    }
                }
            }

            // Make sure it does not miss any fields
            if (message.Id == null || message.Key == null || message.Id.Length < 1 || message.Key.Length < 1)
            {
                // Value is not checked and may stay null. An absent id or key fails, and so does a
                // JSON null, because ToString on it gives an empty string that fails the length
                // test.
                throw new Exception("missing one or more fields");
            }

            return message;
        }
    }

    class IncomingProcessPaymentMessage : IncomingMobileMessage
    {
        /// <summary>
        /// Fields missing from data stay null; this Create applies no required-field check.
        /// </summary>
        public string WalletProviderId {get; set;}
        public string TransactionId {get; set;}
        public string PaymentToken {get; set;}
        public string cryptogramKeyIndex {get; set;}
        public string cryptogramData {get; set;}

        internal static IncomingMobileMessage Create(JObject jsonVal)
        {
            IncomingProcessPaymentMessage message = new IncomingProcessPaymentMessage();

            foreach (var keyVal in jsonVal)
            {
                if (keyVal.Key.Equals("type")) message.Type = keyVal.Value.ToString();
                else if (keyVal.Key.Equals("version")) message.Version = keyVal.Value.ToString();
                else if (keyVal.Key.Equals("data"))
                {
                    JObject dataObject = JObject.Parse(keyVal.Value.ToString());

                    foreach (var dataKeyVal in dataObject)
                    {
                        // Every data value is converted to text, so a numeric transactionId such
                        // as 42 is stored as "42".
                        string value = dataKeyVal.Value.ToString();
                        if (dataKeyVal.Key.Equals("walletProviderId")) message.WalletProviderId = value;
                        else if (dataKeyVal.Key.Equals("transactionId")) message.TransactionId = value;
                        else if (dataKeyVal.Key.Equals("paymentToken")) message.PaymentToken = value;
                        else if (dataKeyVal.Key.Equals("cryptogramKeyIndex")) message.cryptogramKeyIndex = value;
                        else if (dataKeyVal.Key.Equals("cryptogramData")) message.cryptogramData = value;
                    }
                }
            }

            return message;
        }

    }

}
