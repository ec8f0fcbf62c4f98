using System.Windows;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.ViewModels;

/// <summary>The screen of a dialog: its window and the router whose current view model the window shows.</summary>
public class AppRouterScreen : ReactiveObject, IScreen
{
    public AppRouterScreen(Window view)
    {
        View = view;
    }

    public RoutingState Router { get; } = new();

    public Window View { get; }
}
