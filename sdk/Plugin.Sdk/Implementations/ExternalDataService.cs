/*
 * Reads and writes an order's string external data through the host operation service, with an
 * optional in-memory copy and a deferred switch from public to private. SetOrderExternalData keeps
 * the memory cache in step with each write and notes keys that must later become private.
 * TryGetOrderExternalData reads memory first, then the host. On the first read of a noted key
 * after the order closes, it writes the value back as private. Both maps are concurrent and keyed
 * by order id and key.
 */
using System;
using System.Collections.Concurrent;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Plugin.Sdk.Implementations;

/// <summary>Order external data kept by the host, honouring the cache options a caller sets.</summary>
public sealed class ExternalDataService : IExternalDataService
{
    private readonly IOperationService _operationService;
    private readonly ICredentials _credentials;
    private readonly ConcurrentDictionary<(Guid OrderId, string Key), string> _ram = new();
    /// <summary>
    /// Public keys that must turn private once the order closes. An entry is removed when the
    /// switch is made, so each note triggers the switch at most once.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid OrderId, string Key), bool> _privateWhenClosed = new();

    public ExternalDataService(IOperationService operationService, ICredentials credentials)
    {
        _operationService = operationService;
        _credentials = credentials;
    }

    public string TryGetOrderExternalData(string key, IOrder order)
    {
        // A cached value takes precedence over the host's. A cached null, stored by an InRam write
        // of null, still counts as a hit and returns null without asking the host.
        var value = _ram.TryGetValue((order.Id, key), out var cached) ? cached : _operationService.TryGetOrderExternalDataByKey(order, key);
        // The switch waits for a read after the order closes. If the value read is null, the entry
        // stays for a later read.
        if (order.Status == OrderStatus.Closed && value != null && _privateWhenClosed.TryRemove((order.Id, key), out _))
        {
            _operationService.AddOrderExternalData(key, value, false, order, _credentials);
        }

        return value;
    }

    public void SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions options = null)
    {
        var operationService = options?.OperationService ?? _operationService;
        if (options?.CacheType == CacheType.InRam)
        {
            _ram[(order.Id, key)] = value;
        }
        else
        {
            // Dropping any cached copy on a non-cached write stops a later read from returning a
            // stale value.
            _ram.TryRemove((order.Id, key), out _);
        }

        // The note is only ever added here, never cleared, so a later write without these options
        // is still made private on close.
        if (options is { IsPublic: true, SwitchPublicToPrivateWhenOrderClosed: true })
        {
            _privateWhenClosed[(order.Id, key)] = true;
        }

        // Null or empty deletes the key on the host, even when InRam keeps the empty value in
        // memory.
        if (string.IsNullOrEmpty(value))
        {
            operationService.DeleteOrderExternalData(key, order, _credentials);
        }
        else
        {
            operationService.AddOrderExternalData(key, value, options?.IsPublic ?? false, order, _credentials);
        }
    }
}
