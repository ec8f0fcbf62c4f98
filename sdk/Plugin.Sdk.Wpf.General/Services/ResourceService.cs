/*
 * Holds a two-brush light or dark theme. Load builds it from IsDarkTheme as read at that moment,
 * and SetTheme merges that same dictionary into each window's resources, so Load must run before
 * SetTheme.
 */
using System.Windows;
using System.Windows.Media;

namespace Plugin.Sdk.Wpf.Services;

/// <summary>The plug-in's light or dark theme: the brushes "Plugin.Background" and "Plugin.Foreground".</summary>
public abstract class ResourceService
{
    private ResourceDictionary _theme;

    protected abstract bool IsDarkTheme { get; }

    public void Load()
    {
        _theme = new ResourceDictionary
        {
            ["Plugin.Background"] = IsDarkTheme ? new SolidColorBrush(Color.FromRgb(0x26, 0x26, 0x26)) : Brushes.White,
            ["Plugin.Foreground"] = IsDarkTheme ? Brushes.WhiteSmoke : Brushes.Black
        };
    }

    public void SetTheme(ResourceDictionary resources)
    {
        resources.MergedDictionaries.Add(_theme);
    }
}
