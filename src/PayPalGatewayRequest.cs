/*
 * Holds the fields of one card transaction request and turns them into a URL-encoded form body.
 * Callers set the credentials, method, amount, card, payer and transaction properties through
 * plain get/set wrappers, then call ToList to get the body. Nothing is validated or sent here.
 * Every string field starts empty except currency "USD", country "US" and refund type "Full", so
 * those defaults go out unless they are overwritten.
 */
using System.Collections.Generic;
using CreditCardProcessing_Plugin;

public class PayPalGatewayRequest
{
        /// <summary>
        /// The connection mode is kept for the caller and is never written into the body that
        /// ToList builds.
        /// </summary>
        private ConnectionMode _serverType;
        /// <summary>
        /// The empty-string defaults matter because ToList passes each value to
        /// Uri.EscapeDataString, which throws on null but turns "" into an empty "KEY=" pair.
        /// </summary>
        private string _userName = "";
        private string _passWord = "";
        private string _version = "";
        private string _signature = "";
        private string _method = "";
        private string _paymentAction = "";
        private string _payAmount = "";
        private string _cardType = "";
        private string _cardNumber = "";
        private string _cardExpDate = "";
        private string _cardCode = "";
        private string _firstName = "";
        private string _lastName = "";
        private string _currencyCode = "USD";
        private string _street1 = "";
        private string _street2 = "";
        private string _city = "";
        private string _state = "";
        private string _zip = "";
        private string _country = "US";
        private string _email = "";
        private string _transactionComplete = "";
        private string _transactionId = "";
        private string _refundType = "Full";
        private string _authorizationid = "";

        public PayPalGatewayRequest()
        { }

        public ConnectionMode ServerType
        {
                get { return _serverType; }
                set { _serverType = value; }
        }

        /// <summary>
        /// These setters accept null without complaint, but a null value makes ToList throw when it
        /// escapes that value.
        /// </summary>
        public string UserName
        {
                get { return _userName; }
                set { _userName = value; }
        }

        public string Pwd
        {
                get { return _passWord; }
                set { _passWord = value; }
        }

        public string Version
        {
                get { return _version; }
                set { _version = value; }
        }

        public string Signature
        {
                get { return _signature; }
                set { _signature = value; }
        }

        public string Method
        {
                get { return _method; }
                set { _method = value; }
        }

        /// <summary>
        /// Action is sent as PAYMENTACTION and Amount as AMT. The amount goes out exactly as the
        /// caller formatted it, with no rounding or currency check.
        /// </summary>
        public string Action
        {
                get { return _paymentAction; }
                set { _paymentAction = value; }
        }

        public string Amount
        {
                get { return _payAmount; }
                set { _payAmount = value; }
        }

        public string CardType
        {
                get { return _cardType; }
                set { _cardType = value; }
        }

        public string CardNumber
        {
                get { return _cardNumber; }
                set { _cardNumber = value; }
        }

        /// <summary>
        /// ExpDate and CardCode are sent as EXPDATE and CVV2 exactly as given, with no format or
        /// length check.
        /// </summary>
        public string ExpDate
        {
                get { return _cardExpDate; }
                set { _cardExpDate = value; }
        }

        public string CardCode
        {
                get { return _cardCode; }
                set { _cardCode = value; }
        }

        public string FirstName
        {
                get { return _firstName; }
                set { _firstName = value; }
        }

        public string LastName
        {
                get { return _lastName; }
                set { _lastName = value; }
        }

        public string CurrencyCode
        {
                get { return _currencyCode; }
                set { _currencyCode = value; }
        }

        public string Street1
        {
                get { return _street1; }
                set { _street1 = value; }
        }

        public string Street2
        {
                get { return _street2; }
                set { _street2 = value; }
        }

        public string City
        {
                get { return _city; }
                set { _city = value; }
        }

        public string State
        {
                get { return _state; }
                set { _state = value; }
        }

        public string Zip
        {
                get { return _zip; }
                set { _zip = value; }
        }

        public string CountryCode
        {
                get { return _country; }
                set { _country = value; }
        }

        public string Email
        {
                get { return _email; }
                set { _email = value; }
        }

        public string AuthorizationId
        {
                get { return _authorizationid; }
                set { _authorizationid = value; }
        }

        /// <summary>
        /// TrComplete is sent under the COMPLETETYPE key, not under a key named after the property.
        /// </summary>
        public string TrComplete
        {
                get { return _transactionComplete; }
                set { _transactionComplete = value; }
        }

        public string TransactionID
        {
                get { return _transactionId; }
                set { _transactionId = value; }
        }

        public string RefundType
        {
                get { return _refundType; }
                set { _refundType = value; }
        }

        //we convert our post variables to a string for consumption by the post mechanism
        public string ToList()
        {
                // All 25 keys are added on every call, including empty ones, so each call yields a
                // full body. The keys are distinct, so Add never throws on a duplicate.
                Dictionary<string, string> requestList = new Dictionary<string, string>();
                string listString = "";
                requestList.Add("VERSION", Version);
                requestList.Add("USER", UserName);
                requestList.Add("PWD", Pwd);
                requestList.Add("SIGNATURE", Signature);
                requestList.Add("METHOD", Method);
                requestList.Add("PAYMENTACTION", Action);
                requestList.Add("AMT", Amount);
                requestList.Add("CREDITCARDTYPE", CardType);
                requestList.Add("ACCT", CardNumber);
                requestList.Add("EXPDATE", ExpDate);
                requestList.Add("CVV2", CardCode);
                requestList.Add("FIRSTNAME", FirstName);
                requestList.Add("LASTNAME", LastName);
                requestList.Add("CURRENCYCODE", CurrencyCode);
                requestList.Add("STREET", Street1);
                requestList.Add("STREET2", Street2);
                requestList.Add("CITY", City);
                requestList.Add("STATE", State);
                requestList.Add("ZIP", Zip);
                requestList.Add("COUNTRYCODE", CountryCode);
                requestList.Add("EMAIL", Email);
                requestList.Add("AUTHORIZATIONID", AuthorizationId);
                requestList.Add("COMPLETETYPE", TrComplete);
                requestList.Add("TRANSACTIONID", TransactionID);
                requestList.Add("REFUNDTYPE", RefundType);

                // Only the value is escaped. A FirstName of "Ann Lee" becomes
                // "FIRSTNAME=Ann%20Lee", and an '&' or '=' inside a value becomes %26 or %3D,
                // which keeps the pair boundaries intact. The keys are fixed uppercase text that
                // needs no escaping.
                foreach (KeyValuePair<string, string> paypalItem in requestList)
                {
                        listString += paypalItem.Key + "=" + System.Uri.EscapeDataString(paypalItem.Value) + "&";
                }
                // Each pair was followed by '&', so the last separator is cut here. No value can
                // end in a raw '&' because escaping turned it into %26, so only separators are
                // removed.
                listString = listString.TrimEnd('&');

                return listString;
        }
}
