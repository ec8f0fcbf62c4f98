/*
 * Opens the plugin's WPF screens through IDialogService, either as a modal dialog with ShowDialog
 * or by navigation on a ReactiveUI screen or routing state with Navigate. Inputs travel as Autofac
 * NamedParameters, whose names must match the view model constructor parameters. Dialogs that
 * return something hand the view model a local callback that stores the value, which is read after
 * ShowDialog returns. Errors reported through such a callback are rethrown to the caller once the
 * dialog closes. The ShowOrNavigate methods open a dialog when no screen is given and navigate
 * otherwise.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Plugin.App.Enums;
using Plugin.App.Models;
using Plugin.App.Wpf.Models;
using Plugin.App.Models.SailPlay;
using Plugin.App.Wpf.ViewModels;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.Sdk.Wpf.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using YandexPay.Sdk.Models;
using YandexPay.Sdk.Wpf.ViewModels;

namespace Plugin.App.Services;

public class ViewService : IViewService
{
    private readonly IDialogService _dialogService;

    public ViewService(IDialogService dialogService)
    {
        _dialogService = dialogService;
    }

    /// <summary>
    /// The given configuration goes to the dialog as its starting value. The result is whatever
    /// configurationHandle last received, or null if it was never called.
    /// </summary>
    public YPayConfiguration ShowScannerConfiguration(
        YPayConfiguration configuration = default)
    {
        Exception exception = null;

        void OnError(Exception ex)
        {
            exception = ex;
        }

        YPayConfiguration config = null;

        void OnConfigurationHandle(YPayConfiguration conf)
        {
            config = conf;
        }

        _dialogService.ShowDialog<ScannerConfigurationViewModel>(
            Sdk.Wpf.Enums.ProcessAttachingType.None,
            null,
            new NamedParameter("onError", (Action<Exception>)OnError),
            new NamedParameter("configurationHandle", (Action<YPayConfiguration>)OnConfigurationHandle),
            new NamedParameter("configuration", configuration));

        // If the dialog reported an error, that exception is thrown instead of returning a
        // configuration; "throw exception" restarts its stack trace here.
        return exception is not null ? throw exception : config;
    }

    public void ShowOrNavigateToLoyalty(
        IScreen screen,
        IOrder order,
        IViewManager viewManager,
        IOperationService operationService,
        WindowOptions windowOptions = default)
    {
        // A null screen means there is no navigation host, so a modal dialog opens instead; the
        // navigation result is discarded.
        if (screen is null)
        {
            ShowLoyaltyDialog(viewManager, operationService, order, windowOptions);
        }
        else
        {
            NavigateToLoyalty(screen, viewManager, operationService, order, windowOptions);
        }
    }

    /// <summary>
    /// Same choice as ShowOrNavigateToLoyalty, applied to the anonymous promocode view.
    /// </summary>
    public void ShowOrNavigateToAnonymousPromocode(
        IScreen screen,
        IOrder order,
        IViewManager viewManager,
        IOperationService operationService,
        WindowOptions windowOptions = default)
    {
        if (screen is null)
        {
            ShowAnonymousPromocode(viewManager, operationService, order, windowOptions);
        }
        else
        {
            NavigateToAnonymousPromocode(screen, viewManager, operationService, order, windowOptions);
        }
    }

    /// <summary>
    /// The view model receives the product item and its modifier groups under the names
    /// "productItem" and "modifiers".
    /// </summary>
    public IRoutableViewModel NavigateToModifyChangeDialog(
        IScreen screen,
        AddProductItem productItem,
        IReadOnlyList<IGroupModifier> modifiers)
    {
        var parameters = new NamedParameter[]
        {
            new("productItem", productItem),
            new("modifiers", modifiers)
        };

        return _dialogService.Navigate<ModifyChangeViewModel>(screen, parameters);
    }

    /// <summary>
    /// Returns the list from the last onApply call, or null if the dialog closed without one, so
    /// callers must treat null as "nothing applied".
    /// </summary>
    public List<PromocodeModel> ShowPromocodesEditDialog(
        IViewManager viewManager,
        IOrder order,
        string phone = null)
    {
        List<PromocodeModel> applied = null;

        void OnApply(List<PromocodeModel> apply)
        {
            applied = apply;
        }

        _dialogService.ShowDialog<PromocodeEditViewModel>(
            Sdk.Wpf.Enums.ProcessAttachingType.None,
            null,
            new NamedParameter("viewManager", viewManager),
            new NamedParameter("order", order),
            new NamedParameter("phone", phone),
            new NamedParameter("onApply", (Action<List<PromocodeModel>>)OnApply));

        return applied;
    }

    /// <summary>
    /// Works the same way as ShowPromocodesEditDialog but for tags. It passes phone and card, and
    /// returns null when onApply was never called.
    /// </summary>
    public List<TagModel> ShowTagsEditDialog(
        IViewManager viewManager,
        string phone,
        string card)
    {
        List<TagModel> applied = null;

        void OnApply(List<TagModel> apply)
        {
            applied = apply;
        }

        _dialogService.ShowDialog<TagsEditViewModel>(
            Sdk.Wpf.Enums.ProcessAttachingType.None,
            null,
            new NamedParameter("viewManager", viewManager),
            new NamedParameter("phone", phone),
            new NamedParameter("card", card),
            new NamedParameter("onApply", (Action<List<TagModel>>)OnApply));

        return applied;
    }

    /// <summary>
    /// A null onError is replaced with a no-op, so the view model always receives a callback.
    /// </summary>
    public IRoutableViewModel NavigateToActionChoiceDialog(
        IScreen screen,
        IViewManager viewManager,
        IOperationService operationService,
        IOrder order,
        Action<Exception> onError = null)
    {
        return _dialogService.Navigate<ActionChoiceViewModel>(screen,
            new NamedParameter("viewManager", viewManager),
            new NamedParameter("operationService", operationService),
            new NamedParameter("order", order),
            new NamedParameter("onError", onError ?? new Action<Exception>(_ => { })));
    }

    /// <summary>
    /// Errors are collected while the dialog is open and the last one is rethrown after it closes,
    /// so the caller sees dialog failures as exceptions.
    /// </summary>
    public void ShowActionChoiceDialog(
        IViewManager viewManager,
        IOperationService operationService,
        IOrder order)
    {
        Exception exception = null;

        void OnError(Exception ex)
        {
            exception = ex;
        }

        _dialogService.ShowDialog<ActionChoiceViewModel>(Sdk.Wpf.Enums.ProcessAttachingType.None,
            null,
            new NamedParameter("viewManager", viewManager),
            new NamedParameter("operationService", operationService),
            new NamedParameter("order", order),
            new NamedParameter("onError", (Action<Exception>)OnError));

        if (exception is not null)
        {
            throw exception;
        }
    }

    /// <summary>
    /// Opens the loyalty view modally, forwarding windowOptions even when it is the default.
    /// </summary>
    public void ShowLoyaltyDialog(
        IViewManager viewManager,
        IOperationService operationService,
        IOrder order,
        WindowOptions windowOptions = default)
    {
        _dialogService.ShowDialog<LoyaltyViewModel>(Sdk.Wpf.Enums.ProcessAttachingType.None,
            null,
            new NamedParameter("viewManager", viewManager),
            new NamedParameter("operationService", operationService),
            new NamedParameter("order", order),
            new NamedParameter("windowOptions", windowOptions));
    }

    /// <summary>
    /// Unlike NavigateToActionChoiceDialog, onError is forwarded as given, including null.
    /// </summary>
    public IRoutableViewModel NavigateToGuestCheckin(
        IScreen screen,
        IViewManager viewManager,
        IOperationService operationService,
        IOrder order,
        Action<Exception> onError)
    {
        return _dialogService.Navigate<GuestCheckinViewModel>(screen,
            new NamedParameter("viewManager", viewManager),
            new NamedParameter("operationService", operationService),
            new NamedParameter("order", order),
            new NamedParameter("onError", onError));
    }

    public IRoutableViewModel NavigateToLoyalty(
        IScreen screen,
        IViewManager viewManager,
        IOperationService operationService,
        IOrder order,
        WindowOptions windowOptions = default)
    {
        return _dialogService.Navigate<LoyaltyViewModel>(screen,
            new NamedParameter("viewManager", viewManager),
            new NamedParameter("operationService", operationService),
            new NamedParameter("order", order),
            new NamedParameter("windowOptions", windowOptions));
    }

    public IRoutableViewModel NavigateToSecondaryUserEditor(
        IScreen screen,
        IViewManager viewManager,
        IOperationService operationService,
        IOrder order)
    {
        return _dialogService.Navigate<SecondaryUserEditorViewModel>(screen,
            new NamedParameter("viewManager", viewManager),
            new NamedParameter("operationService", operationService),
            new NamedParameter("order", order));
    }

    public void ShowSailPlayConfigurator(IViewManager viewManager)
    {
        _dialogService.ShowDialog<SailPlayConfiguratorViewModel>(Sdk.Wpf.Enums.ProcessAttachingType.None,
            null,
            new NamedParameter("viewManager", viewManager));
    }

    /// <summary>
    /// Registration and NavigateToNewCardDialog open the same view model; only the editorMode value
    /// tells them apart.
    /// </summary>
    public IRoutableViewModel NavigateToRegistrationDialog(
        IScreen screen,
        IViewManager viewManager,
        IOperationService operationService,
        IOrder order,
        Action<Exception> onError)
    {
        const PrimaryUserEditorMode editorMode = PrimaryUserEditorMode.Registration;

        return _dialogService.Navigate<PrimaryUserEditorViewModel>(screen,
            new NamedParameter("editorMode", editorMode),
            new NamedParameter("viewManager", viewManager),
            new NamedParameter("operationService", operationService),
            new NamedParameter("order", order),
            new NamedParameter("onError", onError));
    }

    /// <summary>
    /// Opens the same editor as registration, with editorMode set to NewCard.
    /// </summary>
    public IRoutableViewModel NavigateToNewCardDialog(
        IScreen screen,
        IViewManager viewManager,
        IOperationService operationService,
        IOrder order,
        Action<Exception> onError)
    {
        const PrimaryUserEditorMode editorMode = PrimaryUserEditorMode.NewCard;

        return _dialogService.Navigate<PrimaryUserEditorViewModel>(screen,
            new NamedParameter("editorMode", editorMode),
            new NamedParameter("viewManager", viewManager),
            new NamedParameter("operationService", operationService),
            new NamedParameter("order", order),
            new NamedParameter("onError", onError));
    }

    /// <summary>
    /// The modal counterpart of NavigateToAnonymousPromocode, with the same parameters.
    /// </summary>
    public void ShowAnonymousPromocode(
        IViewManager viewManager,
        IOperationService operationService,
        IOrder order,
        WindowOptions windowOptions = default)
    {
        _dialogService.ShowDialog<AnonymousPromocodeViewModel>(Sdk.Wpf.Enums.ProcessAttachingType.None,
            null,
            new NamedParameter("viewManager", viewManager),
            new NamedParameter("operationService", operationService),
            new NamedParameter("order", order),
            new NamedParameter("windowOptions", windowOptions));
    }

    public IRoutableViewModel NavigateToAnonymousPromocode(
        IScreen screen,
        IViewManager viewManager,
        IOperationService operationService,
        IOrder order,
        WindowOptions windowOptions = default)
    {
        return _dialogService.Navigate<AnonymousPromocodeViewModel>(screen,
            new NamedParameter("viewManager", viewManager),
            new NamedParameter("operationService", operationService),
            new NamedParameter("order", order),
            new NamedParameter("windowOptions", windowOptions));
    }

    /// <summary>
    /// These history and offer views navigate on the given RoutingState. The screen is passed to
    /// the view model as a constructor argument instead of being the navigation target.
    /// </summary>
    public IRoutableViewModel NavigateToPointsHistory(
        ReactiveUI.RoutingState state,
        IScreen screen,
        IOrder order)
    {
        return _dialogService.Navigate<PointsHistoryViewModel>(state,
            new NamedParameter("screen", screen),
            new NamedParameter("order", order));
    }

    public IRoutableViewModel NavigateToOrdersHistory(
        ReactiveUI.RoutingState state,
        IScreen screen,
        IOrder order)
    {
        return _dialogService.Navigate<OrdersHistoryViewModel>(state,
            new NamedParameter("screen", screen),
            new NamedParameter("order", order));
    }

    public IRoutableViewModel NavigateToUserPrivilege(
        ReactiveUI.RoutingState state,
        IScreen screen,
        IOrder order)
    {
        return _dialogService.Navigate<UserPrivilegeViewModel>(state,
            new NamedParameter("screen", screen),
            new NamedParameter("order", order));
    }

    /// <summary>
    /// Same as the other RoutingState methods, except that OffersViewModel also receives
    /// operationService.
    /// </summary>
    public IRoutableViewModel NavigateToOffers(
        ReactiveUI.RoutingState state,
        IScreen screen,
        IOperationService operationService,
        IOrder order)
    {
        return _dialogService.Navigate<OffersViewModel>(state,
            new NamedParameter("screen", screen),
            new NamedParameter("order", order),
            new NamedParameter("operationService", operationService));
    }
}
