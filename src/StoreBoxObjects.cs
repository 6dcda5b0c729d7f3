/*
 * Defines the plain data objects for a StoreBox receipt upload and its reply, plus string sets for
 * their coded fields. Under Newtonsoft.Json the public fields become JSON properties with the same
 * camelCase names, so renaming a field changes the wire format. StoreBox nests a StoreBoxReceipt
 * beside a version string, and the receipt holds store, customer, order lines, totals and payments
 * as nested objects and arrays.
 */
using Newtonsoft.Json;

namespace FENSAREX.BAXI
{
    /// <summary>
    /// Static read-only properties rather than constants, so they can't be used as switch case
    /// labels or attribute arguments; each call returns the same literal.
    /// </summary>
    public static class StoreBoxEnums
    {
        public static class UserIdType
        {
            public static string email { get { return "email"; } }
            public static string msisdn { get { return "msisdn"; } }
            public static string pan { get { return "pan"; } }
            public static string userid { get { return "userid"; } }
        }

        public static class ReceiptImageType
        {
            public static string pdf { get { return "pdf"; } }
            public static string text { get { return "text"; } }
        }

        public static class ReceiptImageEncodingType
        {
            public static string base64 { get { return "base64"; } }
        }

        /// <summary>
        /// The three values are ISO 4217 currency codes.
        /// </summary>
        public static class Currency
        {
            public static string DKK { get { return "DKK"; } }
            public static string SEK { get { return "SEK"; } }
            public static string NOK { get { return "NOK"; } }
        }

        public static class PaymentType
        {
            public static string paymentcard { get { return "paymentcard"; } }
            public static string voucher { get { return "voucher"; } }
            public static string cash { get { return "cash"; } }
            public static string creditvoucher { get { return "creditvoucher"; } }
            public static string deposit { get { return "deposit"; } }
            public static string mobilepay { get { return "mobilepay"; } }
            public static string other { get { return "other"; } }
        }

        public static class PaymentCardType
        {
            public static string dankort { get { return "dankort"; } }
            public static string visadankort { get { return "visadankort"; } }
            public static string visa { get { return "visa"; } }
            public static string visaelectron { get { return "visaelectron"; } }
            public static string mastercard { get { return "mastercard"; } }
            public static string maestro { get { return "maestro"; } }
            public static string jcb { get { return "jcb"; } }
            public static string dinersclub { get { return "dinersclub"; } }
            public static string americanexpress { get { return "americanexpress"; } }
            public static string other { get { return "other"; } }
        }

    }

    /// <summary>
    /// Under Newtonsoft.Json's default settings, fields left null serialize as JSON null and unset
    /// numbers as 0, so unused parts still appear in the output unless the serializer is set to
    /// ignore them.
    /// </summary>
    public class StoreBoxReceipt
    {
        public StoreBoxUserId userId;
        public StoreBoxReceiptId receiptId;
        public string merchantId;
        public StoreBoxStore store;
        public string orderDate;//ISO8601
        public StoreBoxCustomer customer;
        public string orderNumber;
        public string salesEmployeeId;
        public string salesEmployeeName;
        public string headerText;
        public string footerText;
        public string terminalId;
        public string sequenceNumber;
        public StoreBoxReceiptImage receiptImage;
        /// <summary>
        /// barcode, orderLines and payments each become a JSON array; a null array serializes as
        /// null rather than an empty list.
        /// </summary>
        public StoreBoxBarcode[] barcode;
        public StoreBoxOrderLine[] orderLines;
        public StoreBoxTotalOrderPrice totalOrderPrice;
        public StoreBoxPayment[] payments;
    }

    public class StoreBoxUserId
    {
        public string type;
        public string value;
    }

    public class StoreBoxReceiptId
    {
        public string type;
        public string value;
    }

    public class StoreBoxStore
    {
        public string storeName;
        public string storeId;
        public string storeRegNumber;
        public string storeAddressLine1;
        public string storeAddressLine2;
        public string storeZipCode;
        public string storeCity;
        public string storeCountry;
        public string storePhone;
        public string storeFax;
        public string storeEmail;
        public string storeWeb;
    }

    public class StoreBoxReceiptImage
    {
        public string imageType;
        public string encodingType;
        /// <summary>
        /// columns is an int, so it is sent as 0 when not set.
        /// </summary>
        public int columns;
        public string image;
    }

    public class StoreBoxBarcode
    {
        public string type;
        public string value;
        public string displayValue;
    }

    public class StoreBoxOrderLine
    {
        public string number;
        public string category;
        public string name;
        public string text;
        /// <summary>
        /// count and gtin are decimals, so they serialize as JSON numbers rather than strings.
        /// </summary>
        public decimal count;
        public decimal gtin;
        public StoreBoxItemPrice itemPrice;
        public StoreBoxTotalPrice totalPrice;
        public string deliveryInfo;//ISO8601
        public string type;
    }

    public class StoreBoxCustomer
    {
        public string name;
        public string companyName;
        public string addressLine1;
        public string addressLine2;
        public string zipCode;
        public string city;
        public string country;
        public string phone;
        public string email;
    }

    public class StoreBoxItemPrice
    {
        /// <summary>
        /// value, vat and vatPercentage are decimals, which keep exact base-10 amounts without the
        /// rounding of double.
        /// </summary>
        public decimal value;
        public decimal vat;
        public decimal vatPercentage;
    }

    public class StoreBoxTotalPrice
    {
        public decimal value;
        public decimal vat;
    }

    public class StoreBoxTotalOrderPrice
    {
        public decimal value;
        public decimal vat;
        public StoreBoxVatRates[] vatRates;
        public string currency;
    }

    public class StoreBoxVatRates
    {
        public decimal rate;
        public decimal value;
    }

    /// <summary>
    /// paymentType and paymentCardType are plain strings; StoreBoxEnums.PaymentType and
    /// PaymentCardType hold lowercase strings that fit them, but any string is accepted here.
    /// </summary>
    public class StoreBoxPayment
    {
        public string paymentType;

        public string paymentCardType;

        public string paymentTypeLabel;

        public string paymentTypeId;

        public string paymentTypeIdLabel;

        public StoreBoxPrice price;

        public string truncatedCardNumber;

        public string transactionId;
    }

    public class StoreBoxPrice
    {
        public decimal value;
        public string currency;
        /// <summary>
        /// exchangeRate and foreignValue are decimals defaulting to 0, so a payment without a
        /// foreign currency still sends both as 0.
        /// </summary>
        public decimal exchangeRate;
        public decimal foreignValue;
        public string foreignCurrency;//ie "USD"
    }

    /// <summary>
    /// Top-level object: the receipt sits under the storeBox key next to ver.
    /// </summary>
    public class StoreBox
    {
        public StoreBoxReceipt storeBox;
        public string ver;
    }

    /// <summary>
    /// Reply shape: an int statusCode, a version string and a response string.
    /// </summary>
    public class StoreBoxUploadResponse
    {
        public int statusCode;
        public string ver;
        public string response;
    }
}
