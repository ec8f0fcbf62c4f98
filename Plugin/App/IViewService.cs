using YandexPay.Sdk.Models;

namespace Plugin.App;

/// <summary>
/// Callers treat a null result as nothing to save. The argument is optional and defaults to null.
/// </summary>
public interface IViewService
{
    /// <summary>The scanner settings dialog; the configuration saved there, or null.</summary>
    YPayConfiguration ShowScannerConfiguration(YPayConfiguration configuration = default);
}
