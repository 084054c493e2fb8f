/*
 * Keeps the user_id setting pointing at a cashier with an open session. When a session opens, it
 * records the user if they hold a cashier role; when one closes, it hands the slot to another
 * open-session cashier or clears it. A role counts when its trimmed name exactly matches an entry
 * of cashierRoles.
 */
using System;
using System.Linq;
using System.Security.Permissions;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.VeldeDex.Helpers
{
    internal static class AuthHelper
    {
        internal static void HandleOpenSession(IUser user, String[] cashierRoles)
        {
            if (IsCashier(user, cashierRoles))
            {
                PluginContext.Log.Info("Current user is cashier");
                // Saves only when the id changes, so a repeated opening by the same cashier does
                // not rewrite the settings.
                if (Properties.Settings.Default.user_id != user.Id)
                {
                    Properties.Settings.Default.user_id = user.Id;
                    Properties.Settings.Default.Save();
                }
            }
        }

        internal static void HandleClosedSession(IUser user, String[] cashierRoles)
        {
            PluginContext.Log.Info($"Delete close session cashier {user.Id}");

            Properties.Settings.Default.user_id = Guid.Empty;
            // Takes the first other user who has an open session and a cashier role; if there is
            // none, user_id stays Guid.Empty.
            var changeSessionModeCashier = PluginContext.Operations.GetUsers(false).FirstOrDefault((IUser x) => x.IsSessionOpen && x.Id != user.Id && IsCashier(x, cashierRoles));
            if (changeSessionModeCashier != null)
                Properties.Settings.Default.user_id = changeSessionModeCashier.Id;

            Properties.Settings.Default.Save();
        }

        private static bool IsCashier(IUser user, string[] cashierRoles)
        {
            return user.GetUserRoles().Any(role => cashierRoles.Contains(role.Name.Trim()));
        }
    }
}
