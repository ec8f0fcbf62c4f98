/*
 * Downloads a sound file from an HTTP or HTTPS link into a per-link cache folder under the plugin
 * data storage directory, then plays it with WPF MediaPlayer. PlaySound and DownloadSound both go
 * through ExecuteSound, which serializes calls with one semaphore so that only one download or
 * playback runs at a time. A play request first tries the cached file and downloads only if that
 * file is missing or fails to play; DownloadSound always downloads. Playback runs on a new STA
 * thread with its own dispatcher loop, and its outcome comes back through a TaskCompletionSource.
 * Failures are logged and passed to the caller's onError as text, and the methods return false
 * instead of throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.Services;

public class SoundService: ISoundService, IDisposable
{
    private readonly IPluginIntegrationService _pluginIntegrationService;
    private readonly ILogger _logger;
    /// <summary>
    /// One client serves every download; a request that runs past 30 seconds throws, and
    /// ExecuteSound reports that as a download failure.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Count of 1 lets only one ExecuteSound body run at a time, so two calls cannot write the same
    /// cache file or overlap playback.
    /// </summary>
    private readonly SemaphoreSlim _soundLock = new(1, 1);

    public SoundService(
        IPluginIntegrationService pluginIntegrationService,
        ILogger logger)
    {
        _pluginIntegrationService = pluginIntegrationService;
        _logger = logger;
    }

    /// <summary>
    /// With forceDownload true the cached file is ignored and the sound is fetched again before
    /// playing.
    /// </summary>
    public Task<bool> PlaySound(string url, Action<string> onError, bool forceDownload = false)
    {
        return ExecuteSound(url, onError, forceDownload, play: true);
    }

    public Task<bool> DownloadSound(string url, Action<string> onError)
    {
        return ExecuteSound(url, onError, forceDownload: true, play: false);
    }

    private async Task<bool> ExecuteSound(string url, Action<string> onError, bool forceDownload, bool play)
    {
        // A null or blank link counts as success with nothing done, and it returns before the lock
        // is taken.
        if(string.IsNullOrWhiteSpace(url))
        {
            return true;
        }

        await _soundLock.WaitAsync().ConfigureAwait(false);
        // This is the message reported on failure. It stays the download message until the
        // download completes, so errors from parsing the link, building the path and downloading
        // are all reported under it.
        var stage = "Не удалось скачать звук";

        try
        {
            var uri = GetSoundUri(url);
            var path = GetSoundPath(uri);

            // The cache shortcut applies only to a plain play. If the cached file cannot be
            // played, control falls through to download it again and overwrite it.
            if(!forceDownload && play && await TryPlayLocalFile(path).ConfigureAwait(false))
            {
                return true;
            }

            await DownloadFile(uri, path).ConfigureAwait(false);

            if(play)
            {
                stage = "Не удалось воспроизвести звук";
                await PlayFile(path).ConfigureAwait(false);
            }

            return true;
        }
        catch(Exception ex)
        {
            ReportError(stage, ex, onError);
            return false;
        }
        finally
        {
            // Released in finally so that a failed call does not block every later call.
            _soundLock.Release();
        }
    }

    private Uri GetSoundUri(string url)
    {
        // A relative or malformed link makes the Uri constructor throw, which ExecuteSound catches
        // and reports.
        var uri = new Uri(url.Trim(), UriKind.Absolute);

        if(uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("Укажите HTTP или HTTPS ссылку на звуковой файл.");
        }

        return uri;
    }

    private string GetSoundPath(Uri uri)
    {
        var fileName = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));

        if(string.IsNullOrWhiteSpace(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException("В ссылке отсутствует корректное имя файла.");
        }

        using var sha = SHA256.Create();
        // Hashing the whole absolute URI, query included, gives 64 hex characters. The same link
        // always maps to the same folder, and different links that share a file name do not
        // collide.
        var hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(uri.AbsoluteUri))).Replace("-", "");
        var directory = Path.Combine(_pluginIntegrationService.GetDataStorageDirectoryPath(), "Sounds", hash);

        return Path.Combine(directory, fileName);
    }

    private async Task<bool> TryPlayLocalFile(string path)
    {
        // A missing file returns false so that the caller downloads it.
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            await PlayFile(path).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            // The playback error is only logged here; returning false makes ExecuteSound download
            // the file again.
            _logger.Warning(ex, "Не удалось воспроизвести файл {Path}, повторно скачиваем звук", path);
            return false;
        }
    }

    private async Task DownloadFile(Uri uri, string path)
    {
        var data = await _httpClient.GetByteArrayAsync(uri).ConfigureAwait(false);

        // An empty response is rejected so that an empty file never enters the cache.
        if(data.Length == 0)
        {
            throw new IOException("Сервер вернул пустой файл.");
        }

        await SaveFile(path, data).ConfigureAwait(false);
        _logger.Information("Звуковой файл сохранен в {Path}", path);
    }

    private async Task SaveFile(string path, byte[] data)
    {
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // The data is written to a uniquely named file in the same folder and then swapped in, so
        // the target path never holds a half-written file.
        var temporaryPath = Path.Combine(directory, Guid.NewGuid() + ".tmp");

        try
        {
            using(var file = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                await file.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
            }

            if(File.Exists(path))
            {
                // With a null backup name, File.Replace overwrites the existing cached file
                // without keeping a copy.
                File.Replace(temporaryPath, path, null);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }
        finally
        {
            // After a successful move or replace the temporary file no longer exists; this only
            // removes leftovers from a failed write or swap.
            if(File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private void ReportError(string message, Exception exception, Action<string> onError)
    {
        // The warning is logged before the callback runs. An exception thrown by the callback is
        // caught below, so reporting cannot throw out of ExecuteSound's catch block.
        _logger.Warning(exception, "{Message}", message);

        try
        {
            onError?.Invoke(message + ": " + exception.Message);
        }
        catch (Exception reportException)
        {
            _logger.Warning(reportException, "Не удалось показать ошибку воспроизведения звука");
        }
    }

    private async Task PlayFile(string path)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running on the playback
        // thread while RunPlayback completes the task inside its finally block.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() => RunPlayback(path, completion))
        {
            IsBackground = true,
            Name = "YandexPay sound"
        };

        // MediaPlayer and the dispatcher loop need an STA thread, and the apartment state must be
        // set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Waits until RunPlayback's finally block sets a result or an exception. An exception is
        // rethrown here to ExecuteSound or TryPlayLocalFile.
        await completion.Task.ConfigureAwait(false);
        _logger.Information("Воспроизведен звук из файла {Path}", path);
    }

    private void RunPlayback(string path, TaskCompletionSource<bool> completion)
    {
        MediaPlayer player = null;
        DispatcherTimer timer = null;
        Exception error = null;
        // Creates the dispatcher for this new thread, and the player and timer events are raised
        // on it. Shutting it down is the only way Dispatcher.Run below returns.
        var dispatcher = Dispatcher.CurrentDispatcher;

        try
        {
            player = new MediaPlayer();
            // The first 8-second interval limits how long opening the media may take; if
            // MediaOpened never fires, Tick records a timeout and stops the loop.
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            timer.Tick += (_, _) =>
            {
                error = new TimeoutException("Превышено время ожидания воспроизведения.");
                dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
            };
            player.MediaOpened += (_, _) => StartPlayback(player, timer);
            player.MediaEnded += (_, _) => dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
            player.MediaFailed += (_, args) =>
            {
                error = args.ErrorException;
                dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
            };
            player.Open(new Uri(path, UriKind.Absolute));
            timer.Start();
            Dispatcher.Run();
        }
        catch (Exception ex)
        {
            error = ex;
        }
        finally
        {
            // Runs on every exit. Because of ??=, an error from Close is kept only when no earlier
            // error was recorded.
            timer?.Stop();

            try
            {
                player?.Close();
            }
            catch (Exception closeException)
            {
                error ??= closeException;
            }

            if(error is null)
            {
                completion.TrySetResult(true);
            }
            else
            {
                completion.TrySetException(error);
            }
        }
    }

    private void StartPlayback(MediaPlayer player, DispatcherTimer timer)
    {
        timer.Stop();
        // Once the media is open, the limit becomes its length plus 10 seconds, or 15 seconds when
        // the length is unknown. For example, a 3-second clip gets 13 seconds, so Tick fires only
        // if MediaEnded never arrives.
        timer.Interval = player.NaturalDuration.HasTimeSpan
            ? player.NaturalDuration.TimeSpan + TimeSpan.FromSeconds(10)
            : TimeSpan.FromSeconds(15);
        timer.Start();
        player.Play();
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
