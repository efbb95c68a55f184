using System;
using System.Net;
using CreditCardProcessing_Plugin;

/// <summary>
/// Posts a PayPalGatewayRequest to the NVP endpoint of its ServerType and keeps the parsed answer
/// in Response. The environment variable PAYPAL_NVP_URL, when set, replaces the endpoint.
/// </summary>
internal class PaypalGatewayConnection
{
        private const string TestUrl = "https://api-3t.sandbox.paypal.com/nvp";
        private const string LiveUrl = "https://api-3t.paypal.com/nvp";
        private PaypalGatewayResponse _response;

        public PaypalGatewayResponse Response
        {
                get { return _response; }
        }

        // Returns false when the post itself fails; a server's Failure answer still returns true.
        public bool ProcessRequest(PayPalGatewayRequest request)
        {
                string url = Environment.GetEnvironmentVariable("PAYPAL_NVP_URL");
                if (String.IsNullOrEmpty(url))
                {
                        url = request.ServerType == ConnectionMode.Live ? LiveUrl : TestUrl;
                }
                try
                {
                        using (WebClient client = new WebClient())
                        {
                                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                                _response = new PaypalGatewayResponse(client.UploadString(url, request.ToList()));
                        }
                        return true;
                }
                catch (WebException)
                {
                        return false;
                }
        }
}
