using Resto.Front.Api;

namespace Plugin.Sdk.Models.CacheOptions;

public enum CacheType
{
    None,

    /// <summary>The value is also kept in memory and read from there.</summary>
    InRam
}

public class ExternalDataCacheOptions
{
    public CacheType CacheType { get; set; }

    /// <summary>The value is visible to other plug-ins.</summary>
    public bool IsPublic { get; set; }

    /// <summary>A public value becomes private once the order is closed.</summary>
    public bool SwitchPublicToPrivateWhenOrderClosed { get; set; }

    /// <summary>The operation service to write with (the one a host call hands in), instead of the plug-in's own.</summary>
    public IOperationService OperationService { get; set; }
}
