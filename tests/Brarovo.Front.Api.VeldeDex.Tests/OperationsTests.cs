using System;
using System.Threading;
using System.Threading.Tasks;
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

        private string Call<TIn>(string operation, TIn input) => f.Host.CallExternalOperation<TIn, string>("SbpPluginOperations", operation, input);

        [Fact]
        public void Operations_GiveOtherPluginsTheQrUrl_AndCancelThePayment()
        {
            using (f.Set("use_cash_links", false))
            {
                Order order = f.Host.CreateOrder(350);
                string url = Call("SmartGetSbpPaymentUrl", order.Id);
                Assert.Equal(f.QrOf(order.Id).Payload, url);
                Assert.Equal(350m, f.QrOf(order.Id).Amount);
                Assert.Equal(url, Call("GetSbpPaymentUrl", order.Id));

                AlsarenSbpPaymentProcessor.Cancel = false;
                Assert.Equal("", Call("CancelSBPPayment", "{}"));
                Assert.True(AlsarenSbpPaymentProcessor.Cancel);
            }
        }

        [Fact]
        public void GetSbpPaymentUrl_WaitsForTheQr_ThenGivesUpWithNotFound()
        {
            using (f.Set("use_cash_links", false))
            {
                Order order = f.Host.CreateOrder(360);
                Task<string> waiting = Task.Run(() => Call("GetSbpPaymentUrl", order.Id));
                Thread.Sleep(500);
                f.Host.PrintBill(order);
                Assert.Equal(f.QrOf(order.Id).Payload, waiting.Result);

                Order none = f.Host.CreateOrder(370);
                Assert.Equal("NOT FOUND", Assert.Throws<Exception>(() => Call("GetSbpPaymentUrl", none.Id)).Message);
            }
        }
    }
}
