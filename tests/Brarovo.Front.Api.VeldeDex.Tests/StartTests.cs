/*
 * Tests check what the plug-in registers with the host when it starts and that unloading it
 * removes everything. They cover two instances: the fixture's plug-in with fz_54 off, and a second
 * one with fz_54 on. The second runs in a separate AppDomain, because statics are per domain, and
 * it receives the first instance's saved records and the server address only as domain data.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Stubs.Pos;
using Xunit;

namespace Brarovo.Front.Api.VeldeDex.Tests
{
    [Collection("plugin")]
    public class StartTests
    {
        private const string Operations = "operations: SbpPluginOperations.GetSbpPaymentUrl,SbpPluginOperations.CancelSBPPayment,SbpPluginOperations.SmartGetSbpPaymentUrl,SbpPluginOperations.GetSbpPrepaymentPaymentUrl";
        private readonly PluginFixture f;

        public StartTests(PluginFixture f)
        {
            this.f = f;
        }

        [Fact]
        public void Start_RegistersWithTheHost_AndDisposeRemovesAllOfIt()
        {
            // With fz_54 off, the registrations include BillChequePrinting and BeforeOrderBill but
            // not OrderChanged.
            Assert.Equal("payment systems: AlsarenSbp/NonFiscal; cheque task processors: 1; " + Operations + "; buttons: 2; notifications: BillChequePrinting CashChequePrinting"
                + " ScreenChanged CafeSessionOpening CafeSessionChanged UserSessionChanged OrderBillCancelled BeforeDoCheque BeforeOrderBill", PluginFixture.Registrations(f.Host));
            // Starting the plug-in first sends a hide action to the display endpoint.
            Assert.Equal("hide", f.Server.Display[0].Action);
            // The last step, a WPF dispatcher, cannot start under Mono.
            Assert.True(f.HasMessage("could not start the plug-in (failed): FileNotFoundException: Could not load file or assembly 'PresentationFramework"));

            // A second plug-in, in fiscal mode, lives in an AppDomain of its own, since the
            // plug-in's state is static; there it is started on the records saved by this one,
            // and disposed.
            Order paid;
            using (f.Set("use_cash_links", false))
            {
                // This gives a record with a completed payment to hand to the second plug-in.
                paid = f.PaidOrder(310);
            }
            // The domain copies the current setup so it can load the same test and plug-in
            // assemblies.
            AppDomain domain = AppDomain.CreateDomain("fiscal", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("server", f.Server.Prefix);
                // The record is passed as a JSON array, the same form as the plug-in's data.json.
                domain.SetData("records", JsonConvert.SerializeObject(new[] { PluginFixture.Record(paid.Id) }));
                domain.SetData("paid", paid.Id);
                domain.DoCallBack(StartAndDisposeInFiscalMode);
                // In fiscal mode the registrations lose BillChequePrinting and BeforeOrderBill and
                // gain OrderChanged.
                Assert.Equal("payment systems: AlsarenSbp/NonFiscal; cheque task processors: 1; " + Operations + "; buttons: 2; notifications: CashChequePrinting"
                    + " OrderChanged ScreenChanged CafeSessionOpening CafeSessionChanged UserSessionChanged OrderBillCancelled BeforeDoCheque", domain.GetData("started"));
                Assert.Equal("payment systems: ; cheque task processors: 0; operations: ; buttons: 0; notifications:", domain.GetData("disposed"));
                // The record written to the new host's file is still read back with its payment
                // status.
                Assert.Equal("SUCCESS", domain.GetData("payment"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Runs inside the other domain, where it sees only that domain's copy of the settings and
        /// the values set on the domain. It reports back as strings through domain data.
        /// </summary>
        private static void StartAndDisposeInFiscalMode()
        {
            string server = ((string)AppDomain.CurrentDomain.GetData("server")).TrimEnd('/');
            PluginFixture.Settings["server"] = server;
            PluginFixture.Settings["customer_qr_url"] = server;
            PluginFixture.Settings["use_cash_links"] = true;
            PluginFixture.Settings["fz_54"] = true;
            var host = new Host(Path.Combine(Path.GetTempPath(), "veldedex-tests-" + Guid.NewGuid().ToString("N")));
            // The file is written before LoadPlugin so the plug-in starts on the saved record.
            File.WriteAllText(Path.Combine(host.DataDirectory, "data.json"), (string)AppDomain.CurrentDomain.GetData("records"));
            IFrontPlugin plugin = host.LoadPlugin(typeof(VeldeDex));
            AppDomain.CurrentDomain.SetData("started", PluginFixture.Registrations(host));
            // If the record has no payment, null is stored and the SUCCESS assertion fails.
            AppDomain.CurrentDomain.SetData("payment", PluginFixture.Record((Guid)AppDomain.CurrentDomain.GetData("paid")).payment?.paymentStatus);
            host.UnloadPlugin(plugin);
            AppDomain.CurrentDomain.SetData("disposed", PluginFixture.Registrations(host));
        }
    }
}
