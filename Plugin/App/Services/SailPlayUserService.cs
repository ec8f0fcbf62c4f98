/*
 * Looks up, registers and reads tags of SailPlay guests through SailPlayClient. Lookups by card
 * and by phone both go through WithRetries; tags of a category are cached in the app cache for an
 * hour.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Clients.SailPlay;
using Clients.SailPlay.Models;
using LazyCache;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Polly;

namespace Plugin.App.Services;

public sealed class SailPlayUserService : ISailPlayUserService
{
    private readonly SailPlayClient _client;
    private readonly IAppCache _appCache;
    private readonly ILogger _logger;

    public SailPlayUserService(SailPlayClient client, IAppCache appCache, ILogger logger)
    {
        _client = client;
        _appCache = appCache;
        _logger = logger;
    }

    /// <summary>
    /// The card is sent with a null phone; GetUserDataByPhone below does the reverse.
    /// </summary>
    public UserData GetUserData(string card, int timeoutSeconds = 30, int retryCount = 2) =>
        WithRetries(retryCount, () => _client.GetUserInfo(null, card, timeoutSeconds));

    public UserData GetUserDataByPhone(string phone, int timeoutSeconds = 30, int retryCount = 2) =>
        WithRetries(retryCount, () => _client.GetUserInfo(phone, null, timeoutSeconds));

    public UserData CreateGuest(string phone, string card, RegistrationType registrationType)
    {
        _logger.Information("Регистрация гостя SailPlay: телефон {Phone}, карта {Card}", phone, card);
        return _client.AddUser(phone, card, registrationType);
    }

    public IReadOnlyList<TagItem> GetCategoryTags(TagCategoryName categoryName, bool forceUpdate = false)
    {
        // One cache entry per category, such as "SailPlayTags.Visible"; forceUpdate removes it so
        // GetOrAdd fetches the tags again.
        var key = "SailPlayTags." + categoryName;
        if (forceUpdate)
        {
            _appCache.Remove(key);
        }

        return _appCache.GetOrAdd(key, () => _client.GetTags(categoryName).Tags, DateTimeOffset.Now.AddHours(1));
    }

    /// <summary>
    /// Only HttpRequestException and OperationCanceledException are retried: with retryCount 2 the
    /// request runs up to three times, each failure before a retry is logged with its attempt
    /// number 1 or 2, and a third failure reaches the caller.
    /// </summary>
    private UserData WithRetries(int retryCount, Func<UserData> request) =>
        Policy.Handle<HttpRequestException>().Or<OperationCanceledException>()
            .Retry(retryCount, (e, attempt) => _logger.Warning(e, "Запрос гостя в SailPlay, попытка {Attempt} не удалась", attempt))
            .Execute(request);
}
