/*
 * Exposes the plugin PIN from the default_pin setting, substituting DefaultPin whenever the
 * setting is null, empty or only whitespace.
 */
namespace Brarovo.Front.Api.VeldeDex.Helpers
{
    public static class SettingsSecretWrapper
    {
        #region Defaults

        internal const string DefaultPin = "<DEFAULT_PIN>";

        public static string Pin => WithDefault(Brarovo.Front.Api.VeldeDex.Properties.Settings.Default.default_pin, DefaultPin);

        #endregion

        #region Private Helpers

        /// <summary>
        /// Whitespace-only values count as missing, so "  " yields the default.
        /// </summary>
        private static string WithDefault(string value, string defaultValue)
        {
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }

        #endregion
    }
}
