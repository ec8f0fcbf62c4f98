using Autofac;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using YandexPay.Sdk;

namespace Plugin.App;

/// <summary>The plug-in's registrations beyond its own classes: Yandex Pay's services and their configuration.</summary>
public class PluginModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterModule<YandexPayModule>();
        // A delegate registration, so each resolve reads the current remote configuration again.
        builder.Register(x => x.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>().Get().YaPayConfig);
    }
}
