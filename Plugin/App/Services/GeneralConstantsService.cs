/*
 * Supplies fixed plugin settings through IGeneralConstantsService. Every member is a constant or
 * expression-bodied property, so each read returns the same value and nothing here changes at
 * runtime.
 */
using Plugin.Sdk.Implementations;
using Plugin.Sdk.Interfaces;

namespace Plugin.App.Services;

public sealed class GeneralConstantsService : IGeneralConstantsService
{
    public const int PluginLicense = 21016318;
    public const string Version = "2.13.24";
    public string SentryDsn => "<SENTRY_DSN>";

    public string ReleaseType => "dev";

    public int ConectionInterval => 60;

    /// <summary>
    /// Exposes the PluginLicense constant through the interface, so changing that constant changes
    /// both.
    /// </summary>
    public int PluginLicenseModuleId => PluginLicense;


    public string IikoUserPin => "<USER_PIN>";

    public string ReleaseVersion => Version;
    public string ComponentKey => "<COMPONENT_KEY>";
    public string ComponentToken => "<COMPONENT_TOKEN>";

    public bool MqConnection => true;
}
