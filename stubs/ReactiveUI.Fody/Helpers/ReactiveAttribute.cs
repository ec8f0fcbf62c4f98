// Stand-in for the ReactiveUI.Fody package (not served): the attribute its weaver (../ModuleWeaver.cs) acts on.
using System;

namespace ReactiveUI.Fody.Helpers;

/// <summary>The auto-property's setter raises the property's change through ReactiveUI (woven at build).</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ReactiveAttribute : Attribute
{
}
