/*
 * Keeps one long-lived serial connection to a barcode scanner and republishes each completed text
 * line it reads on a single scan stream. The constructor connects to the configured port, if one
 * is set. It also starts a ten-second check that drops the connection when its port vanishes from
 * the system list, and reconnects to the configured port when nothing is open. Connect wraps one
 * SerialPort in an observable whose disposal closes that port, and UpdateScannerSubscription swaps
 * these subscriptions. TestScanner and IsPortAvailable reuse the open port when the name matches;
 * otherwise they open a short-lived port of their own.
 */
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using YandexPay.Sdk.Models;

namespace Plugin.App.Services
{
    /// <inheritdoc/>
    public class ComScannerService : IComScannerService, IDisposable
    {
        public ComScannerService(Func<YPayConfiguration> configurationFactory, Serilog.ILogger logger)
        {
            _logger = logger;
            _configurationFactory = configurationFactory;

            // The configuration is read once here; later port-name changes reach the service only
            // through the periodic check, which calls the factory again.
            var configuration = configurationFactory.Invoke();
            if (!string.IsNullOrEmpty(configuration.SerialPortName))
            {
                // A null or empty port name skips the initial connection; the timer can still
                // connect later once a name is configured and that port exists.
                UpdateScannerSubscription(configuration.SerialPortName);
            }

            // The first check runs ten seconds after construction, and checks repeat until Dispose
            // stops them.
            _connectionCheckSubscription = Observable.Interval(TimeSpan.FromSeconds(10))
                .Subscribe(_ => CheckScannerConnection());
        }

        /// <inheritdoc/>
        public IObservable<string> ScanReceived => _scanReceived.AsObservable();

		/// <inheritdoc/>
		public string ConnectedScannerPort => _serialPort is { IsOpen: true } port ? port.PortName : null;

		/// <inheritdoc/>
        public IReadOnlyList<string> GetAccessComPorts()
        {
            try
            {
                // Returns whatever names the system reports; any failure is logged and yields an
                // empty list instead of an exception.
                return SerialPort.GetPortNames();
            }
            catch (Exception e)
            {
                _logger.WithoutSentry().Error(e, "Ошибка при получении списка COM портов");
                return Array.Empty<string>();
            }
        }

