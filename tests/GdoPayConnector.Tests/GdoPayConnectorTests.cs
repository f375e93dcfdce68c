using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GdoPayStub;
using Xunit;

namespace E_Payments.Tests
{
    /// <summary>
    /// Each test runs the connector against its own GdoPay stand-in on a free local port.
    /// </summary>
    public class GdoPayConnectorTests : IDisposable
    {
        private const string Key = "test-key";
        private const int DelayMs = 300;
        private readonly int port = FreePort();
        private readonly GdoPayService service;
        private readonly GdoPayConnector connector;

        public GdoPayConnectorTests()
        {
            service = new GdoPayService(port, Key, DelayMs);
            service.Start();
            connector = new GdoPayConnector(Key, port, "01");
        }

        public void Dispose()
        {
            service.Dispose();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitForCompletion()
        {
            // 500 ms is the 300 ms delay plus a margin, so the next request lands after the due
            // time and triggers completion.
            Thread.Sleep(DelayMs + 200);
        }

        [Fact]
        public void ServiceCheckIsTrueAgainstTheServiceAndFalseWhenNothingListens()
        {
            Assert.True(connector.Init());
            Assert.True(connector.CheckState());
            // Nothing listens on this port, so both checks see the service as unreachable.
            var nowhere = new GdoPayConnector(Key, FreePort(), "01");
            Assert.False(nowhere.Init());
            Assert.False(nowhere.CheckState());
        }

        [Fact]
        public void IsBusyWhileAPaymentIsPendingAndFreeAfter()
        {
            // A positive amount is accepted and stays pending until the delay passes.
            Assert.Equal("pending", connector.PaymentBpe(new GdoPayPaymentBpeRequest { amount = 3 }).status);
            Assert.True(connector.IsBusy());
            WaitForCompletion();
            Assert.False(connector.IsBusy());
        }

        [Fact]
        public void PollingReadsTheCurrentPaymentAndAWrongKeyGivesTheErrorBody()
        {
            var start = connector.PaymentEft(new GdoPayPaymentEtfRequest(12.5f));
            WaitForCompletion();
            var current = connector.Polling(new GdoPayPollingRequest());
            Assert.Equal(start.transactionId, current.transactionId);
            Assert.Equal("completed", current.status);
            Assert.Equal("Approved", current.result.state);
            Assert.Equal(12.5f, current.result.receiptData.amount);

            // Unlike the wrong-key POST in the coverflex test, a wrong-key poll returns the 401
            // error body as its result instead of throwing.
            var wrongKey = new GdoPayConnector("wrong", port, "01").Polling(new GdoPayPollingRequest());
            Assert.Equal("unauthorized", wrongKey.error);
        }

        [Fact]
        public async Task EftStartsAndIsRefusedWhileAnotherPaymentIsPending()
        {
            var start = await connector.PaymentEftAsync(new GdoPayPaymentEtfRequest(10));
            Assert.Equal("eft", start.operation);
            Assert.Equal("pending", start.status);
            var refused = await Assert.ThrowsAsync<Exception>(() => connector.PaymentEftAsync(new GdoPayPaymentEtfRequest(10)));
            Assert.Contains("Sistema di pagamento occupato", refused.Message);
        }

        [Fact]
        public async Task CoverflexAndSatispayStartAndAPostWithAWrongKeyThrowsWithTheBody()
        {
            var coverflex = connector.PaymentCoverflex(new GdoPayPaymentCoverflexRequest { purchaseAmount = 8, mealTicketAmount = 8 });
            Assert.Equal("coverflex", coverflex.operation);
            // Without this wait the satispay post would be refused as busy.
            WaitForCompletion();
            var satispay = await connector.PaymentSatispayAsync(new GdoPayPaymentSatispayRequest { purchaseAmount = 4 });
            Assert.Equal("satispay", satispay.operation);
            Assert.NotEqual(coverflex.transactionId, satispay.transactionId);

            var wrongKey = new GdoPayConnector("wrong", port, "01");
            var error = await Assert.ThrowsAsync<Exception>(() => wrongKey.PaymentCoverflexAsync(new GdoPayPaymentCoverflexRequest { purchaseAmount = 8 }));
            Assert.Contains("\"error\":\"unauthorized\"", error.Message);
        }

        [Fact]
        public async Task PayBpeAsyncWaitsForTheApprovedResult()
        {
            var result = await connector.PayBpeAsync(7.5f);
            Assert.Equal("Approved", result.state);
            Assert.Equal(7.5f, result.amount);
        }

        [Fact]
        public async Task PayAndConfirmBpAsyncConfirmsAnAvailableCodeAndNotASpentOne()
        {
            // The code is Available, so the connector confirms it, and the last operation is
            // bp/confirm.
            var result = await connector.PayAndConfirmBpAsync("BP-1");
            Assert.Equal("Approved", result.state);
            Assert.Equal("bp/confirm", connector.Polling(new GdoPayPollingRequest()).operation);

            // The code is now spent, so the bp step gives NotAvailable and no confirm is posted,
            // which leaves bp as the last operation.
            var spent = await connector.PayAndConfirmBpAsync("BP-1");
            Assert.Equal("NotAvailable", spent.state);
            Assert.Equal("bp", connector.Polling(new GdoPayPollingRequest()).operation);
        }

        [Fact]
        public async Task PagoPaStartsAndTheConfirmOverloadConfirmsIt()
        {
            var start = connector.PaymentPagoPa(new GdoPayPaymentPagoPaRequest { qrCode = "QR-1" });
            Assert.Equal("pagopa", start.operation);
            WaitForCompletion();
            Assert.Equal("Available", connector.Polling(new GdoPayPollingRequest()).result.state);

            // The confirm request type selects the pagopa/confirm overload. QR-1 was registered by
            // the first step, so it is approved.
            var confirm = await connector.PaymentPagoPaAsync(new GdoPayPaymentPagoPaConfirmRequest { qrCode = "QR-1" });
            Assert.Equal("pagopa/confirm", confirm.operation);
            WaitForCompletion();
            Assert.Equal("Approved", connector.Polling(new GdoPayPollingRequest()).result.state);
        }

        [Fact]
        public async Task PaymentRequestApprovesAndReturnsTrimmedReceiptLines()
        {
            var (approved, lines) = await connector.PaymentRequest(false, 12.5, "01");
            Assert.True(approved);
            Assert.Equal("PAGAMENTO EFT", lines[0]);
            Assert.Equal("TOTALE EUR 12,50", lines[1]);
        }

        [Fact]
        public async Task PaymentRequestOfADeclinedPaymentReturnsFalseAndNoLines()
        {
            var request = connector.PaymentRequest(false, 0, "01");
            // Amount 0 is declined with no receipt. Racing the request against a 5 s delay makes
            // the test fail instead of hanging if the request never finishes.
            Assert.Same(request, await Task.WhenAny(request, Task.Delay(5000)));
            var (approved, lines) = await request;
            Assert.False(approved);
            Assert.Empty(lines);
        }

        [Fact]
        public async Task PaymentRequestWhileBusyGivesFalseAndTheMessage()
        {
            connector.PaymentSatispay(new GdoPayPaymentSatispayRequest { purchaseAmount = 4 });
            var (approved, lines) = await connector.PaymentRequest(false, 12.5, "01");
            Assert.False(approved);
            // The satispay payment is still pending, so the request gets exactly one line, the
            // busy message.
            Assert.Contains("Sistema di pagamento occupato", Assert.Single(lines));
        }
    }
}
