// Stand-in for the GdoPay payment service, which drives a payment device and can't be had here.
// It keeps the payments it is given in memory, answers on http://localhost:{port}/ and completes
// each payment after a delay, deciding its result from what was posted.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GdoPayStub
{
    public class GdoPayService : IDisposable
    {
        private static readonly HashSet<string> Operations = new HashSet<string>
        {
            "eft", "coverflex", "satispay", "bpe", "bp", "bp/confirm", "pagopa", "pagopa/confirm"
        };

        private readonly HttpListener listener = new HttpListener();
        private readonly string apiKey;
        private readonly int completionDelayMs;
        private readonly HashSet<string> spentCodes = new HashSet<string>();
        // "operationId|transNumber" of each Available bp result not yet confirmed, with its code.
        private readonly Dictionary<string, string> availableBp = new Dictionary<string, string>();
        private readonly HashSet<string> availableQrCodes = new HashSet<string>();
        private JObject current;
        private JObject pendingData;
        private DateTime dueAt;

        public GdoPayService(int port, string apiKey, int completionDelayMs)
        {
            this.apiKey = apiKey;
            this.completionDelayMs = completionDelayMs;
            listener.Prefixes.Add($"http://localhost:{port}/");
        }

        public void Start()
        {
            listener.Start();
            Task.Run(ServeAsync);
        }

        public void Dispose()
        {
            listener.Close();
        }

        // Requests are answered one at a time, so the state needs no lock.
        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var (status, body) = Answer(context.Request);
                var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private (int, JObject) Answer(HttpListenerRequest request)
        {
            if (request.Headers["X-Api-Key"] != apiKey)
            {
                return Error(401, "unauthorized", "Missing or wrong X-Api-Key header.");
            }
            CompleteWhenDue();
            var path = request.Url.AbsolutePath;
            if (request.HttpMethod == "GET" && path == "/payments/current")
            {
                return current == null ? Error(404, "not_found", "No payment has been made yet.") : (200, current);
            }
            var operation = path.StartsWith("/payments/") ? path.Substring("/payments/".Length) : null;
            if (request.HttpMethod != "POST" || !Operations.Contains(operation))
            {
                return Error(404, "not_found", $"No such endpoint: {request.HttpMethod} {path}");
            }
            if (IsPending())
            {
                return Error(409, "busy", $"Payment {current["transactionId"]} is still pending.");
            }
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                pendingData = JObject.Parse(reader.ReadToEnd());
            }
            current = new JObject
            {
                ["transactionId"] = Guid.NewGuid().ToString("N"),
                ["operation"] = operation,
                ["status"] = "pending"
            };
            dueAt = DateTime.UtcNow.AddMilliseconds(completionDelayMs);
            return (200, current);
        }

        private bool IsPending()
        {
            return current != null && (string)current["status"] == "pending";
        }

        private void CompleteWhenDue()
        {
            if (IsPending() && DateTime.UtcNow >= dueAt)
            {
                current["result"] = Decide((string)current["operation"], pendingData, (string)current["transactionId"]);
                current["status"] = "completed";
            }
        }

        private JObject Decide(string operation, JObject data, string transactionId)
        {
            switch (operation)
            {
                case "bp":
                    var code = (string)data["code"];
                    if (string.IsNullOrEmpty(code) || spentCodes.Contains(code))
                    {
                        return State("NotAvailable");
                    }
                    var available = State("Available");
                    available["operationId"] = Guid.NewGuid().ToString("N");
                    available["transNumber"] = Guid.NewGuid().ToString("N").Substring(0, 8);
                    availableBp[$"{available["operationId"]}|{available["transNumber"]}"] = code;
                    return available;
                case "bp/confirm":
                    var key = $"{data["operationId"]}|{data["transNumber"]}";
                    if ((string)data["action"] == "confirm" && availableBp.Remove(key, out var spent))
                    {
                        spentCodes.Add(spent);
                        return State("Approved");
                    }
                    return State("Declined");
                case "pagopa":
                    var qrCode = (string)data["qrCode"];
                    if (string.IsNullOrEmpty(qrCode))
                    {
                        return State("NotAvailable");
                    }
                    availableQrCodes.Add(qrCode);
                    return State("Available");
                case "pagopa/confirm":
                    return State(availableQrCodes.Remove((string)data["qrCode"]) ? "Approved" : "Declined");
                default:
                    var amount = (float?)data[operation == "bpe" ? "amount" : "purchaseAmount"] ?? 0;
                    var result = State(amount > 0 ? "Approved" : "Declined");
                    result["amount"] = amount;
                    if (amount > 0)
                    {
                        result["receiptData"] = Receipt(operation.ToUpperInvariant(), amount, transactionId);
                    }
                    return result;
            }
        }

        private static JObject Receipt(string paymentForm, float amount, string transactionId)
        {
            var authorizationCode = Random.Shared.Next(100000, 1000000).ToString();
            var shown = amount.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
            return new JObject
            {
                ["paymentForm"] = paymentForm,
                ["amount"] = amount,
                ["transactionId"] = transactionId,
                ["authorizationCode"] = authorizationCode,
                ["receiptText"] = $"      PAGAMENTO {paymentForm}      \r\n  TOTALE EUR {shown}  \r\n  AUT. {authorizationCode}\r\n  TRANS. {transactionId}"
            };
        }

        private static JObject State(string state)
        {
            return new JObject { ["state"] = state };
        }

        private static (int, JObject) Error(int status, string error, string detail)
        {
            return (status, new JObject { ["error"] = error, ["detail"] = detail });
        }
    }
}
