/*
 * Ties the dark-theme flag of a resource service to the remote plugin configuration.
 */
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Services;

namespace Plugin.App.Services.SailPlay
{
    public class SimpleResourceService : ResourceService
    {
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _config;

        public SimpleResourceService(RemoteConfigurationService<SailPlayPluginConfig> config)
        {
            _config = config;

            // Called only after _config is set, because IsDarkTheme reads it.
            Load();
        }

        /// <summary>
        /// Calls Get on every access rather than caching the flag.
        /// </summary>
        protected override bool IsDarkTheme => _config.Get().DarkMode;
    }
}
