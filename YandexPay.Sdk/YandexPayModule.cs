using Autofac;
using YandexPay.Sdk.Clients;
using YandexPay.Sdk.Interfaces;
using YandexPay.Sdk.Processors;
using YandexPay.Sdk.Services;

namespace YandexPay.Sdk;

/// <summary>The Yandex Pay services; the plug-in that uses them registers its YPayConfiguration and IYPayViewService.</summary>
public class YandexPayModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // All three are single instances, so every consumer shares one service, client and
        // processor for the container's lifetime.
        builder.RegisterType<YPayService>().As<IYPayService>().SingleInstance();
        builder.RegisterType<YPayClient>().As<IYPayClient>().SingleInstance();
        builder.RegisterType<YPayPaymentProcessor>().AsSelf().SingleInstance();
    }
}
