using Autofac.Core;
using Plugin.Sdk.Wpf.Enums;
using ReactiveUI;
using Resto.Front.Api.UI;

namespace Plugin.Sdk.Wpf.Interfaces;

/// <summary>Shows view models in windows and navigates routers to them; the view model gets the parameters handed.</summary>
public interface IDialogService
{
    void ShowDialog<TViewModel>(ProcessAttachingType attachingType, IViewManager viewManager, params Parameter[] parameters)
        where TViewModel : IRoutableViewModel;

    TViewModel Navigate<TViewModel>(IScreen screen, params Parameter[] parameters) where TViewModel : IRoutableViewModel;

    TViewModel Navigate<TViewModel>(RoutingState router, params Parameter[] parameters) where TViewModel : IRoutableViewModel;

    void ShowNotification(string title, string text, string buttonText);
}