        /// <inheritdoc/>
        public string TestScanner(string portName, TimeSpan scanWaitingDuration, int bps = 115200, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One)
        {
            try
            {
                // A zero or negative wait returns null at once, without touching any port.
                if (scanWaitingDuration <= TimeSpan.Zero)
                {
                    return null;
                }

                // Если сканер уже подключен к запрашиваемому порту, то просто ждем сканы от него.
                if (_serialPort is { IsOpen: true } port && port.PortName.Equals(portName, StringComparison.OrdinalIgnoreCase))
                {
                    // Reuses the live subscription instead of opening the same port a second time.
                    // If no scan arrives in time, Timeout raises TimeoutException, which the outer
                    // catch logs and turns into null. Names match ignoring case, so "com3" matches
                    // "COM3".
                    return ScanReceived
                        .Timeout(scanWaitingDuration)
                        .FirstOrDefaultAsync()
                        .Wait();
                }

                // Делаем временное подключение только для проверки сканера.
                using var serialPort = new SerialPort(portName, bps, parity, dataBits, stopBits);

                // The first complete line is handed from the serial event thread to the waiting
                // caller through this completion source; TrySetResult ignores any later calls.
                var scanReceived = new TaskCompletionSource<string>();
                var buffer = new StringBuilder();
                var bufferLock = new object();

                void OnDataReceived(object _, SerialDataReceivedEventArgs __)
                {
                    try
                    {
                        // DataReceived fires on a worker thread with whatever characters have
                        // arrived, so one scan may span several events; the buffer carries partial
                        // text between them.
                        var data = serialPort.ReadExisting();

                        lock (bufferLock)
                        {
                            foreach (var c in data)
                            {
                                // CR and LF both end a line, and an empty buffer is skipped, so
                                // "123\r\n" yields the single scan "123" instead of a scan plus an
                                // empty one.
                                if (c == '\r' || c == '\n')
                                {
                                    if (buffer.Length > 0)
                                    {
                                        scanReceived.TrySetResult(buffer.ToString());
                                        buffer.Clear();
                                        // Stops at the first finished line; characters after it in
                                        // the same chunk are not read, since only one scan is
                                        // awaited.
                                        return;
                                    }
                                }
                                else
                                {
                                    buffer.Append(c);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // A read failure completes the wait with null, so the caller does not sit
                        // out the full timeout.
                        scanReceived.TrySetResult(null);
                    }
                }

                serialPort.DataReceived += OnDataReceived;

                try
                {
                    serialPort.Open();
                    // Blocks the caller for at most the given duration and returns null on
                    // timeout. The using declaration closes the temporary port when the method
                    // exits.
                    return scanReceived.Task.Wait(scanWaitingDuration)
                        ? scanReceived.Task.Result
                        : null;
                }
                finally
                {
                    // Detaching in finally keeps the handler from running after the method
                    // returns, before the using disposes the port.
                    serialPort.DataReceived -= OnDataReceived;
                }
            }
            catch (Exception ex)
            {
                // Errors from creating or opening the port, or from the reuse path above, end here
                // and return null.
                _logger.WithoutSentry().Warning(ex, "Ошибка проверки сканера на порту [{port}]", portName);
                return null;
            }
        }

		/// <inheritdoc/>
		public void UpdateScannerSubscription(
            string portName,
            int bps = 115200,
            Parity parity = Parity.None,
            int dataBits = 8,
            StopBits stopBits = StopBits.One)
        {
            // A request for the port that is already open does nothing, so the timer and other
            // callers can call this repeatedly without reconnecting.
            if (_serialPort is { IsOpen: true } port && port.PortName.Equals(portName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The old subscription is disposed first, which closes its port, so a new connection
            // to the same port name can open it.
            _scannerSubscription?.Dispose();
            // Subscribing runs Connect's body right away and opens the port synchronously; an open
            // failure is reported through OnError, and no port is stored.
            _scannerSubscription = Connect(portName, bps, parity, dataBits, stopBits)
				.Subscribe(OnScan, OnError);
        }

		private void OnError(Exception ex)
		{
			// After an error this subscription delivers no more scans; the periodic check
			// reconnects once it finds no open port.
			_logger.Error(ex, "[{service}] Scanner subscription error", nameof(ComScannerService));
		}

		public void Dispose()
		{
			// Setting the flag under the check's lock means a tick already waiting on the lock
			// sees the flag and returns, and none runs after this block.
			lock (_connectionCheckLock)
			{
				_connectionCheckStopped = true;
				_connectionCheckSubscription.Dispose();
			}

			// Disposing the subscription closes its port. Completing the subject ends ScanReceived
			// for every subscriber, so a pending TestScanner wait gets null.
			_scannerSubscription?.Dispose();
            _scanReceived.OnCompleted();
            _scanReceived.Dispose();
		}

		/// <summary>
		/// Scans from whichever connection is current go through the one subject, so ScanReceived
		/// subscribers stay attached across reconnections.
		/// </summary>
		private void OnScan(string obj) => _scanReceived.OnNext(obj);

		private readonly Serilog.ILogger _logger;
		private readonly Func<YPayConfiguration> _configurationFactory;
		private readonly IDisposable _connectionCheckSubscription;
		private readonly object _connectionCheckLock = new object();
		/// <summary>
		/// Guarded by _connectionCheckLock; once true, CheckScannerConnection returns without doing
		/// anything.
		/// </summary>
		private bool _connectionCheckStopped;
		private IDisposable _scannerSubscription;
		/// <summary>
		/// Port of the current subscription, or null. Connect sets it after a successful open; the
		/// subscription's disposal or the check clears it when the port disappears.
		/// </summary>
		private SerialPort _serialPort;
        /// <summary>
        /// Subscribers receive only the scans that arrive after they subscribe.
        /// </summary>
        private readonly Subject<string> _scanReceived = new Subject<string>();

        private void CheckScannerConnection()
        {
            // The lock pairs with Dispose, so a check never runs once disposal has set the stop
            // flag.
            lock (_connectionCheckLock)
            {
				if (_connectionCheckStopped)
				{
					return;
				}

				try
				{
					// One snapshot of the system port names serves both the disappearance test and
					// the reconnect test.
					var currentPorts = SerialPort.GetPortNames();

					// The local copy keeps the checks below on one port object even if _serialPort
					// is replaced meanwhile.
					var sp = _serialPort;
					if (sp is not null)
					{
						// Порт пропал из системы (отключили кабель / ушло с USB/COM).
						if (Array.Exists(currentPorts, p => string.Equals(p, sp.PortName, StringComparison.OrdinalIgnoreCase)) is false)
						{
							_logger.Warning("[{service}] Scanner port [{port}] disappeared", nameof(ComScannerService), sp.PortName);

							try
							{
								// Это отключит обработчики, которые висят на DataReceived.
								_scannerSubscription?.Dispose();
							}
							finally
							{
								// The port is disposed even if the subscription's disposal throws;
								// that disposal may already have disposed it.
								try { sp.Dispose(); }
								finally
								{
									// Не затираем новую подписку, если ее успели создать параллельно.
									if (ReferenceEquals(_serialPort, sp))
									{
										_serialPort = null;
									}
								}
							}

							// Reconnection is left to a later tick, after the port shows up in the
							// list again.
							return;
						}

						// Порт есть и открыт - переподключение не требуется
						if (sp.IsOpen)
						{
							return;
						}
					}

					// Нет активного сканера - переподключаем к порту из конфигурации.
					var portName = _configurationFactory.Invoke()?.SerialPortName;
					// Reconnects only when the configured name is not blank and is currently
					// listed; otherwise the service stays disconnected until a later tick.
					if (!string.IsNullOrWhiteSpace(portName) && Array.Exists(currentPorts, p => string.Equals(p, portName, StringComparison.OrdinalIgnoreCase)))
					{
						UpdateScannerSubscription(portName);
					}
				}
				catch (Exception ex)
				{
					// Any failure is logged and the next tick tries again.
					_logger.WithoutSentry().Warning(ex, "[{service}] Scanner connection check failed", nameof(ComScannerService));
				}
			}
        }

        private IObservable<string> Connect(
            string portName,
            int bps = 115200,
            Parity parity = Parity.None,
            int dataBits = 8,
            StopBits stopBits = StopBits.One)
        {
            // Nothing is opened until someone subscribes; each subscription creates and owns its
            // own SerialPort.
            return Observable.Create<string>(observer =>
            {
                var serialPort = new SerialPort(portName, bps, parity, dataBits, stopBits);
                var buffer = new StringBuilder();
                var bufferLock = new object();

                SerialDataReceivedEventHandler dataReceivedHandler = (_, __) =>
                {
                    try
                    {
                        // Unlike TestScanner, every finished line in a chunk is collected:
                        // "A\r\nB\r\nC" yields A and B, and C waits in the buffer for its
                        // terminator.
                        var data = serialPort.ReadExisting();
                        var completedScans = new List<string>();

                        // Scans are emitted after the lock is released, so subscriber code never
                        // runs while the buffer is locked.
                        lock (bufferLock)
                        {
                            foreach (var c in data)
                            {
                                if (c == '\r' || c == '\n')
                                {
                                    if (buffer.Length > 0)
                                    {
                                        completedScans.Add(buffer.ToString());
                                        buffer.Clear();
                                    }
                                }
                                else
                                {
                                    buffer.Append(c);
                                }
                            }
                        }

                        foreach (var scan in completedScans)
                        {
                            _logger.Information("[{service}] Read scan: {data}", nameof(ComScannerService), scan);
                            observer.OnNext(scan);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "[{service}] Read data error: {error}", nameof(ComScannerService), ex.Message);
                        // OnError ends the sequence, and Rx then runs the disposal returned below,
                        // which closes the port and clears _serialPort.
                        observer.OnError(ex);
                    }
                };

                serialPort.DataReceived += dataReceivedHandler;

                try
                {
                    serialPort.Open();
                    // The port becomes the shared current port only after it has opened
                    // successfully.
                    _serialPort = serialPort;
                    _logger.Information("[{service}] Connect to [{port}] port is success", nameof(ComScannerService), portName);
                }
                catch (Exception ex)
                {
                    // A failed open is cleaned up here, because the empty disposable returned
                    // below does nothing when disposed.
                    serialPort.DataReceived -= dataReceivedHandler;
                    serialPort.Dispose();
                    _logger.Error(ex, "[{service}] Connect to [{port}] port is error", nameof(ComScannerService), portName);
                    observer.OnError(ex);
                    return Disposable.Empty;
                }

                // При отключении отписываем COM/ОС от обработчика и закрываем порт, чтобы не было ложных
                // срабатываний на события от устройства и гарантированного освобождения ресурсов.
                return Disposable.Create(() =>
                {
                    serialPort.DataReceived -= dataReceivedHandler;

                    if (serialPort.IsOpen)
                    {
                        serialPort.Close();
                        _logger.Information("[{service}] Close [{port}] port", nameof(ComScannerService), portName);
                    }

                    serialPort.Dispose();

                    // не затирать новую подписку, если параллельно переподключились
                    if (ReferenceEquals(_serialPort, serialPort))
                        _serialPort = null;
                });
            });
        }

        /// <inheritdoc/>
        public bool IsPortAvailable(string portName, int bps = 115200)
        {
            try
            {
				// A matching open port counts as available without being opened again, since this
				// service already holds it.
				if (_serialPort is { } port && !string.IsNullOrEmpty(port.PortName)
					&& port.PortName.Equals(portName, StringComparison.InvariantCultureIgnoreCase)
					&& port.IsOpen)
				{
					return true;
				}

				// Otherwise availability is tested by opening and closing a temporary port at the
				// given speed; any exception logs a warning and returns false.
				using var serialPort = new SerialPort(portName, bps);
                serialPort.Open();
                serialPort.Close();
                return true;
            }
            catch (Exception ex)
            {
                _logger.WithoutSentry().Warning(ex, "Не удалось открыть подключение к порту - [{0}]", portName);
            }

            return false;
        }
    }
}
