using System;

namespace Plugin.Sdk.Attributes;

/// <summary>A class with this attribute is created when the plug-in starts, not when it is first asked for.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class PrecreationAttribute : Attribute
{
}
