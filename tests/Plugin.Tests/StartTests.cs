/*
 * Checks startup two ways. Loading through the host program's loader is refused for the licence. A
 * Harness start registers the expected handlers and answers the YandexQuickPay operations, and a
 * remotely disabled configuration then silences barcode handling and the tags worker.
 */
using System;
using System.Linq;
using Autofac;
using Plugin.App;
using Plugin.App.EventsHandlers;
using Plugin.App.Models.Configs;
using Plugin.App.Workers;
using Plugin.Sdk.Services;
using Xunit;
using YandexPay.Sdk.EventHandlers;

namespace Plugin.Tests;

public class StartTests
{
    [Fact]
    public void HostRefusesTheLicenceAndDoesNotStartThePlugin()
    {
        var report = IikoFront.Program.Load(AppDomain.CurrentDomain.BaseDirectory);

        Assert.Equal(new[] { "Licence for module 21016318 was refused: plug-in Plugin.EntryPoint is not started." }, report);
    }

    [Fact]
    public void PluginStartsItsPartsAndConfigurationChangesReachThem()
    {
        using var harness = new Harness();

        Assert.True(harness.Plugin.Container.IsRegistered<QuickCheckinBarcodeHandler>());
        Assert.False(harness.Plugin.Container.IsRegistered<ScreenChangeHandler>());
        Assert.NotNull(harness.Resolve<BarcodeScanHandler>());
        // Operation results are JSON, so the Guid arrives as a quoted string.
        Assert.Equal($"\"{harness.YandexPayType.Id}\"", harness.Front.CallExternalOperation("YandexQuickPay", "GetPaymentTypeId", "", "test"));
        foreach (var operation in new[] { "AddTokenToOrder", "RemoveTokenToOrder", "SendClientInfo" })
        {
            // Only the presence of IsSuccess in each answer is checked, not its value.
            Assert.Contains("IsSuccess", harness.Front.CallExternalOperation("YandexQuickPay", operation, "{}", "test"));
        }

        harness.Config.PluginDisabled = true;
        Harness.SetConfiguration(harness.Config);
        harness.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>().Refresh();
        // A fixed 2.5 s wait gives the refreshed configuration time to reach the plug-in's parts.
        System.Threading.Thread.Sleep(2500);

        // Disabled, the plug-in does not even report hello as unrecognised, as it does when
        // enabled.
        Assert.False(harness.Front.ScanBarcode("hello", harness.AddOrder(100)));
        while (Harness.SailPlay.TagRequests.TryDequeue(out _))
        {
        }

        harness.Resolve<TagsWorker>().Elapsed();
        Assert.Empty(Harness.SailPlay.TagRequests);
        Assert.Empty(harness.Front.Messages);
    }
}
