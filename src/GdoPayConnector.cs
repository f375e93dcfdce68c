/*
 * Sends payment requests as JSON over plain HTTP to a payment service on localhost at a configured
 * port, then follows their outcome by polling a single "current payment" endpoint. The classes
 * before the connector mirror the request and response bodies: their property names become the
 * JSON keys, and null properties are left out when sending. GdoPayConnector builds each URL from
 * BaseUrl, sends the X-Api-Key header on every call and offers a blocking and an async version of
 * each endpoint. Starting a payment returns only a transaction id, so callers poll
 * /payments/current until that id stops reporting "pending", as WaitForCompletionAsync and
 * PaymentRequest do. Both EFT entry points first poll synchronously through IsBusy and refuse to
 * start while a payment is pending.
 */
using Common.Helper;
using Newtonsoft.Json;
using PosManager;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace E_Payments
{
    //POLLING

    public class GdoPayPollingRequest : GdoPayRequestBase
    {
    }

    /// <summary>
    /// Body of GET /payments/current, the only status endpoint used here. It reports one
    /// transaction at a time, so callers compare transactionId with the id they started before
    /// trusting status or result. Newtonsoft matches JSON keys to these lowercase names without
    /// regard to case when deserializing.
    /// </summary>
    public class GdoPayPollingResponse : GdoPayResponseBase
    {
        public string error { get; set; }
        public string detail { get; set; }
        public string transactionId { get; set; }
        public string operation { get; set; }
        /// <summary>
        /// Compared as exact, case-sensitive strings: "pending" means still running, and
        /// PaymentRequest treats "completed" as finished. Any other value, including null, counts
        /// as no longer pending.
        /// </summary>
        public string status { get; set; }
        /// <summary>
        /// Outcome details. PaymentRequest reads state, and receiptData.receiptText for the
        /// customer receipt. PayAndConfirmBpAsync reads state, operationId and transNumber to build
        /// its confirm request.
        /// </summary>
        public GdoPayResult result { get; set; }
        public GdoPayNotification[] notifications { get; set; }
    }

    /// <summary>
    /// Has no members. Response types derive from it, but the generic HTTP helpers do not constrain
    /// their type parameters to it, so any type can be used.
    /// </summary>
    public class GdoPayResponseBase
    {
    }

    public class GdoPayNotification
    {
        public string type { get; set; }
        public string statusCode { get; set; }
        public string statusText { get; set; }
        public string errorCode { get; set; }
    }

    public class GdoPayResult
    {
        /// <summary>
        /// Compared by exact string: "Approved" in PaymentRequest, "Available" in
        /// PayAndConfirmBpAsync.
        /// </summary>
        public string state { get; set; }
        public string errorCode { get; set; }
        public string displayMessage { get; set; }
        public GdoPayReceiptData receiptData { get; set; }
        public string operationId { get; set; }
        public string transNumber { get; set; }
        /// <summary>
        /// Nullable, so an amount missing from the JSON stays null instead of becoming 0.
        /// </summary>
        public float? amount { get; set; }
        public string issuerId { get; set; }
        public string currencyCode { get; set; }
        public int? userDataType { get; set; }
        public string userData { get; set; }
        public string printData { get; set; }
        public string expiryDate { get; set; }
    }

    public class GdoPayReceiptData
    {
        public string paymentForm { get; set; }
        public string currencyCode { get; set; }
        /// <summary>
        /// Not nullable, so if the key is absent it reads as 0 and cannot be told apart from a real
        /// zero.
        /// </summary>
        public float amount { get; set; }
        public int typeOfPrint { get; set; }
        public string storeCode { get; set; }
        public string terminalCode { get; set; }
        public string transactionId { get; set; }
        public string authorizationCode { get; set; }
        public string receiptDate { get; set; }
        public string receiptTime { get; set; }
        public string pan { get; set; }
        /// <summary>
        /// Receipt as one block of text. PaymentRequest splits it on CRLF or LF into the lines it
        /// returns to the caller.
        /// </summary>
        public string receiptText { get; set; }
        public GdoPaySplit[] splitPayments { get; set; }
        public int mealTicketCount { get; set; }
    }

    public class GdoPaySplit
    {
        public string paymentForm { get; set; }
        public float amount { get; set; }
    }

    /// <summary>
    /// Marker base for request bodies. It has no members, so it adds nothing to the serialized
    /// JSON.
    /// </summary>
    public class GdoPayRequestBase
    {
    }

    #region EFT

    /// <summary>
    /// Body of POST /payments/eft. cashierId and receiptNumber are left out of the JSON while null;
    /// the two non-nullable fields are always sent.
    /// </summary>
    public class GdoPayPaymentEtfRequest : GdoPayRequestBase
    {
        public float purchaseAmount { get; set; }
        public string currencyCode { get; set; }
        public string cashierId { get; set; }
        public string receiptNumber { get; set; }

        /// <summary>
        /// The amount is required here, so every EFT request starts with both amount and currency
        /// filled in.
        /// </summary>
        public GdoPayPaymentEtfRequest(float amount)
        {
            currencyCode = "E";
            purchaseAmount = amount;
        }
    }

    public class GdoPayPaymentEtfResponse : GdoPayResponseBase
    {
        public string transactionId { get; set; }
        public string operation { get; set; }
        public string status { get; set; }
    }

    #endregion

    #region Coverflex

    /// <summary>
    /// Body of POST /payments/coverflex. mealTicketAmount is a plain float, so it is always sent,
    /// as 0 when not set.
    /// </summary>
    public class GdoPayPaymentCoverflexRequest : GdoPayRequestBase
    {
        public float purchaseAmount { get; set; }
        public string currencyCode { get; set; }
        public string cashierId { get; set; }
        public string receiptNumber { get; set; }
        public float mealTicketAmount { get; set; }
    }

    public class GdoPayPaymentCoverflexResponse : GdoPayResponseBase
    {
        public string transactionId { get; set; }
        public string operation { get; set; }
        public string status { get; set; }
    }

    #endregion

    #region Satispay

    /// <summary>
    /// Body of POST /payments/satispay. It carries no currency, cashier or receipt number, only the
    /// two amounts, and both are always serialized.
    /// </summary>
    public class GdoPayPaymentSatispayRequest : GdoPayRequestBase
    {
        public float purchaseAmount { get; set; }
        public float mealTicketAmount { get; set; }
    }

    public class GdoPayPaymentSatispayResponse : GdoPayResponseBase
    {
        public string transactionId { get; set; }
        public string operation { get; set; }
        public string status { get; set; }
    }

    #endregion

    #region BPE
    /// <summary>
    /// Body of POST /payments/bpe. Its amount key is "amount", not "purchaseAmount" as in the EFT
    /// request.
    /// </summary>
    public class GdoPayPaymentBpeRequest : GdoPayRequestBase
    {
        public float amount { get; set; }
    }

    public class GdoPayPaymentBpeResponse : GdoPayResponseBase
    {
        public string transactionId { get; set; }
        public string operation { get; set; }
        public string status { get; set; }
    }
    #endregion

    #region BP

    /// <summary>
    /// Body of POST /payments/bp, the first step of the two-step flow in PayAndConfirmBpAsync.
    /// </summary>
    public class GdoPayPaymentBpRequest : GdoPayRequestBase
    {
        public string code { get; set; }
    }

    public class GdoPayPaymentBpResponse : GdoPayResponseBase
    {
        public string transactionId { get; set; }
        public string operation { get; set; }
        public string status { get; set; }
    }

    #endregion

    #region BPConfirm

    /// <summary>
    /// Body of POST /payments/bp/confirm. operationId and transNumber are copied from the
    /// GdoPayResult of the first step, and action is set to "confirm" by PayAndConfirmBpAsync.
    /// </summary>
    public class GdoPayPaymentBpConfirmRequest : GdoPayRequestBase
    {
        public string action { get; set; }
        public string operationId { get; set; }
        public string transNumber { get; set; }
    }

    public class GdoPayPaymentBpConfirmResponse : GdoPayResponseBase
    {
        public string transactionId { get; set; }
        public string operation { get; set; }
        public string status { get; set; }
    }

    #endregion

    #region PagoPa

    /// <summary>
    /// Body of POST /payments/pagopa. It has the same shape as the confirm request below; only the
    /// endpoint differs.
    /// </summary>
    public class GdoPayPaymentPagoPaRequest : GdoPayRequestBase
    {
        public string qrCode { get; set; }
    }

    public class GdoPayPaymentPagoPaResponse : GdoPayResponseBase
    {
        public string transactionId { get; set; }
        public string operation { get; set; }
        public string status { get; set; }
    }

    /// <summary>
    /// Body of POST /payments/pagopa/confirm. Because its type differs, the connector can overload
    /// PaymentPagoPa and PaymentPagoPaAsync on the argument type.
    /// </summary>
    public class GdoPayPaymentPagoPaConfirmRequest : GdoPayRequestBase
    {
        public string qrCode { get; set; }
    }

    public class GdoPayPaymentPagoPaConfirmResponse : GdoPayResponseBase
    {
        public string transactionId { get; set; }
        public string operation { get; set; }
        public string status { get; set; }
    }

    #endregion

    /// <summary>
    /// Keeps no connection or session between calls: every request builds a new HttpWebRequest from
    /// the three settings below. That is why Dispose has nothing to release.
    /// </summary>
    public class GdoPayConnector : IEPayments, IDisposable, IPos
    {
        /// <summary>
        /// Sent as the X-Api-Key header on every request; a null key is sent as an empty value.
        /// </summary>
        public string ApiKey { get; set; }
        public string CashID { get; set; }
        public int Port { get; set; }
        public string BaseUrl => $"http://localhost:{this.Port}";

        public GdoPayConnector(string apiKey, int port, string cashID)
        {
            ApiKey = apiKey;
            Port = port;
            CashID = cashID;
        }

        //HTTP REQUEST

        private string getUrl(string endpoint)
        {
            string baseUrl = this.BaseUrl;
            if (!baseUrl.EndsWith("/"))
            {
                baseUrl += "/";
            }
            if (endpoint.StartsWith("/"))
            {
                endpoint = endpoint.Substring(1);
            }
            return baseUrl + endpoint;
        }

        /// <summary>
        /// Async POST used by every async payment call. It serializes the body, writes it, reads
        /// the reply and deserializes it into TResponse. An HTTP error status surfaces as a
        /// WebException, which is turned into an Exception whose message carries the server's error
        /// body. Other exceptions, such as JSON errors, pass through unchanged.
        /// </summary>
        private async Task<TResponse> PostAsync<TRequest, TResponse>(string endpoint, TRequest data)
        {
            try
            {
                var url = this.getUrl(endpoint);
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                // The API key travels in the header rather than in the body, so it never appears
                // in the serialized JSON.
                request.Headers.Add("X-Api-Key", this.ApiKey ?? "");
                // Null properties are omitted, so a request with cashierId unset is sent without
                // that key at all.
                var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
                var json = JsonConvert.SerializeObject(data, settings);
                byte[] byteArrayBody = Encoding.UTF8.GetBytes(json);
                // The length must be the UTF-8 byte count, not the string length: "più" is 3
                // characters but 4 bytes.
                request.ContentLength = byteArrayBody.Length;
                using (var requestStream = await request.GetRequestStreamAsync())
                {
                    await requestStream.WriteAsync(byteArrayBody, 0, byteArrayBody.Length);
                }
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                {
                    if (response == null)
                    {
                        throw new Exception($"Server returned status code: {response.StatusCode}");
                    }
                    using (var responseStream = response.GetResponseStream())
                    {
                        if (responseStream == null)
                        {
                            throw new Exception("No response stream received from the server.");
                        }
                        using (var reader = new StreamReader(responseStream))
                        {
                            var responseString = await reader.ReadToEndAsync();
                            // No status check is done on this path. Any reply that HttpWebRequest
                            // does not raise as an error is parsed as TResponse.
                            return JsonConvert.DeserializeObject<TResponse>(responseString);
                        }
                    }
                }
            }
            catch (WebException webEx)
            {
                // With no response, for example when nothing listens on the port, there is no body
                // to read, and the original WebException is kept as the inner exception.
                if (webEx.Response == null)
                {
                    throw new Exception("No response received from the server.", webEx);
                }
                using (var responseStream = webEx.Response.GetResponseStream())
                {
                    if (responseStream == null)
                    {
                        throw new Exception("No response stream received from the server.", webEx);
                    }
                    using (var reader = new StreamReader(responseStream))
                    {
                        var responseString = await reader.ReadToEndAsync();
                        // Throws even when the error body could be parsed, so async POST callers
                        // never receive an object built from an error reply.
                        throw new Exception("Error response from server: " + responseString, webEx);
                    }
                }
            }
        }

        /// <summary>
        /// Async GET used only by PollingAsync. TRequest is not used in the body, since a GET sends
        /// no content. Unlike the POST helpers, an error reply that has a body is deserialized and
        /// returned as TResponse instead of thrown, so a caller may receive an object whose error
        /// or detail fields are set.
        /// </summary>
        private async Task<TResponse> GetAsync<TRequest, TResponse>(string endpoint)
        {
            try
            {
                var url = this.getUrl(endpoint);

                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Accept = "application/json";
                request.Headers.Add("X-Api-Key", this.ApiKey ?? "");
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                {
                    // A 2xx reply other than 200, such as 204, lands here and throws a plain
                    // Exception. Only WebException is caught below, so this one reaches the caller
                    // unchanged.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception($"Server returned status code: {response.StatusCode}");
                    }
                    using (var responseStream = response.GetResponseStream())
                    {
                        if (responseStream == null)
                        {
                            throw new Exception("No response stream received from the server.");
                        }
                        using (var reader = new StreamReader(responseStream))
                        {
                            var responseString = await reader.ReadToEndAsync();
                            return JsonConvert.DeserializeObject<TResponse>(responseString);
                        }
                    }
                }
            }
            catch (WebException webEx)
            {
                if (webEx.Response == null)
                {
                    throw new Exception("No response received from the server.", webEx);
                }
                using (var responseStream = webEx.Response.GetResponseStream())
                {
                    if (responseStream == null)
                    {
                        throw new Exception("No response stream received from the server.", webEx);
                    }
                    using (var reader = new StreamReader(responseStream))
                    {
                        var responseString = await reader.ReadToEndAsync();
                        return JsonConvert.DeserializeObject<TResponse>(responseString);
                    }
                }
            }
        }

        /// <summary>
        /// Blocking twin of PostAsync, used by the synchronous payment methods. It also rejects any
        /// status other than 200 OK, for example a 201 reply, with a plain Exception that is not
        /// caught below.
        /// </summary>
        private TResponse Post<TRequest, TResponse>(string endpoint, TRequest data)
        {
            try
            {
                var url = this.getUrl(endpoint);
                var request = (HttpWebRequest)WebRequest.Create(url);

                request.Method = "POST";
                request.ContentType = "application/json";
                request.Headers.Add("X-Api-Key", this.ApiKey ?? "");

                // Same settings as PostAsync, so the sync and async paths send identical JSON for
                // the same request object.
                var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
                var json = JsonConvert.SerializeObject(data, settings);

                byte[] byteArrayBody = Encoding.UTF8.GetBytes(json);
                request.ContentLength = byteArrayBody.Length;

                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(byteArrayBody, 0, byteArrayBody.Length);
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response == null || response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception($"Server returned status code: {response.StatusCode}");
                    }

                    using (var responseStream = response.GetResponseStream())
                    {
                        if (responseStream == null)
                        {
                            throw new Exception("No response stream received from the server.");
                        }

                        using (var reader = new StreamReader(responseStream))
                        {
                            var responseString = reader.ReadToEnd();
                            return JsonConvert.DeserializeObject<TResponse>(responseString);
                        }
                    }
                }
            }
            catch (WebException webEx)
            {
                if (webEx.Response == null)
                {
                    throw new Exception("No response received from the server.", webEx);
                }

                using (var responseStream = webEx.Response.GetResponseStream())
                {
                    if (responseStream == null)
                    {
                        throw new Exception("No response stream received from the server.", webEx);
                    }

                    using (var reader = new StreamReader(responseStream))
                    {
                        var responseString = reader.ReadToEnd();
                        throw new Exception("Error response from server: " + responseString, webEx);
                    }
                }
            }
        }

        /// <summary>
        /// Blocking twin of GetAsync, used by Polling, and so by IsBusy, Init and CheckState. It
        /// also returns a deserialized error body instead of throwing when the server replies with
        /// an error status.
        /// </summary>
        private TResponse Get<TRequest, TResponse>(string endpoint)
        {
            try
            {
                var url = this.getUrl(endpoint);
                var request = (HttpWebRequest)WebRequest.Create(url);

                request.Method = "GET";
                request.Accept = "application/json";
                request.Headers.Add("X-Api-Key", this.ApiKey ?? "");

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception($"Server returned status code: {response.StatusCode}");
                    }

                    using (var responseStream = response.GetResponseStream())
                    {
                        if (responseStream == null)
                        {
                            throw new Exception("No response stream received from the server.");
                        }

                        using (var reader = new StreamReader(responseStream))
                        {
                            var responseString = reader.ReadToEnd();
                            return JsonConvert.DeserializeObject<TResponse>(responseString);
                        }
                    }
                }
            }
            catch (WebException webEx)
            {
                if (webEx.Response == null)
                {
                    throw new Exception("No response received from the server.", webEx);
                }

                using (var responseStream = webEx.Response.GetResponseStream())
                {
                    if (responseStream == null)
                    {
                        throw new Exception("No response stream received from the server.", webEx);
                    }

                    using (var reader = new StreamReader(responseStream))
                    {
                        // The error body is parsed as a normal response, so a caller such as
                        // IsBusy sees an object rather than an exception.
                        return JsonConvert.DeserializeObject<TResponse>(reader.ReadToEnd());
                    }
                }
            }
        }

        /// <summary>
        /// The request argument is not sent; every poll asks for whatever payment the service
        /// currently reports.
        /// </summary>
        public async Task<GdoPayPollingResponse> PollingAsync(GdoPayPollingRequest request)
        {
            return await GetAsync<GdoPayPollingRequest, GdoPayPollingResponse>("/payments/current");
        }

        /// <summary>
        /// Before starting, it runs a blocking poll through IsBusy. If a payment is still pending,
        /// it throws with a user-facing message. If the poll fails, IsBusy returns false and the
        /// POST goes ahead.
        /// </summary>
        public async Task<GdoPayPaymentEtfResponse> PaymentEftAsync(GdoPayPaymentEtfRequest data)
        {
            if (IsBusy())
            {
                throw new Exception("Sistema di pagamento occupato. Riprovare più tardi.");
            }
            return await PostAsync<GdoPayPaymentEtfRequest, GdoPayPaymentEtfResponse>("/payments/eft", data);
        }

        /// <summary>
        /// This and the other payment methods below send without a busy check. They return as soon
        /// as the service accepts the request, carrying a transactionId to poll with.
        /// </summary>
        public async Task<GdoPayPaymentCoverflexResponse> PaymentCoverflexAsync(GdoPayPaymentCoverflexRequest data)
        {
            return await PostAsync<GdoPayPaymentCoverflexRequest, GdoPayPaymentCoverflexResponse>("/payments/coverflex", data);
        }

        public async Task<GdoPayPaymentSatispayResponse> PaymentSatispayAsync(GdoPayPaymentSatispayRequest data)
        {
            return await PostAsync<GdoPayPaymentSatispayRequest, GdoPayPaymentSatispayResponse>("/payments/satispay", data);
        }

        public async Task<GdoPayPaymentBpeResponse> PaymentBpeAsync(GdoPayPaymentBpeRequest data)
        {
            return await PostAsync<GdoPayPaymentBpeRequest, GdoPayPaymentBpeResponse>("/payments/bpe", data);
        }

        public async Task<GdoPayPaymentBpResponse> PaymentBpAsync(GdoPayPaymentBpRequest data)
        {
            return await PostAsync<GdoPayPaymentBpRequest, GdoPayPaymentBpResponse>("/payments/bp", data);
        }

        public async Task<GdoPayPaymentBpConfirmResponse> PaymentBpConfirmAsync(GdoPayPaymentBpConfirmRequest data)
        {
            return await PostAsync<GdoPayPaymentBpConfirmRequest, GdoPayPaymentBpConfirmResponse>("/payments/bp/confirm", data);
        }

        public async Task<GdoPayPaymentPagoPaResponse> PaymentPagoPaAsync(GdoPayPaymentPagoPaRequest data)
        {
            return await PostAsync<GdoPayPaymentPagoPaRequest, GdoPayPaymentPagoPaResponse>("/payments/pagopa", data);
        }

        /// <summary>
        /// Overload picked by argument type: a confirm request goes to /payments/pagopa/confirm
        /// instead of /payments/pagopa.
        /// </summary>
        public async Task<GdoPayPaymentPagoPaConfirmResponse> PaymentPagoPaAsync(GdoPayPaymentPagoPaConfirmRequest data)
        {
            return await PostAsync<GdoPayPaymentPagoPaConfirmRequest, GdoPayPaymentPagoPaConfirmResponse>("/payments/pagopa/confirm", data);
        }

        /// <summary>
        /// Blocking form of PollingAsync; it is the probe used by IsBusy, Init and CheckState.
        /// </summary>
        public GdoPayPollingResponse Polling(GdoPayPollingRequest request)
        {
            return Get<GdoPayPollingRequest, GdoPayPollingResponse>("/payments/current");
        }

        /// <summary>
        /// Same busy check as PaymentEftAsync, then a blocking POST that also requires HTTP 200.
        /// </summary>
        public GdoPayPaymentEtfResponse PaymentEft(GdoPayPaymentEtfRequest data)
        {
            if (IsBusy())
            {
                throw new Exception("Sistema di pagamento occupato. Riprovare più tardi.");
            }
            return Post<GdoPayPaymentEtfRequest, GdoPayPaymentEtfResponse>("/payments/eft", data);
        }

        public GdoPayPaymentCoverflexResponse PaymentCoverflex(GdoPayPaymentCoverflexRequest data)
        {
            return Post<GdoPayPaymentCoverflexRequest, GdoPayPaymentCoverflexResponse>("/payments/coverflex", data);
        }

        public GdoPayPaymentSatispayResponse PaymentSatispay(GdoPayPaymentSatispayRequest data)
        {
            return Post<GdoPayPaymentSatispayRequest, GdoPayPaymentSatispayResponse>("/payments/satispay", data);
        }

        public GdoPayPaymentBpeResponse PaymentBpe(GdoPayPaymentBpeRequest data)
        {
            return Post<GdoPayPaymentBpeRequest, GdoPayPaymentBpeResponse>("/payments/bpe", data);
        }

        public GdoPayPaymentBpResponse PaymentBp(GdoPayPaymentBpRequest data)
        {
            return Post<GdoPayPaymentBpRequest, GdoPayPaymentBpResponse>("/payments/bp", data);
        }

        public GdoPayPaymentBpConfirmResponse PaymentBpConfirm(GdoPayPaymentBpConfirmRequest data)
        {
            return Post<GdoPayPaymentBpConfirmRequest, GdoPayPaymentBpConfirmResponse>("/payments/bp/confirm", data);
        }

        public GdoPayPaymentPagoPaResponse PaymentPagoPa(GdoPayPaymentPagoPaRequest data)
        {
            return Post<GdoPayPaymentPagoPaRequest, GdoPayPaymentPagoPaResponse>("/payments/pagopa", data);
        }

        public GdoPayPaymentPagoPaConfirmResponse PaymentPagoPa(GdoPayPaymentPagoPaConfirmRequest data)
        {
            return Post<GdoPayPaymentPagoPaConfirmRequest, GdoPayPaymentPagoPaConfirmResponse>("/payments/pagopa/confirm", data);
        }

        /// <summary>
        /// True only when the poll answers and reports status "pending". Any exception is logged
        /// and reported as not busy, so an unreachable service does not block an EFT attempt by
        /// itself.
        /// </summary>
        public bool IsBusy()
        {
            try
            {
                var response = this.Polling(new GdoPayPollingRequest());
                if (response != null && response.status == "pending")
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Nothing to release: no connection or stream outlives a single request.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Treats any parseable reply from the polling endpoint as a sign that the service is
        /// reachable. Failures are logged and give false instead of throwing.
        /// </summary>
        public bool Init()
        {
            try
            {
                var response = this.Polling(new GdoPayPollingRequest());
                if (response != null)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Same probe as Init: true if a poll yields an object. The object's status is not
        /// inspected.
        /// </summary>
        public bool CheckState()
        {
            try
            {
                var response = this.Polling(new GdoPayPollingRequest());
                if (response != null)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Waits 400 ms before each poll, so the first check comes about 400 ms after the call.
        /// Replies about another transaction, or still "pending", are ignored. The elapsed time is
        /// checked before each wait, so with the default 60000 ms the last poll can finish slightly
        /// after the limit. Exceptions from PollingAsync are not caught and end the wait. The
        /// returned result may be null if the finished reply carries none.
        /// </summary>
        private async Task<GdoPayResult> WaitForCompletionAsync(string transactionId, int timeoutMs = 60000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                await Task.Delay(400);
                var resp = await this.PollingAsync(new GdoPayPollingRequest());
                if (resp != null && resp.transactionId == transactionId && resp.status != "pending")
                {
                    return resp.result;
                }
            }
            throw new TimeoutException($"GdoPay transaction {transactionId} non completata in {timeoutMs}ms");
        }

        /// <summary>
        /// Starts the payment, then blocks until the service reports a final status for that
        /// transaction id, or the default 60 s timeout throws.
        /// </summary>
        public async Task<GdoPayResult> PayBpeAsync(float amount)
        {
            var start = await this.PaymentBpeAsync(new GdoPayPaymentBpeRequest { amount = amount });
            return await this.WaitForCompletionAsync(start.transactionId);
        }

        /// <summary>
        /// Two rounds of start-then-wait. Only if the first result's state is exactly "Available"
        /// is a confirm sent, carrying operationId and transNumber from that result, and the
        /// confirm's own outcome is returned. Otherwise the first result is returned as is, which
        /// may be null. Each wait has its own 60 s limit.
        /// </summary>
        public async Task<GdoPayResult> PayAndConfirmBpAsync(string code)
        {
            var paymentResp = await this.PaymentBpAsync(new GdoPayPaymentBpRequest { code = code });
            var paymentResult = await this.WaitForCompletionAsync(paymentResp.transactionId);
            if (paymentResult != null && paymentResult.state == "Available")
            {
                var confirmResp = await this.PaymentBpConfirmAsync(new GdoPayPaymentBpConfirmRequest
                {
                    action = "confirm",
                    operationId = paymentResult.operationId,
                    transNumber = paymentResult.transNumber
                });
                return await this.WaitForCompletionAsync(confirmResp.transactionId);
            }
            return paymentResult;
        }

        /// <summary>
        /// Runs an EFT payment of importo and waits for its outcome. It returns whether the payment
        /// was approved, together with the receipt lines. On any exception it returns false with a
        /// single element holding the exception message. So the array holds either receipt text or
        /// an error, and an approval with no receipt text gives an empty array.
        /// </summary>
        public async Task<(bool, string[])> PaymentRequest(bool externalTicket, double importo, string terminalID)
        {
            try
            {
                string transactionId = "";
                bool isApproved = false;
                string[] comprovanteProvaCliente = new string[] { };

                // The constructor already sets currency and amount. The initializer sets them
                // again and adds the fixed cashier and receipt number, so all four keys are sent.
                var request = new GdoPayPaymentEtfRequest((float)importo)
                {
                    currencyCode = "E",
                    purchaseAmount = (float)importo,
                    cashierId = "OPE00",
                    receiptNumber = "0000-0000",
                };
                // Goes through the busy check. If another payment is pending, the thrown message
                // ends up in the returned array with false.
                var response = await PaymentEftAsync(request);
                transactionId = response.transactionId;
                // Polls every 400 ms with no time limit. It keeps waiting only while a reply
                // arrives and reports "pending", whether for this transaction or for another one.
                // The loop condition stays true because response is not reassigned, so the loop
                // ends only through one of the breaks.
                do
                {
                    await Task.Delay(400);
                    var pollResponse = await PollingAsync(new GdoPayPollingRequest());
                    if (pollResponse != null)
                    {
                        if (pollResponse.transactionId == transactionId)
                        {
                            //APPROVATA
                            if (pollResponse.status == "completed" && pollResponse.result.state == "Approved")
                            {
                                isApproved = true;
                                // Splits the receipt into trimmed lines. Example: "A \r\nB\n"
                                // becomes "A", "B" and "", keeping the empty last line. A missing
                                // receipt gives an empty array.
                                comprovanteProvaCliente = pollResponse?.result?.receiptData?.receiptText?.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Select(x => x.Trim()).ToArray() ?? new string[] { };
                                break;
                            }
                            // Its own payment ended without approval (e.g. declined): not approved.
                            if (pollResponse.status != "pending")
                            {
                                break;
                            }
                        }
                        else
                        {
                            // Another transaction that has finished also stops the wait, and the
                            // result is reported as not approved.
                            if (pollResponse.status != "pending")
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        // A poll that deserializes to null ends the wait with not approved.
                        break;
                    }
                } while (response != null);

                return (isApproved, comprovanteProvaCliente);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // Covers failures anywhere above, including a null result on a "completed" reply.
                // The caller gets the message instead of an exception.
                return (false, new string[] { ex.Message });
            }
        }
    }
}
