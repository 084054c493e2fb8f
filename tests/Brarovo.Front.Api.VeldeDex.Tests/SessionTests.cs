/*
 * Tests raise cafe and user session events on the host and check two effects on the plug-in: it
 * clears its stored QR records, and it keeps the responsible user in the user_id setting that
 * AuthenticateByUser signs in with. The outer Set puts back the fixture's user_id even after the
 * direct write near the end.
 */
using System;
using System.IO;
using Stubs.Pos;
using Xunit;

namespace Brarovo.Front.Api.VeldeDex.Tests
{
    [Collection("plugin")]
    public class SessionTests
    {
        private readonly PluginFixture f;

        public SessionTests(PluginFixture f)
        {
            this.f = f;
        }

        private static Guid UserId => (Guid)PluginFixture.Settings["user_id"];

        [Fact]
        public void CafeSessionOpening_ClearsTheStoredQrs_AndKeepsTheResponsibleManager()
        {
            using (f.Set("use_cash_links", false))
            using (f.Set("user_id", Guid.Empty))
            {
                Order order = f.Host.CreateOrder(150);
                f.Host.PrintBill(order);
                User manager = f.Host.AddUser("Менеджер", "5555", "Менеджер");

                f.Host.OpenCafeSession(manager);

                Assert.Null(PluginFixture.Record(order.Id));
                // The records file is rewritten as an empty JSON array rather than deleted.
                Assert.Equal("[]", File.ReadAllText(Path.Combine(f.Host.DataDirectory, "data.json")));
                // user_id was empty before, so the manager who opened the session becomes the
                // stored user.
                Assert.Equal(manager.Id, UserId);
            }
        }

        [Fact]
        public void UserSessions_KeepTheLastCashier_HandOverWhenItCloses_AndSignInAsThatUserElseByPin()
        {
            using (f.Set("user_id", Guid.Empty))
            {
                User first = f.Host.AddUser("Кассир 1", "1001", "Кассир");
                // The role has surrounding spaces, yet the assertions below treat this user as a
                // cashier.
                User second = f.Host.AddUser("Кассир 2", "1002", " Кассир ");
                User waiter = f.Host.AddUser("Официант", "1003", "Официант");

                f.Host.OpenUserSession(waiter);
                Assert.Equal(Guid.Empty, UserId);
                // A waiter's session leaves user_id empty, so sign-in falls back to the pin; it
                // resolves to the fixture's cashier, whose pin is the default_pin setting.
                Assert.Equal(f.Cashier, ((Credentials)PluginContext.Operations.AuthenticateByUser()).User);

                f.Host.OpenUserSession(first);
                f.Host.OpenUserSession(second);
                Assert.Equal(second.Id, UserId);
                Assert.Equal(second, ((Credentials)PluginContext.Operations.AuthenticateByUser()).User);

                f.Host.CloseUserSession(second);
                // Closing the last cashier's session hands over to the cashier whose session is
                // still open; closing a waiter's session changes nothing.
                Assert.Equal(first.Id, UserId);
                f.Host.CloseUserSession(waiter);
                Assert.Equal(first.Id, UserId);
                f.Host.CloseUserSession(first);
                Assert.Equal(Guid.Empty, UserId);

                PluginFixture.Settings["user_id"] = Guid.NewGuid();
                // An id that matches no host user makes sign-in fail with this message instead of
                // falling back to the pin.
                Assert.Equal("Пользователь не найден. Переоткройте смену", Assert.Throws<Exception>(() => PluginContext.Operations.AuthenticateByUser()).Message);
            }
        }
    }
}
