/*
 * Declares the loyalty screens the router shows, each a DialogViewModel that gets Apply and Close
 * from it and whose UrlPathSegment is its class name. PromocodeEdit and TagsEdit derive from
 * ChoiceViewModel, so their Apply hands the Items list to onApply and then leaves the screen.
 * ActionChoice, GuestCheckin and PrimaryUserEditor pass their onError to the base, which routes
 * the exceptions of both commands to it; the others pass none.
 */
using System;
using System.Collections.Generic;
using Plugin.App.Enums;
using Plugin.App.Models.SailPlay;
using Plugin.App.Wpf.Models;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

// The loyalty screens that ViewService routes to: each takes what the router hands it; nothing more is known of them.
namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// No onError goes to the base class, so exceptions of this screen's commands are not
    /// subscribed to by DialogViewModel.
    /// </summary>
    public class ModifyChangeViewModel : DialogViewModel
    {
        public ModifyChangeViewModel(IScreen screen, AddProductItem productItem, IReadOnlyList<IGroupModifier> modifiers) : base(screen)
        {
        }
    }

    /// <summary>
    /// Apply hands onApply the Items list, which starts empty, then closes the window or navigates
    /// back.
    /// </summary>
    public class PromocodeEditViewModel : ChoiceViewModel<PromocodeModel>
    {
        public PromocodeEditViewModel(IScreen screen, IViewManager viewManager, IOrder order, string phone, Action<List<PromocodeModel>> onApply) : base(screen, onApply)
        {
        }
    }

    /// <summary>
    /// As with promo codes, Apply hands the TagModel list to onApply before leaving the screen.
    /// </summary>
    public class TagsEditViewModel : ChoiceViewModel<TagModel>
    {
        public TagsEditViewModel(IScreen screen, IViewManager viewManager, string phone, string card, Action<List<TagModel>> onApply) : base(screen, onApply)
        {
        }
    }

    public class ActionChoiceViewModel : DialogViewModel
    {
        /// <summary>
        /// onError receives the exceptions of ApplyCommand and CloseCommand, merged by
        /// DialogViewModel.
        /// </summary>
        public ActionChoiceViewModel(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError) : base(screen, onError)
        {
        }
    }

    public class GuestCheckinViewModel : DialogViewModel
    {
        public GuestCheckinViewModel(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError) : base(screen, onError)
        {
        }
    }

    public class SecondaryUserEditorViewModel : DialogViewModel
    {
        public SecondaryUserEditorViewModel(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order) : base(screen)
        {
        }
    }

    public class SailPlayConfiguratorViewModel : DialogViewModel
    {
        public SailPlayConfiguratorViewModel(IScreen screen, IViewManager viewManager) : base(screen)
        {
        }
    }

    public class PrimaryUserEditorViewModel : DialogViewModel
    {
        /// <summary>
        /// Same error routing as ActionChoiceViewModel; editorMode is one of Registration or
        /// NewCard.
        /// </summary>
        public PrimaryUserEditorViewModel(IScreen screen, PrimaryUserEditorMode editorMode, IViewManager viewManager, IOperationService operationService, IOrder order, Action<Exception> onError) : base(screen, onError)
        {
        }
    }
}

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
    /// <summary>
    /// Its view's title reads "LoyaltyViewModel", the class name given by UrlPathSegment.
    /// </summary>
    public class LoyaltyViewModel : DialogViewModel
    {
        public LoyaltyViewModel(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, WindowOptions windowOptions) : base(screen)
        {
        }
    }

    public class AnonymousPromocodeViewModel : DialogViewModel
    {
        public AnonymousPromocodeViewModel(IScreen screen, IViewManager viewManager, IOperationService operationService, IOrder order, WindowOptions windowOptions) : base(screen)
        {
        }
    }

    public class PointsHistoryViewModel : DialogViewModel
    {
        public PointsHistoryViewModel(IScreen screen, IOrder order) : base(screen)
        {
        }
    }

    public class OrdersHistoryViewModel : DialogViewModel
    {
        public OrdersHistoryViewModel(IScreen screen, IOrder order) : base(screen)
        {
        }
    }

    public class UserPrivilegeViewModel : DialogViewModel
    {
        public UserPrivilegeViewModel(IScreen screen, IOrder order) : base(screen)
        {
        }
    }

    /// <summary>
    /// Like the other screens here, Close shuts the window when this is the only screen on the
    /// router's stack, and navigates back otherwise.
    /// </summary>
    public class OffersViewModel : DialogViewModel
    {
        public OffersViewModel(IScreen screen, IOrder order, IOperationService operationService) : base(screen)
        {
        }
    }
}
