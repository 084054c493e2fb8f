/*
 * Covers the external operations the plugin offers other plugins under "SbpPluginOperations",
 * called through the host's CallExternalOperation. SmartGetSbpPaymentUrl creates the order's QR on
 * demand. GetSbpPaymentUrl returns a QR made elsewhere and waits for one if none exists yet.
 * CancelSBPPayment sets a static flag on AlsarenSbpPaymentProcessor. GetSbpPrepaymentPaymentUrl
 * creates a QR for a given prepayment sum, and paying it adds a payment item without closing the
 * order.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Stubs.Pos;
using Xunit;

namespace Brarovo.Front.Api.VeldeDex.Tests
{
    [Collection("plugin")]
    public class OperationsTests
    {
        private readonly PluginFixture f;

        public OperationsTests(PluginFixture f)
        {
            this.f = f;
        }

        /// <summary>
        /// Every operation returns a string; a failure surfaces as an exception from the call.
        /// </summary>
        private string Call<TIn>(string operation, TIn input) => f.Host.CallExternalOperation<TIn, string>("SbpPluginOperations", operation, input);

        [Fact]
        public void Operations_GiveOtherPluginsTheQrUrl_AndCancelThePayment()
        {
            using (f.Set("use_cash_links", false))
            {
                Order order = f.Host.CreateOrder(350);
                // No bill is printed: the operation creates the QR itself, for the full 350.
                string url = Call("SmartGetSbpPaymentUrl", order.Id);
                Assert.Equal(f.QrOf(order.Id).Payload, url);
                Assert.Equal(350m, f.QrOf(order.Id).Amount);
                // Returns the payload of the QR that already exists.
                Assert.Equal(url, Call("GetSbpPaymentUrl", order.Id));

                // Clearing the static flag first means that true afterwards can only come from
                // this call.
                AlsarenSbpPaymentProcessor.Cancel = false;
                Assert.Equal("", Call("CancelSBPPayment", "{}"));
                Assert.True(AlsarenSbpPaymentProcessor.Cancel);
            }
        }

        [Fact]
        public async Task GetSbpPaymentUrl_WaitsForTheQr_ThenGivesUpWithNotFound()
        {
            using (f.Set("use_cash_links", false))
            {
                Order order = f.Host.CreateOrder(360);
                // The call runs in the background, and the bill printed half a second later must
                // release it with the new payload.
                Task<string> waiting = Task.Run(() => Call("GetSbpPaymentUrl", order.Id));
                Thread.Sleep(500);
                f.Host.PrintBill(order);
                Assert.Equal(f.QrOf(order.Id).Payload, await waiting);

                Order none = f.Host.CreateOrder(370);
                // For an order whose bill is never printed, the wait ends with a NOT FOUND
                // exception.
                Assert.Equal("NOT FOUND", Assert.Throws<Exception>(() => Call("GetSbpPaymentUrl", none.Id)).Message);
            }
        }

        [Fact]
        public void GetSbpPrepaymentPaymentUrl_AsksForThePrepaymentSum_PaysItAsAPrepay_OrSaysNotFound()
        {
            using (f.Set("use_cash_links", false))
            {
                Order closedSession = f.Host.CreateOrder(380);
                f.Host.Session.IsOpen = false;
                try
                {
                    // The input is JSON with orderId and sum. With the session closed, the result
                    // is NOT FOUND.
                    var notFound = Assert.Throws<Exception>(() => Call("GetSbpPrepaymentPaymentUrl", "{\"orderId\":\"" + closedSession.Id + "\",\"sum\":380}"));
                    Assert.Equal("NOT FOUND", notFound.Message);
                }
                finally
                {
                    f.Host.Session.IsOpen = true;
                }

                Order order = f.Host.CreateOrder(1000);
                string url = Call("GetSbpPrepaymentPaymentUrl", "{\"orderId\":\"" + order.Id + "\",\"sum\":500}");
                Assert.Equal(f.QrOf(order.Id).Payload, url);
                Assert.Equal(500m, f.QrOf(order.Id).Amount);
                // The record marks the QR as a prepayment.
                Assert.True(PluginFixture.Record(order.Id).prepayment);

                f.Customer("pay", order.Id);
                // Paying adds one external, processed payment item for 500, and the order stays
                // New instead of closing.
                Assert.True(PluginFixture.WaitFor(() => order.Items.Any(i => i.IsExternal && i.IsProcessed)));
                PaymentItem prepay = Assert.Single(order.Items);
                Assert.Equal(500m, prepay.Sum);
                Assert.Equal(OrderStatus.New, order.Status);
                Assert.True(PluginFixture.WaitFor(() => f.HasMessage("Order " + order.Number + " was paid")));

                // A paid QR is not replaced by the next bill.
                int qrs = f.Server.Qrs.Count;
                Assert.Empty(f.Host.PrintBill(order).Descendants("qrcode"));
                Assert.Equal(qrs, f.Server.Qrs.Count);
            }
        }
    }
}
