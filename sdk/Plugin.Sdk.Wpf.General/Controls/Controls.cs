/*
 * Defines a three-state status enum, an empty TextBox subclass, and a text block whose foreground
 * colour is set by a callback each time its State dependency property changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Plugin.Sdk.Wpf.Controls;

public enum StatusPanelState
{
    None,
    Success,
    Fail
}

/// <summary>A text input for the touch screen.</summary>
public class TouchInputWithDescription : TextBox
{
}

/// <summary>A status line whose colour follows its state.</summary>
public class StatusPanel : TextBlock
{
    /// <summary>
    /// The callback runs only on a change, so a panel left at the default None keeps its inherited
    /// foreground rather than gray; Success gives green, Fail gives red, anything else gray.
    /// </summary>
    public static readonly DependencyProperty StateProperty = DependencyProperty.Register(nameof(State), typeof(StatusPanelState),
        typeof(StatusPanel), new PropertyMetadata(StatusPanelState.None, (d, e) => ((StatusPanel)d).Foreground = (StatusPanelState)e.NewValue switch
        {
            StatusPanelState.Success => Brushes.Green,
            StatusPanelState.Fail => Brushes.Red,
            _ => Brushes.Gray
        }));

    public StatusPanelState State
    {
        get => (StatusPanelState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }
}
