/*
 * Builds plugin credentials, either for a given or remembered user or by falling back to PIN
 * authentication with the PIN from SettingsSecretWrapper.
 */
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.VeldeDex.Logger;
using Brarovo.Front.Api.VeldeDex.Properties;
using System;

namespace Brarovo.Front.Api.VeldeDex.Helpers
{
    internal static class CredentialsHelper
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(CredentialsHelper));

        /// <summary>
        /// Without a user this goes straight to PIN authentication; with a user, each call passes a
        /// fresh Guid as the client id.
        /// </summary>
        public static ICredentials GetCredentials(IUser user = null)
        {
            if (user != null)
            {
                return PluginContext.Operations.AuthenticateByUser(user, Guid.NewGuid());
            }
            else
            {
                return PluginContext.Operations.AuthenticateByPin(SettingsSecretWrapper.Pin);
            }
        }

        /// <summary>
        /// Keeps one client id in the saved settings so repeated authentications reuse it.
        /// </summary>
        public static ICredentials GetCredentialsByCurrentUser()
        {
            // The client id is created and saved only once, on the first call that finds it empty.
            if (Settings.Default.client_id == Guid.Empty)
            {
                Settings.Default.client_id = Guid.NewGuid();
                Settings.Default.Save();
            }

            // An empty stored user id means no user is remembered, so a warning is logged and PIN
            // credentials are returned instead of failing.
            if (Settings.Default.user_id == Guid.Empty)
            {
                _logger.Warn("Current user is not set, falling back to PIN authentication. Reopen the session");

                return PluginContext.Operations.AuthenticateByPin(SettingsSecretWrapper.Pin);
            }

            IUser user = PluginContext.Operations.TryGetUserById(Settings.Default.user_id);

            // A stored id that no longer resolves to a user throws, and the message asks the
            // operator to reopen the shift.
            if (user == null)
            {
                throw new Exception("Пользователь не найден. Переоткройте смену");
            }

            return PluginContext.Operations.AuthenticateByUser(user, Settings.Default.client_id);
        }
    }
}
