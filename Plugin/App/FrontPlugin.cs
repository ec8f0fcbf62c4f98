/*
 * Wires the plug-in into the front at start-up: Start publishes the operation service, external
 * data service and credentials to PluginGlobals, starts the Yandex Pay service, registers the
 * Yandex Pay payment processor and adds the scanner settings button to the plug-ins menu. The
 * registration and the button each return a handle kept in one CompositeDisposable, so Dispose
 * removes both together. Pressing the button opens the scanner dialog and writes what was saved
 * there into YaPayConfig of the remote configuration.
 */
using System;
using System.Reactive.Disposables;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Globals;
using Plugin.Sdk.General.Interfaces;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using YandexPay.Sdk.Interfaces;
using YandexPay.Sdk.Processors;

namespace Plugin.App;

/// <summary>Starts what the handlers and workers do not: the Yandex Pay operations and payment system, the scanner settings button, the globals.</summary>
public sealed class FrontPlugin : IFrontPluginApp
{
    public const string ScannerSettingsButton = "Yandex Pay: сканер оплаты без кассира";

    private readonly IYPayService _yPayService;
    private readonly YPayPaymentProcessor _paymentProcessor;
    private readonly IOperationService _operationService;
    private readonly IExternalDataService _externalDataService;
    private readonly ICredentials _credentials;
    private readonly IViewService _viewService;
    private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
    private readonly ILogger _logger;
    /// <summary>
    /// Holds the payment system registration and the menu button; disposing it undoes both.
    /// </summary>
    private readonly CompositeDisposable _subscriptions = new();

    public FrontPlugin(IYPayService yPayService, YPayPaymentProcessor paymentProcessor, IOperationService operationService,
        IExternalDataService externalDataService, ICredentials credentials, IViewService viewService,
        RemoteConfigurationService<SailPlayPluginConfig> configurationService, ILogger logger)
    {
        _yPayService = yPayService;
        _paymentProcessor = paymentProcessor;
        _operationService = operationService;
        _externalDataService = externalDataService;
        _credentials = credentials;
        _viewService = viewService;
        _configurationService = configurationService;
        _logger = logger;
    }

    public void Start()
    {
        // The globals are set first, so code that reads PluginGlobals, such as IsUseOrder and
        // DeleteClientExternalData, finds these services once Start has run.
        PluginGlobals.OperationService = _operationService;
        PluginGlobals.ExternalDataService = _externalDataService;
        PluginGlobals.Credentials = _credentials;

        _yPayService.Start();
        _operationService.RegisterPaymentSystem(_paymentProcessor).DisposeWith(_subscriptions);
        _operationService.AddButtonToPluginsMenu(ScannerSettingsButton, _ => ConfigureScanner()).DisposeWith(_subscriptions);
    }

    /// <summary>The scanner settings dialog; what is saved there is kept in the configuration.</summary>
    private void ConfigureScanner()
    {
        try
        {
            // A null result means the dialog was left without saving, and the stored configuration
            // is then not touched.
            var scannerConfiguration = _viewService.ShowScannerConfiguration();
            if (scannerConfiguration == null)
            {
                return;
            }

            // Only YaPayConfig is replaced, so the rest of the configuration is saved back as it
            // was read.
            var configuration = _configurationService.Get();
            configuration.YaPayConfig = scannerConfiguration;
            _configurationService.Save(configuration);
        }
        catch (Exception e)
        {
            // A failure of the dialog, the read or the save is logged and shown to the cashier
            // instead of leaving the menu handler.
            _logger.Error(e, "Настройки сканера не сохранены");
            _operationService.AddErrorMessage("Настройки сканера не сохранены: " + e.Message);
        }
    }

    public void Dispose() => _subscriptions.Dispose();
}
