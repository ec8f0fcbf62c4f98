/*
 * Drives a WPF screen for choosing a COM-port scanner and a sound URL. It tests the scanner by
 * showing a QR code that must be read back within ten seconds, then saves the choices into the
 * configuration. The constructor loads ports and current values on the view's dispatcher. The
 * check, sound and save commands run asynchronously and marshal their property changes through
 * Dispatcher.Invoke. IsCheckingScanner and IsSoundBusy act as shared busy flags that disable the
 * other guarded commands while one runs. Closing the window disposes the view model, and
 * _isDisposed is checked after awaits so late continuations skip UI work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using QRCoder;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Serilog;
using Plugin.App.Interfaces;
using Splat;
using YandexPay.Sdk.Models;

namespace YandexPay.Sdk.Wpf.ViewModels;

public class ScannerConfigurationViewModel : ReactiveObject, IRoutableViewModel, IDisposable
{
    /// <summary>
    /// CheckScanner counts a test as successful only when the scanner returns exactly this text,
    /// which is also what the displayed QR code encodes.
    /// </summary>
    private const string TestQrCodeText = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789,<>";

    private readonly ILogger _logger;
    private readonly Action<Exception> _onError;
    private readonly Action<YPayConfiguration> _configurationHandle;
    private readonly YPayConfiguration _originalConfiguration;
    /// <summary>
    /// Set by Dispose; async continuations check it so they stop touching the dialog service and
    /// the dispatcher once the window has closed.
    /// </summary>
    private bool _isDisposed;
    private readonly IComScannerService _deviceService;
    private readonly IDialogService _dialogService;
    private readonly CompositeDisposable _disposables = new();
    private readonly ISoundService _soundService;
    /// <summary>
    /// Null when the host screen is not an AppRouterScreen. Only Close uses ?. on it; the other
    /// members call Invoke directly and so require that host type.
    /// </summary>
    private Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

    public string UrlPathSegment => "ScannerConfigurationViewModel";
    public IScreen HostScreen { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowScannerInfoCommand { get; }
    public ReactiveCommand<Unit, Unit> CheckScannerCommand { get; }
    public ReactiveCommand<Unit, Unit> PlaySoundCommand { get; }
    [Reactive] public string SoundUrl { get; set; }
    [Reactive] public bool IsSoundBusy { get; set; }
    [Reactive] public bool IsCheckingScanner { get; set; }
    [Reactive] public int ScanWaitingSeconds { get; set; }
    [Reactive] public bool IsScanTestVisible { get; set; }
    [Reactive] public BitmapSource TestQrCode { get; set; }
    [Reactive] public string ScannerStatusMessage { get; set; }
    [Reactive] public StatusPanelState ScannerStatusState { get; set; }
    [Reactive] public string SelectedScanner { get; set; }
    [Reactive] public IReadOnlyList<string> Scanners { get; set; }

    public ScannerConfigurationViewModel(
        IScreen screen,
        ILogger logger,
        ISoundService soundService,
        IComScannerService deviceService,
        IDialogService dialogService,
        YPayConfiguration configuration,
        Func<YPayConfiguration> configurationFactory,
        Action<YPayConfiguration> configurationHandle,
        Action<Exception> onError)
    {
        _soundService = soundService;
        _deviceService = deviceService;
        _dialogService = dialogService;
        HostScreen = screen;
        _onError = onError;
        // Falls back to a new configuration from the factory when none is passed. SaveHandle
        // changes this same instance in place and hands it to _configurationHandle.
        _originalConfiguration = configuration ?? configurationFactory();
        _configurationHandle = configurationHandle;
        _logger = logger;

        // Save, info and check share one guard: each is disabled while a scanner check or a sound
        // operation is running.
        SaveCommand = ReactiveCommand
            .CreateFromObservable(SaveHandle, this.WhenAnyValue(
                x => x.IsCheckingScanner,
                x => x.IsSoundBusy,
                (checking, soundBusy) => !checking && !soundBusy))
            .DisposeWith(_disposables);

        CloseCommand = ReactiveCommand
            .CreateFromObservable(CloseHandle)
            .DisposeWith(_disposables);

        ShowScannerInfoCommand = ReactiveCommand
            .CreateFromObservable(ShowScannerInfo, this.WhenAnyValue(
                x => x.IsCheckingScanner,
                x => x.IsSoundBusy,
                (checking, soundBusy) => !checking && !soundBusy))
            .DisposeWith(_disposables);

        CheckScannerCommand = ReactiveCommand
            .CreateFromObservable(CheckScanner, this.WhenAnyValue(
                x => x.IsCheckingScanner,
                x => x.IsSoundBusy,
                (checking, soundBusy) => !checking && !soundBusy))
            .DisposeWith(_disposables);

        // Playing also needs a non-blank URL, so a value such as "  " keeps the command disabled.
        PlaySoundCommand = ReactiveCommand
            .CreateFromObservable(PlaySound, this.WhenAnyValue(
                x => x.SoundUrl,
                x => x.IsCheckingScanner,
                x => x.IsSoundBusy,
                (url, checking, soundBusy) => !string.IsNullOrWhiteSpace(url) && !checking && !soundBusy))
            .DisposeWith(_disposables);

        // Failures from playing or saving are reported through _onError and then close the window,
        // which also disposes this view model.
        PlaySoundCommand.ThrownExceptions.Merge(SaveCommand.ThrownExceptions)
            .Subscribe(ex =>
            {
                _onError(ex);
                Close();
            })
            .DisposeWith(_disposables);

        // Runs synchronously on the view's dispatcher, so ports, selection and sound URL are set
        // before the constructor returns. ConnectedScannerPort decides whether the status starts
        // as success or unchecked.
        Dispatcher.Invoke(() =>
        {
            Scanners = _deviceService.GetAccessComPorts();
            SelectedScanner = _originalConfiguration.SerialPortName;
            SoundUrl = _originalConfiguration.SoundUrl;

            var connectedPort = _deviceService.ConnectedScannerPort;
            SetStatus(
                connectedPort != null ? $"Подключен порт {connectedPort}" : "ПРОВЕРКА НЕ ВЫПОЛНЕНА",
                connectedPort != null ? StatusPanelState.Success : StatusPanelState.None);
        });
    }

    private IObservable<Unit> PlaySound() => Observable.FromAsync(async () =>
    {
        // The URL is read once up front, so edits made during playback don't change what is
        // played.
        var soundUrl = Dispatcher.Invoke(() => SoundUrl);
        Dispatcher.Invoke(() => IsSoundBusy = true);

        try
        {
            // ShowSoundError is passed as the message callback; it shows a notification unless the
            // view model is disposed.
            await _soundService.PlaySound(soundUrl, ShowSoundError, shouldThrow: true);
        }
        finally
        {
            // Skipped after disposal so the closed window's dispatcher is not used.
            if (!_isDisposed)
                Dispatcher.Invoke(() => IsSoundBusy = false);
        }
    });

    private void ShowSoundError(string message) => Dispatcher.Invoke(() =>
    {
        if (!_isDisposed)
            _dialogService.ShowNotification("Звук", message, "ПОНЯТНО");
    });

    private IObservable<Unit> CheckScanner() => Observable.FromAsync(async () =>
    {
        // Ten seconds matches the wait stated in ShowScannerInfo's text and serves both as the
        // countdown start and as the read timeout.
        var scanWaitingDuration = TimeSpan.FromSeconds(10);
        // The port is captured once, so changing the selection mid-check doesn't affect the
        // running test.
        var portName = SelectedScanner;
        Dispatcher.Invoke(() => IsCheckingScanner = true);

        try
        {
            // Port probing and the scan test run through Task.Run, keeping the serial calls off
            // the UI thread; both use 115200 baud.
            var isPortAvailable = await Task.Run(() =>
                _deviceService.IsPortAvailable(portName, 115200));

            if (_isDisposed)
                return;

            if (!isPortAvailable)
            {
                SetStatus($"Порт {portName} недоступен", StatusPanelState.Fail);
                return;
            }

            Dispatcher.Invoke(() =>
            {
                TestQrCode = GenerateQrCode(TestQrCodeText);
                ScanWaitingSeconds = (int)scanWaitingDuration.TotalSeconds;
                IsScanTestVisible = true;
            });

            // The countdown is recomputed from a fixed deadline each second instead of
            // decremented, so timer drift can't build up. For example, 3.2 s left shows 4, and
            // values below zero clamp to 0.
            var deadline = DateTime.UtcNow + scanWaitingDuration;
            // The using ends the ticker when the test finishes. DisposeWith also ties it to
            // _disposables, so disposing the view model stops it too.
            using (Observable.Interval(TimeSpan.FromSeconds(1))
                       .ObserveOn(RxApp.MainThreadScheduler)
                       .Subscribe(_ => Dispatcher.Invoke(() =>
                           ScanWaitingSeconds = Math.Max(0, (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalSeconds)))
                       )
                       .DisposeWith(_disposables))
            {
                var result = await Task.Run(()
                    => _deviceService.TestScanner(
                        portName,
                        scanWaitingDuration,
                        115200,
                        Parity.None,
                        8,
                        StopBits.One));

                if (_isDisposed)
                    return;

                // An exact match is success. Any other non-null text means a scan arrived but
                // differed, and null means nothing was read within the wait.
                SetStatus(
                    result == TestQrCodeText ? "УСПЕШНО" :
                    result != null ? "Скан был получен, но не соответствует ожидаемому значению" :
                    "Скан не был получен",
                    result == TestQrCodeText ? StatusPanelState.Success : StatusPanelState.Fail);
            }
        }
        finally
        {
            // Hides the QR code and re-enables the commands whether the test passed, failed or
            // threw, unless the window has already closed.
            if (!_isDisposed)
                Dispatcher.Invoke(() =>
                {
                    IsScanTestVisible = false;
                    IsCheckingScanner = false;
                });
        }
    });

    /// <summary>
    /// Renders the text as a PNG QR code with error-correction level Q, 10 pixels per module and
    /// quiet zones, then loads it into a BitmapImage. OnLoad caching reads the stream fully during
    /// EndInit, so the stream can be disposed on return. Freeze makes the bitmap usable from other
    /// threads.
    /// </summary>
    private BitmapSource GenerateQrCode(string text)
    {
        using var generator = new QRCodeGenerator();
        using var qrCodeData = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
        using var qrCode = new PngByteQRCode(qrCodeData);
        var qrBytes = qrCode.GetGraphic(pixelsPerModule: 10, drawQuietZones: true);
        using var stream = new MemoryStream(qrBytes);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private IObservable<Unit> ShowScannerInfo()
        => Observable.Start(() => _dialogService.ShowNotification(
            "ПОРТ СКАНЕРА",
            "Выберите COM-порт сканера и нажмите «Проверка». " +
            "Отсканируйте QR-код на экране в течение 10 секунд. " +
            "После успешной проверки нажмите «Сохранить».",
            "ПОНЯТНО"
        ), RxApp.MainThreadScheduler);

    private IObservable<Unit> CloseHandle()
        => Observable.Start(Close, RxApp.MainThreadScheduler);

    /// <summary>
    /// Save first downloads the sound from the trimmed URL. If the download reports failure or the
    /// view was disposed meanwhile, nothing is saved and the window stays open.
    /// </summary>
    private IObservable<Unit> SaveHandle() => Observable.FromAsync(async () =>
    {
        var soundUrl = Dispatcher.Invoke(() => SoundUrl?.Trim());
        var portName = Dispatcher.Invoke(() => SelectedScanner);
        Dispatcher.Invoke(() => IsSoundBusy = true);

        try
        {
            if (!await _soundService.DownloadSound(soundUrl, ShowSoundError) || _isDisposed)
                return;

            // Disposal is checked again inside the dispatcher call because Dispose may run between
            // the await and this callback.
            Dispatcher.Invoke(() =>
            {
                if (_isDisposed)
                    return;

                _originalConfiguration.SerialPortName = portName;
                _originalConfiguration.SoundUrl = soundUrl;
                // Re-subscribes the device service to the chosen port with the same 115200 baud,
                // no parity, 8 data bits, one stop bit settings the check uses. This happens
                // before the configuration is handed on and the window closes.
                _deviceService.UpdateScannerSubscription(_originalConfiguration.SerialPortName, 115200,
                    Parity.None,
                    8, StopBits.One);
                _logger.Information("[D] Saving scanner configuration: {@config}", _originalConfiguration);
                _configurationHandle.Invoke(_originalConfiguration);
                Close();
            });
        }
        finally
        {
            if (!_isDisposed)
                Dispatcher.Invoke(() => IsSoundBusy = false);
        }
    });

    /// <summary>
    /// Tolerates a missing dispatcher and logs failures instead of throwing, since it is called
    /// from the error handler and command callbacks.
    /// </summary>
    private void Close()
    {
        try
        {
            Dispatcher?.Invoke(CloseWindow);
        }
        catch (Exception e)
        {
            _logger.Error(e, e.Message);
        }
    }

    /// <summary>
    /// Dispose sits in finally, so cleanup runs even when the host is not an AppRouterScreen or
    /// closing the view throws.
    /// </summary>
    private void CloseWindow()
    {
        try
        {
            if (HostScreen is not AppRouterScreen screen)
                return;

            screen.View.Close();
        }
        finally
        {
            Dispose();
        }
    }

    private void SetStatus(string message, StatusPanelState state)
        => Dispatcher.Invoke(() =>
        {
            ScannerStatusState = state;
            ScannerStatusMessage = message;
        });

    /// <summary>
    /// Sets the flag before disposing commands and subscriptions, so continuations that check
    /// _isDisposed already see it set.
    /// </summary>
    public void Dispose()
    {
        _isDisposed = true;
        _disposables?.Dispose();
    }
}
