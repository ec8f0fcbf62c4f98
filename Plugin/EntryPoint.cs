/*
 * Sets up the plugin entry point with a default Serilog configuration. Before the container is
 * built, it registers the event handler types from the assembly holding YPayPaymentProcessor as
 * singletons that join the subscription list when activated.
 */
using System.Reflection;
using Plugin.Sdk.General.Interfaces;
using Resto.Front.Api.Attributes;
using System;
using System.Linq;
using Autofac;
using Plugin.App;
using Plugin.App.Services;
using Plugin.Sdk;
using Plugin.Sdk.Interfaces;
using Serilog;
using YandexPay.Sdk;
using YandexPay.Sdk.EventHandlers;
using YandexPay.Sdk.Processors;
using LoggerConfiguration = Serilog.LoggerConfiguration;

namespace Plugin;

[PluginLicenseModuleId(21016318)]
public sealed class EntryPoint : EntryPointWpfV8<FrontPlugin, GeneralConstantsService>
{
    protected override LoggerConfiguration GetLoggerConfiguration() => new();

    public override ContainerBuilder PreBuild(ContainerBuilder builder, Assembly assembly)
    {
        // Picks up every IEventsHandler type in that assembly except ScreenChangeHandler. Each is
        // a single instance, so its activation runs once and it is added to Subscription once.
        builder.RegisterAssemblyTypes(typeof(YPayPaymentProcessor).Assembly)
            .Where(type => typeof(IEventsHandler).IsAssignableFrom(type))
            .Except<ScreenChangeHandler>()
            .SingleInstance()
            .OnActivated(args =>
            {
                var logger = args.Context.Resolve<ILogger>();
                var handler = args.Instance as IEventsHandler;

                try
                {
                    // The cast throws when a handler is not IDisposable. The catch then logs the
                    // error and that handler stays out of Subscription.
                    Subscription.Add((IDisposable)handler);
                    logger.Information("Handler {HandlerName} was registered.", handler.GetType().Name);
                }
                catch (Exception e)
                {
                    logger.Error(e, e.Message);
                }
            });

        return base.PreBuild(builder, assembly);
    }
}
