/*
 * Shows view models in modal WPF windows and moves routers to them, resolving both view models and
 * views from the Autofac scope. Every window-creating call is marshalled onto one shared
 * dispatcher: the process's existing WPF application, or one started lazily on an STA thread.
 * ShowDialog wraps a new window in an AppRouterScreen and subscribes so that each non-null view
 * model the router reaches becomes the window's content through its IViewFor. It then navigates
 * and blocks in ShowDialog. On the first window, each service instance looks up the theme once and
 * places it in Splat's locator, where CreateWindow reads it.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autofac;
using Autofac.Core;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Resto.Front.Api.UI;
using Splat;

namespace Plugin.Sdk.Wpf.Services;

/// <summary>Dialogs in WPF windows on the plug-in's UI thread; a view is the plug-in's IViewFor of the view model.</summary>
public sealed class DialogService : IDialogService
{
    /// <summary>
    /// The host calls the plug-in on threads that are not STA, so the first dialog starts one STA thread with a WPF
    /// application, unless the process has one: its dispatcher runs every dialog of the plug-in from then on.
    /// </summary>
    private static readonly Lazy<Dispatcher> UiDispatcher = new(() =>
    {
        if (Application.Current is { } current)
        {
            return current.Dispatcher;
        }

        // The new thread hands its dispatcher back through this source. The Result call below
        // blocks the first caller until that thread has created its Application.
        var started = new TaskCompletionSource<Dispatcher>();
        var thread = new Thread(() =>
        {
            // OnExplicitShutdown keeps the message loop alive after the last dialog closes, so
            // later dialogs reuse this dispatcher.
            var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            started.SetResult(application.Dispatcher);
            application.Run();
        }) { IsBackground = true, Name = "Plugin UI" };
        // WPF objects need an STA thread, and the apartment state must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return started.Task.Result;
    });

    private readonly ILifetimeScope _scope;
    private bool _resourcesRegistered;

    public DialogService(ILifetimeScope scope)
    {
        _scope = scope;
    }

    public void ShowDialog<TViewModel>(ProcessAttachingType attachingType, IViewManager viewManager, params Parameter[] parameters)
        where TViewModel : IRoutableViewModel => OnUiThread(() =>
    {
        var window = CreateWindow();
        var screen = new AppRouterScreen(window);
        screen.Router.CurrentViewModel.Where(x => x != null).Subscribe(x => window.Content = CreateView(x));
        Navigate<TViewModel>(screen, parameters);
        window.ShowDialog();
    });

    public TViewModel Navigate<TViewModel>(IScreen screen, params Parameter[] parameters) where TViewModel : IRoutableViewModel
    {
        // The screen is appended as a typed IScreen parameter, so a view model constructor asking
        // for IScreen receives this screen alongside the caller's parameters.
        var viewModel = _scope.Resolve<TViewModel>(parameters.Append(new TypedParameter(typeof(IScreen), screen)));
        screen.Router.Navigate.Execute(viewModel).Subscribe();
        return viewModel;
    }

    public TViewModel Navigate<TViewModel>(RoutingState router, params Parameter[] parameters) where TViewModel : IRoutableViewModel
    {
        // Unlike the overload above, no IScreen parameter is added; the view model gets only the
        // caller's parameters.
        var viewModel = _scope.Resolve<TViewModel>(parameters);
        router.Navigate.Execute(viewModel).Subscribe();
        return viewModel;
    }

    public void ShowNotification(string title, string text, string buttonText) => OnUiThread(() =>
    {
        var window = CreateWindow();
        var button = new Button { Content = buttonText, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(24, 8, 24, 8) };
        button.Click += (_, _) => window.Close();
        window.Title = title;
        window.Content = new StackPanel { Margin = new Thickness(16), Children = { new TextBlock { Text = text, Margin = new Thickness(0, 0, 0, 16) }, button } };
        window.ShowDialog();
    });

    private object CreateView(IRoutableViewModel viewModel)
    {
        // The view is looked up by the view model's runtime type. Resolution fails when no
        // IViewFor of that exact type is registered.
        var view = (IViewFor)_scope.Resolve(typeof(IViewFor<>).MakeGenericType(viewModel.GetType()));
        view.ViewModel = viewModel;
        return view;
    }

    private Window CreateWindow()
    {
        RegisterResources();
        var window = new Window { SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = true };
        Locator.Current.GetService<ResourceService>()?.SetTheme(window.Resources);
        window.SetResourceReference(Control.BackgroundProperty, "Plugin.Background");
        window.SetResourceReference(Control.ForegroundProperty, "Plugin.Foreground");
        return window;
    }

    /// <summary>Makes the plug-in's theme reachable through Splat's locator, where the views look for it.</summary>
    private void RegisterResources()
    {
        // The flag is set before the lookup, so a scope with no ResourceService subclass is
        // searched only once.
        if (_resourcesRegistered)
        {
            return;
        }

        _resourcesRegistered = true;
        var type = _scope.ComponentRegistry.Registrations.Select(x => x.Activator.LimitType).FirstOrDefault(typeof(ResourceService).IsAssignableFrom);
        if (type != null)
        {
            Locator.CurrentMutable.RegisterConstant(_scope.Resolve(type), typeof(ResourceService));
        }
    }

    private static void OnUiThread(Action action)
    {
        var dispatcher = UiDispatcher.Value;
        // Invoke blocks the calling thread until the action returns, which includes the whole
        // modal ShowDialog.
        if (!dispatcher.CheckAccess())
        {
            dispatcher.Invoke(action);
        }
        else
        {
            action();
        }
    }
}
