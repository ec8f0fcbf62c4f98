using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using Autofac;
using Autofac.Core;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.General.Interfaces;
using Plugin.Sdk.Implementations;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Resto.Front.Api;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Plugin.Sdk;

/// <summary>
/// The plug-in class that iikoFront (API V8) creates after its licence check. It builds the container with the host's
/// services, the user's credentials, the constants, the cache, the configuration and the dialogs, creates every
/// [Precreation] class and starts <typeparamref name="TPlugin"/>. Nothing here touches WPF until a dialog is shown.
/// </summary>
public abstract class EntryPointWpfV8<TPlugin, TConstants> : IFrontPlugin
    where TPlugin : class, IFrontPluginApp
    where TConstants : class, IGeneralConstantsService, new()
{
    protected EntryPointWpfV8()
    {
        var logger = GetLoggerConfiguration().WriteTo.Sink(new HostLogSink()).CreateLogger();
        try
        {
            var constants = new TConstants();
            var builder = new ContainerBuilder();
            builder.RegisterInstance<ILogger>(logger);
            builder.RegisterInstance(constants).AsSelf().As<IGeneralConstantsService>();
            builder.RegisterInstance(PluginContext.Operations).ExternallyOwned();
            builder.RegisterInstance(PluginContext.Notifications).ExternallyOwned();
            builder.RegisterInstance(PluginContext.Integration).ExternallyOwned();
            builder.RegisterInstance(PluginContext.Operations.AuthenticateByPin(constants.IikoUserPin));
            builder.RegisterInstance<IAppCache>(new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions()))));
            builder.RegisterGeneric(typeof(RemoteConfigurationService<>)).SingleInstance();
            builder.RegisterType<ExternalDataService>().As<IExternalDataService>().SingleInstance();
            builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();

            Container = PreBuild(builder, GetType().Assembly).Build();
            Subscription.Add(Container);

            foreach (var type in Container.ComponentRegistry.Registrations.Select(x => x.Activator.LimitType)
                         .Where(x => x.GetCustomAttribute<PrecreationAttribute>() != null).Distinct())
            {
                Container.Resolve(type);
            }

            Container.Resolve<TPlugin>().Start();
            logger.Information("Plug-in {Plugin} started", typeof(TPlugin).FullName);
        }
        catch (Exception e)
        {
            logger.Error(e, "Plug-in {Plugin} did not start", typeof(TPlugin).FullName);
            Subscription.Dispose();
            throw;
        }
    }

    /// <summary>Disposed with the plug-in.</summary>
    protected CompositeDisposable Subscription { get; } = new();

    internal IContainer Container { get; }

    protected virtual LoggerConfiguration GetLoggerConfiguration() => new();

    /// <summary>Registers the plug-in assembly: services once, view models and views anew each time, and its Autofac modules.</summary>
    public virtual ContainerBuilder PreBuild(ContainerBuilder builder, Assembly assembly)
    {
        static bool IsView(Type type) => typeof(IRoutableViewModel).IsAssignableFrom(type) || typeof(IViewFor).IsAssignableFrom(type);

        // The public types that load here: where WPF is missing, the views do not load and the rest still runs.
        static bool Loads(Type type)
        {
            try
            {
                return type is { IsPublic: true } && (IsView(type) || type.IsClass);
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }

        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            types = e.Types;
        }

        types = types.Where(Loads).ToArray();
        builder.RegisterTypes(types).Where(x => !IsView(x)).AsSelf().AsImplementedInterfaces().SingleInstance();
        builder.RegisterTypes(types).Where(IsView).AsSelf().AsImplementedInterfaces();
        foreach (var module in types.Where(x => typeof(IModule).IsAssignableFrom(x) && !x.IsAbstract))
        {
            builder.RegisterModule((IModule)Activator.CreateInstance(module));
        }

        return builder;
    }

    public void Dispose() => Subscription.Dispose();

    /// <summary>Writes the plug-in's log into the host's log.</summary>
    private sealed class HostLogSink : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            var message = logEvent.RenderMessage() + (logEvent.Exception is { } e ? Environment.NewLine + e : "");
            if (logEvent.Level >= LogEventLevel.Error)
            {
                PluginContext.Log?.Error(message);
            }
            else if (logEvent.Level == LogEventLevel.Warning)
            {
                PluginContext.Log?.Warn(message);
            }
            else
            {
                PluginContext.Log?.Info(message);
            }
        }
    }
}
