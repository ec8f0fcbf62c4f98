// Stand-in for the ReactiveUI.WPF package (not served). ReactiveUI's core looks for the type ReactiveUI.Wpf.Registrations
// in an assembly named ReactiveUI.Wpf and lets it register the WPF platform: view activation on Loaded/Unloaded,
// observation of dependency properties for Bind/WhenAnyValue, and the dispatcher as the main-thread scheduler.
using System;
using System.ComponentModel;
using Expression = System.Linq.Expressions.Expression;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace ReactiveUI.Wpf;

public class Registrations : IWantsToRegisterStuff
{
    public void Register(Action<Func<object>, Type> registerFunction)
    {
        // Only these two services are registered here; ReactiveUI.WPF also registers binding
        // converters and its AutoDataTemplateBindingHook.
        registerFunction(() => new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));
        registerFunction(() => new DependencyObjectObservableForProperty(), typeof(ICreatesObservableForProperty));
        // The dispatcher is fixed at registration here, whereas ReactiveUI.WPF uses a
        // WaitForDispatcherScheduler over DispatcherScheduler.Current.
        RxApp.MainThreadScheduler = new DispatcherScheduler(Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher);
    }
}

/// <summary>A view is active while it is loaded.</summary>
public class ActivationForViewFetcher : IActivationForViewFetcher
{
    public int GetAffinityForView(Type view) => typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;

    public IObservable<bool> GetActivationForView(IActivatableView view)
    {
        if (view is not FrameworkElement element)
        {
            return Observable.Empty<bool>();
        }

        var loaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(x => element.Loaded += x, x => element.Loaded -= x).Select(_ => true);
        var unloaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(x => element.Unloaded += x, x => element.Unloaded -= x).Select(_ => false);
        return loaded.Merge(unloaded).StartWith(element.IsLoaded).DistinctUntilChanged();
    }
}

/// <summary>Changes of a dependency property, for the properties of WPF controls.</summary>
public class DependencyObjectObservableForProperty : ICreatesObservableForProperty
{
    public int GetAffinityForObject(Type type, string propertyName, bool beforeChanged = false) =>
        !beforeChanged && GetProperty(type, propertyName) != null ? 4 : 0;

    public IObservable<IObservedChange<object, object?>> GetNotificationForProperty(object sender, Expression expression, string propertyName,
        bool beforeChanged = false, bool suppressWarnings = false)
    {
        var descriptor = DependencyPropertyDescriptor.FromProperty(GetProperty(sender.GetType(), propertyName), sender.GetType());
        return Observable.Create<IObservedChange<object, object?>>(observer =>
        {
            EventHandler changed = (_, _) => observer.OnNext(new ObservedChange<object, object?>(sender, expression, default));
            descriptor.AddValueChanged(sender, changed);
            return () => descriptor.RemoveValueChanged(sender, changed);
        });
    }

    private static DependencyProperty GetProperty(Type type, string propertyName) =>
        typeof(DependencyObject).IsAssignableFrom(type)
            ? type.GetField(propertyName + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) as DependencyProperty
            : null;
}
