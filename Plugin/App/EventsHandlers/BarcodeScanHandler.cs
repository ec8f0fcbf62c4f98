using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Autofac;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.EventsHandlers;

/// <summary>
/// Обработчик для обработки сканирования штрих-кодов в окне заказа.
/// Предоставляет возможность авторизовать пользователя в Sail Play по штрих-коду заказа.
/// </summary>
/// <remarks>
/// Этот класс обрабатывает сканирование штрих-кодов, определяет тип ввода (телефон или карта) и
/// взаимодействует с Sail Play для получения информации о пользователе или предложить зарегестрировать нового, если учетной записи не существует.
/// </remarks>
[Precreation]
public sealed class BarcodeScanHandler : IEventsHandler, IDisposable
{
    private readonly ILogger _logger;
    private readonly INotificationService _notificationService;
    private readonly IOperationService _operationService;
    private readonly ISailPlayUserService _sailPlayUserService;
    private readonly IOrderUserService _orderUserService;
    private readonly IValidateService _validateService;
    private readonly ILifetimeScope _scope;

    /// <summary>
    /// Holds the config and scan subscriptions so that Dispose releases both together.
    /// </summary>
    private readonly CompositeDisposable _subscription = new();

    private SailPlayPluginConfig _config;

    public BarcodeScanHandler(ILifetimeScope lifetimeScope)
    {
        _notificationService = lifetimeScope.Resolve<INotificationService>();
        _operationService = lifetimeScope.Resolve<IOperationService>();
        _sailPlayUserService = lifetimeScope.Resolve<ISailPlayUserService>();
        _orderUserService = lifetimeScope.Resolve<IOrderUserService>();
        _validateService = lifetimeScope.Resolve<IValidateService>();
        _logger = lifetimeScope.Resolve<ILogger>();
        _scope = lifetimeScope;

        var configService = lifetimeScope.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();

        // The first value is read up front so the handler works before Changed ever fires. Later
        // updates replace _config as a whole.
        _config = configService.Get();

        // Only the last config in a 500 ms burst is applied. Null updates are skipped, so the
        // previous config stays in force.
        configService.Changed
            .Throttle(500.Milliseconds())
            .WhereNotNull()
            .Subscribe(config =>
            {
                _config = config;
            }).DisposeWith(_subscription);

        _notificationService.OrderEditBarcodeScanned.Subscribe(OnBarcodeScanned)
            .DisposeWith(_subscription);
    }

    /// <summary>
    /// Обработчик сканирования штрих-кода в окне заказа.
    /// </summary>
    /// <param name="args">
    /// Кортеж, содержащий:
    /// - Строку с номером телефона или карты, считанного штрих-кодом,
    /// - Объект заказа (<see cref="IOrder"/>),
    /// - Сервис выполнения операций (<see cref="IOperationService"/>),
    /// - Менеджер представлений (<see cref="IViewManager"/>).
    /// </param>
    /// <returns>
    /// True, если запись была успешно добавлена, иначе False.
    /// </returns>
    /// <remarks>
    /// Этот метод обрабатывает сканирование штрих-кода в окне заказа:
    /// 1. Логирует событие сканирования,
    /// 2. Проверяет, является ли входная строка номером телефона или картой,
    /// 3. Уведомляет пользователя о прогрессе операции,
    /// 4. Добавляет пользователя к заказу, регистрируя тип идентификации.
    /// </remarks>
    private bool OnBarcodeScanned((string ScanValue, IOrder Order, IOperationService OperationService, IViewManager
        ViewManager) args)
    {
        // With the plugin disabled the scan is not logged or processed at all.
        if (_config.PluginDisabled)
        {
            return false;
        }

        _logger.Information("iiko barcode scanned: {ScanValue}", args.ScanValue);

        try
        {
            // Валидируем и нормализуем отсканированное значение
            args.ScanValue = args.ScanValue.UseScanRule(_config);

            //Проверим, возможно был отсканирован код для атоматического чекинга
            if (_validateService.QuickCheckin(args.ScanValue))
            {
                // When either check-in check returns true, the scan goes no further and the method
                // returns false.
                return false;
            }
            
            if (_validateService.ToppenCheckin(args.ScanValue))
            {
                return false;
            }

            Clients.SailPlay.Models.UserData? response;
            // Only the identifier that was actually scanned is set. The other stays null and is
            // passed as null to CreateGuest.
            string? phone = null;
            string? card = null;
            CheckInType checkInType;

            // Маршрутизация сканирования
            if (_validateService.Phone(args.ScanValue))
            {
                // The normalized phone is used both for the lookup and for auto-registration.
                var normalizePhone = args.ScanValue.NormalizePhoneNumber();
                args.ViewManager.ChangeProgressBarMessage("Получение информации о пользователе через номер телефона.");
                response = _sailPlayUserService.GetUserDataByPhone(normalizePhone, 10, 0);
                phone = normalizePhone;
                checkInType = CheckInType.Phone;
            }
            else if (_validateService.Card(args.ScanValue))
            {
                args.ViewManager.ChangeProgressBarMessage("Получение информации о пользователе через номер карты.");
                response = _sailPlayUserService.GetUserData(args.ScanValue, 10, 0);
                card = args.ScanValue;
                checkInType = CheckInType.Card;
            }
            else
            {
                // A value that is neither a phone nor a card ends here, with an error shown to the
                // operator.
                _operationService.AddErrorMessage($"Значение '{args.ScanValue}' не было определено как телефон или карта.");
                return false;
            }

            // Обработка обстоятельств отсутствия информации
            if (response?.StatusCode is Clients.SailPlay.Enums.ResponceStatusCode.UserNotFound)
            {
                if (_config.AutoRegistrationEnabled)
                {
                    // The guest is registered with whichever identifier was scanned. The result
                    // then goes through the same status check as a lookup.
                    response = _sailPlayUserService.CreateGuest(phone, card, RegistrationType.Auto);
                }
                else
                {
                    _operationService.AddErrorMessage("Гость не найден в SailPlay.");
                    return false;
                }
            }

            // This also rejects a null response and a failed registration.
            if (response?.Status is not Clients.SailPlay.Enums.ResponceStatus.Success)
            {
                _operationService.AddErrorMessage("Не удалось получить информацию о госте.");
                return false;
            }
            
            // Обновление пользователя в заказе
            _orderUserService.AddUser(args.Order, response, checkInType, args.OperationService, false);
            // Returns true only after the user has been attached to the order.
            return true;
        }
        catch (Exception e)
        {
            // Any exception, including from the scan rule or the service calls, is logged and
            // turned into false.
            _logger?.Error(e, e.Message);
            return false;
        }
    }

    public void Dispose()
    {
        _subscription?.Dispose();
        GC.SuppressFinalize(this);
    }
}
