/*
 * Parses a name=value response body from the payment service into an acknowledgement, transaction
 * id, timestamp and message. The constructor does all the parsing once, and the properties are
 * read-only afterwards.
 */
using System;
using System.Collections.Generic;

internal class PaypalGatewayResponse
{
        private String _ack = "";
        private String _transId = "";
        private String _transDate = "";
        private String _transMessage = "";

        /// <summary>
        /// ACK must be present or the lookup throws. An ACK other than the four recognised values
        /// leaves every property as an empty string.
        /// </summary>
        public PaypalGatewayResponse(String post_response)
        {
                Dictionary<string, string> params_dictionary = new Dictionary<string, string>();
                // A pair without '=' or a repeated key throws, and values other than the message stay
                // percent-encoded.
                string[] response_params = post_response.Split('&');
                foreach (var param in response_params)
                {
                        string[] kvp = param.Split('=');
                        params_dictionary.Add(kvp[0], kvp[1]);
                }

                // The success and failure branches both read TRANSACTIONID and TIMESTAMP and throw
                // if either is missing. The success message is fixed text, while the failure
                // message comes from L_LONGMESSAGE0.
                if (params_dictionary["ACK"] == "Success" || params_dictionary["ACK"] == "Success with Warning")
                {
                        _ack = params_dictionary["ACK"].ToString();
                        _transId = params_dictionary["TRANSACTIONID"].ToString();
                        // The replacements match only lowercase escapes, so "12%3a30%3a00" becomes
                        // "12:30:00", but an uppercase "%3A" would pass through unchanged.
                        _transDate = params_dictionary["TIMESTAMP"].Replace(@"%2d", @"/").Replace(@"%3a", ":");//substitute / for %2d
                        _transMessage = "This transaction has been approved with Paypal.";
                }
                else if (params_dictionary["ACK"] == "Failure" || params_dictionary["ACK"] == "Failure with Warning")
                {
                        _ack = params_dictionary["ACK"].ToString();
                        _transId = params_dictionary["TRANSACTIONID"].ToString();
                        _transDate = params_dictionary["TIMESTAMP"].Replace(@"%2d", @"/").Replace(@"%3a", ":");//substitute / for %2d
                        // This is the only value that is fully unescaped, so the first error
                        // message reads as plain text. A failure response without L_LONGMESSAGE0
                        // throws here.
                        _transMessage = Uri.UnescapeDataString(params_dictionary["L_LONGMESSAGE0"].ToString());
                }
        }

        public String ACK
        {
                get { return _ack; }
        }

        public String TransactionID
        {
                get { return _transId; }
        }

        public String TransactionDate
        {
                get { return _transDate; }
        }

        public String Message
        {
                get { return _transMessage; }
        }
}
