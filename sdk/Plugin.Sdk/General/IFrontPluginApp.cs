using System;

namespace Plugin.Sdk.General.Interfaces;

/// <summary>The plug-in's own application class: started by the entry point once every service is built.</summary>
public interface IFrontPluginApp : IDisposable
{
    void Start();
}
