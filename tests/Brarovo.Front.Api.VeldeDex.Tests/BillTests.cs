/*
 * Printing a bill should produce a dynamic bank QR for the order through the stub host and bank
 * server, and these tests check that with cash links off. Each test reads the payload back from
 * the printed XML and compares it with the QR the server recorded, which it fetches with f.QrOf.
 * It also checks the plugin's stored record for the order through PluginFixture.Record. The tests
 * also cover the cases that must make no QR, and how the requested amount is derived from the
 * order's other payments.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Orders;
using Stubs.Pos;
using Xunit;

namespace Brarovo.Front.Api.VeldeDex.Tests
{
    /// <summary>
    /// xUnit does not run classes of the same collection in parallel, and these tests change host
    /// state and settings through the shared fixture.
    /// </summary>
    [Collection("plugin")]
    public class BillTests
    {
        private readonly PluginFixture f;

        public BillTests(PluginFixture f)
        {
            this.f = f;
        }

        /// <summary>
        /// Returns null when the document has no qrcode element, and throws if it has more than
        /// one.
        /// </summary>
        private static string Qr(XElement document) => document.Descendants("qrcode").SingleOrDefault()?.Value;

        [Fact]
        public void Bill_CarriesADynamicQrForTheOrder_OnTheBillOrTheReportPrinter()
        {
            // The setting holds only inside the using block, so each test states the mode it
            // needs.
            using (f.Set("use_cash_links", false))
            {
                Order order = f.Host.CreateOrder(1500);
                string payload = Qr(f.Host.PrintBill(order));

                AssertBankQr(order, 1500m, payload);
                Assert.Equal(OrderStatusEnum.NEW, PluginFixture.Record(order.Id).status);
                Assert.Equal(1500m, PluginFixture.Record(order.Id).sum);

                // With this setting off, the bill itself carries no QR and the same payload goes
                // to the report printer instead. Last() takes the most recent printout.
                using (f.Set("print_on_precheque", false))
                {
                    Order other = f.Host.CreateOrder(200);
                    Assert.Null(Qr(f.Host.PrintBill(other)));
                    AssertBankQr(other, 200m, Qr(f.Host.ReportPrinter.Printed.Last()));
                }
            }
        }

        /// <summary>
        /// The QR must be dynamic and for exactly the sum, and its payload must be what was
        /// printed. The payload must also contain the server's QR id.
        /// </summary>
        private void AssertBankQr(Order order, decimal sum, string payload)
        {
            var qr = f.QrOf(order.Id);
            Assert.Equal("QRDynamic", qr.QrType);
            Assert.Equal(sum, qr.Amount);
            Assert.Equal(qr.Payload, payload);
            Assert.Contains(qr.QrId, payload);
        }

        [Fact]
        public void Bill_MakesNoQr_ForAClosedSessionAZeroSumAClosedOrderOrADeliveryPaidOutsideTheQrTypes()
        {
            using (f.Set("use_cash_links", false))
            {
                // Records the server's QR count first, so the final assert proves that none of the
                // four cases below made a QR.
                int qrs = f.Server.Qrs.Count;
                Order order = f.Host.CreateOrder(100);
                f.Host.Session.IsOpen = false;
                try
                {
                    Assert.Null(Qr(f.Host.PrintBill(order)));
                }
                finally
                {
                    f.Host.Session.IsOpen = true;
                }

                Assert.Null(Qr(f.Host.PrintBill(f.Host.CreateOrder(0))));

                Order delivery = f.Host.CreateOrder(800, delivery: true);
                // The delivery is paid entirely with the bonus type, which lies outside the QR
                // payment types, so the bill must not ask for a QR.
                f.Host.AddPayment(delivery, f.Bonus, 800);
                Assert.Null(Qr(f.Host.PrintBill(delivery)));

                Order closed = f.Host.CreateOrder(300);
                closed.Status = OrderStatus.Closed;
                // For a closed order the operation throws an exception with the message NOT FOUND
                // instead of creating a QR.
                var notFound = Assert.Throws<Exception>(() => f.Host.CallExternalOperation<Guid, string>("SbpPluginOperations", "SmartGetSbpPaymentUrl", closed.Id));
                Assert.Equal("NOT FOUND", notFound.Message);

                Assert.Equal(qrs, f.Server.Qrs.Count);
                Assert.Null(PluginFixture.Record(order.Id));
            }
        }

        [Fact]
        public void Bill_AsksForTheSumLessOtherPayments_ButForTheWholeSumOfADelivery()
        {
            using (f.Set("use_cash_links", false))
            {
                Order order = f.Host.CreateOrder(1000);
                // The QR asks for 1000 minus the 300 paid in cash, which is 700.
                f.Host.AddPayment(order, f.Cash, 300);
                f.Host.PrintBill(order);
                Assert.Equal(700m, f.QrOf(order.Id).Amount);

                Order delivery = f.Host.CreateOrder(1200, delivery: true);
                // A delivery is the exception: it is fully paid in cash, yet its QR still asks for
                // the whole 1200.
                f.Host.AddPayment(delivery, f.Cash, 1200);
                f.Host.PrintBill(delivery);
                Assert.Equal(1200m, f.QrOf(delivery.Id).Amount);
            }
        }
    }
}
