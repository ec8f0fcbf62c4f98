using System;
using System.Collections.Generic;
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
            // Without onError, command exceptions go to ReactiveUI's default exception handler.
            ApplyCommand.ThrownExceptions.Merge(CloseCommand.ThrownExceptions).Subscribe(onError);
        }
    }

    /// <summary>
    /// The type name serves as both the route segment and the title PlainView shows.
    /// </summary>
    public string UrlPathSegment => GetType().Name;
    public IScreen HostScreen { get; }
    public ReactiveCommand<Unit, Unit> ApplyCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    protected virtual void Apply() => Close();

    protected void Close()
    {
        // A stack of one screen or none leaves nothing to go back to, so the hosting window is
        // closed.
        if (HostScreen is AppRouterScreen screen && screen.Router.NavigationStack.Count <= 1)
        {
            screen.View.Close();
        }
        else
        {
            // Subscribe is needed, since the command's observable runs only when subscribed.
            HostScreen.Router.NavigateBack.Execute().Subscribe();
        }
    }
}

/// <summary>A screen where items are chosen: Apply hands the chosen items to onApply.</summary>
public abstract class ChoiceViewModel<TItem> : DialogViewModel
{
    private readonly Action<List<TItem>> _onApply;

    protected ChoiceViewModel(IScreen screen, Action<List<TItem>> onApply) : base(screen)
    {
        _onApply = onApply;
    }

    public List<TItem> Items { get; } = new();

    protected override void Apply()
    {
        // The chosen items are handed over before the screen leaves. The live list is passed, not
        // a copy.
        _onApply(Items);
        base.Apply();
    }
}
