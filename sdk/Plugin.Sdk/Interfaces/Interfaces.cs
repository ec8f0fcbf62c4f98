using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api.Data.Orders;

namespace Plugin.Sdk.Interfaces;

/// <summary>Marks a handler of the host's events; a handler is disposable and unsubscribes when disposed.</summary>
public interface IEventsHandler
{
}

/// <summary>The order's external data, as string values by key.</summary>
public interface IExternalDataService
{
    string TryGetOrderExternalData(string key, IOrder order);

    /// <summary>Sets the value; an empty value removes the key.</summary>
    void SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions options = null);
}

/// <summary>The plug-in's constants that the SDK reads at start.</summary>
public interface IGeneralConstantsService
{
    string IikoUserPin { get; }
    string ComponentKey { get; }
    string ComponentToken { get; }

    /// <summary>Seconds between two reads of the remote configuration.</summary>
    int ConectionInterval { get; }
}
