using System;
using System.Reactive;
using System.Reactive.Linq;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.App.Wpf.ViewModels;

/// <summary>
/// A screen the plug-in routes to: Apply and Close leave it (closing its window when it is the first screen there);
/// an error of either goes to onError, where one is handed.
/// </summary>
public abstract class DialogViewModel : ReactiveObject, IRoutableViewModel
{
    protected DialogViewModel(IScreen screen, Action<Exception> onError = null)
    {
        HostScreen = screen;
        ApplyCommand = ReactiveCommand.Create(Apply);
        CloseCommand = ReactiveCommand.Create(Close);
        if (onError != null)
        {
            ApplyCommand.ThrownExceptions.Merge(CloseCommand.ThrownExceptions).Subscribe(onError);
        }
    }

    public string UrlPathSegment => GetType().Name;
    public IScreen HostScreen { get; }
    public ReactiveCommand<Unit, Unit> ApplyCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    protected virtual void Apply() => Close();

    protected void Close()
    {
        if (HostScreen is AppRouterScreen screen && screen.Router.NavigationStack.Count <= 1)
        {
            screen.View.Close();
        }
        else
        {
            HostScreen.Router.NavigateBack.Execute().Subscribe();
        }
    }
}
