using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;

namespace Plugin.Globals;

/// <summary>The plug-in's services for the extensions that are called without them; set when the plug-in starts.</summary>
public static class PluginGlobals
{
    /// <summary>
    /// These stay null until the plug-in's start sets them; readers get whatever was last assigned.
    /// </summary>
    public static IOperationService OperationService { get; set; }
    public static IExternalDataService ExternalDataService { get; set; }
    public static ICredentials Credentials { get; set; }
}
