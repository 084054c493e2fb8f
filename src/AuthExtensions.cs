/*
 * Authenticates plugin operations: a client id is generated once and saved, PIN login from
 * settings is used when no user is stored, otherwise the stored user is authenticated with that
 * client id.
 */
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.VeldeDex.Properties;
using System;

namespace Brarovo.Front.Api.VeldeDex
{
    public static class AuthExtensions
    {
        public static ICredentials AuthenticateByUser(this IOperationService operationService)
        {
            if (Settings.Default.client_id == Guid.Empty)
            {
                Settings.Default.client_id = Guid.NewGuid();
                Settings.Default.Save();
            }
            if (Settings.Default.user_id == Guid.Empty)
            {
                PluginContext.Log.Warn("Пользователь не задан. Переоткройте смену");
                return operationService.AuthenticateByPin(Settings.Default.default_pin);
            }
            // A stored user id that no longer resolves throws rather than falling back to the PIN.
            var user = operationService.TryGetUserById(Settings.Default.user_id);
            return user == null
                    ? throw new Exception("Пользователь не найден. Переоткройте смену")
                    : operationService.AuthenticateByUser(user, Settings.Default.client_id);
        }
    }
}
