// Stand-in for PayPal's NVP API server, listening on 127.0.0.1 only: DoDirectPayment and
// RefundTransaction with the real checks (credentials present, amount and its format, Luhn,
// expiry, refunds only of payments it approved and has not refunded), answered in the NVP pairs
// PayPal sends back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PayPalNvp
{
    public class NvpServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, bool> _refunded = new Dictionary<string, bool>();
        private readonly Random _random = new Random();

        /// <summary>Starts serving http://127.0.0.1:PORT/ on a background thread.</summary>
        public NvpServer(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            int port = Int32.Parse(args[0], CultureInfo.InvariantCulture);
            new NvpServer(port);
            Console.WriteLine("PayPal NVP stand-in on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                byte[] answer = Encoding.UTF8.GetBytes(Answer(Parse(body)));
                context.Response.ContentType = "text/plain";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        private static Dictionary<string, string> Parse(string body)
        {
            var fields = new Dictionary<string, string>();
            foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string key = equals < 0 ? pair : pair.Substring(0, equals);
                fields[key] = equals < 0 ? "" : Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
            }
            return fields;
        }

        private string Answer(Dictionary<string, string> fields)
        {
            Func<string, string> field = key => fields.ContainsKey(key) ? fields[key] : "";
            // Any non-empty USER, PWD and SIGNATURE are accepted here; PayPal checks them against
            // an API account.
            if (field("USER") == "" || field("PWD") == "" || field("SIGNATURE") == "")
            {
                return Failure("Security header is not valid");
            }
            lock (_refunded)
            {
                if (field("METHOD") == "DoDirectPayment")
                {
                    decimal amount;
                    // PayPal takes AMT with two decimal places after a period, and commas only between thousands.
                    if (!Regex.IsMatch(field("AMT"), @"^(\d+|\d{1,3}(,\d{3})+)\.\d\d$"))
                    {
                        return Failure("This transaction cannot be processed. The amount must have two decimal places after a period.");
                    }
                    if (!Decimal.TryParse(field("AMT"), NumberStyles.Number, CultureInfo.InvariantCulture, out amount) || amount <= 0)
                    {
                        return Failure("This transaction cannot be processed. The amount to be charged is zero.");
                    }
                    if (!PassesLuhn(field("ACCT")))
                    {
                        return Failure("This transaction cannot be processed. Please enter a valid credit card number and type.");
                    }
                    if (IsExpired(field("EXPDATE")))
                    {
                        return Failure("This transaction cannot be processed. Please enter a valid credit card expiration date.");
                    }
                    return Success(false);
                }
                if (field("METHOD") == "RefundTransaction")
                {
                    bool refunded;
                    // This stub ignores AMT and REFUNDTYPE and always marks the payment fully
                    // refunded, so a second refund of it fails, whereas PayPal also allows partial
                    // refunds.
                    if (!_refunded.TryGetValue(field("TRANSACTIONID"), out refunded))
                    {
                        return Failure("The transaction id is not valid");
                    }
                    if (refunded)
                    {
                        return Failure("This transaction has already been fully refunded");
                    }
                    _refunded[field("TRANSACTIONID")] = true;
                    return Success(true);
                }
                return Failure("The method " + field("METHOD") + " is not supported");
            }
        }

        private string Success(bool refund)
        {
            string id = new string(Enumerable.Range(0, 17).Select(i => "0123456789ABCDEFGHJKLMNPRSTUVWXY"[_random.Next(32)]).ToArray());
            if (!refund)
            {
                _refunded.Add(id, false);
            }
            // Replies here carry only TIMESTAMP, ACK and TRANSACTIONID; PayPal also sends fields
            // such as CORRELATIONID, VERSION and BUILD, and returns a refund's id as
            // REFUNDTRANSACTIONID.
            return Timestamp() + "&ACK=Success&TRANSACTIONID=" + id;
        }

        private static string Failure(string message)
        {
            // Failures here carry only L_LONGMESSAGE0; PayPal also sends L_ERRORCODE0,
            // L_SHORTMESSAGE0 and L_SEVERITYCODE0.
            return Timestamp() + "&ACK=Failure&TRANSACTIONID=&L_LONGMESSAGE0=" + Uri.EscapeDataString(message);
        }

        private static string Timestamp()
        {
            return "TIMESTAMP=" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture).Replace("-", "%2d").Replace(":", "%3a");
        }

        private static bool PassesLuhn(string number)
        {
            if (number.Length < 12 || !number.All(Char.IsDigit))
            {
                return false;
            }
            int sum = 0;
            for (int i = 0; i < number.Length; i++)
            {
                int digit = number[number.Length - 1 - i] - '0';
                sum += i % 2 == 1 ? (digit * 2 > 9 ? digit * 2 - 9 : digit * 2) : digit;
            }
            return sum % 10 == 0;
        }

        // EXPDATE is the month, then the four-digit year: 122030 or 52030.
        private static bool IsExpired(string expiry)
        {
            int month, year;
            if (expiry.Length < 5 || !Int32.TryParse(expiry.Substring(0, expiry.Length - 4), out month) || !Int32.TryParse(expiry.Substring(expiry.Length - 4), out year))
            {
                return true;
            }
            return month < 1 || month > 12 || year < DateTime.UtcNow.Year || (year == DateTime.UtcNow.Year && month < DateTime.UtcNow.Month);
        }
    }
}
