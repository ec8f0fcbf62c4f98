/*
 * Gives each loyalty screen a view built in code: a title and Apply and Close buttons bound to its
 * view model's UrlPathSegment and commands. Each concrete class below only fixes TViewModel, so it
 * implements IViewFor for that one view model type.
 */
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using Plugin.App.Wpf.ViewModels.Loyalty;
using ReactiveUI;

namespace Plugin.App.Wpf.Views;

/// <summary>A plain view of a loyalty screen: its name, Apply and Close.</summary>
public abstract class PlainView<TViewModel> : UserControl, IViewFor<TViewModel> where TViewModel : DialogViewModel
{
    protected PlainView()
    {
        var title = new TextBlock { Margin = new Thickness(0, 0, 0, 16) };
        var apply = new Button { Content = "Применить", Padding = new Thickness(24, 8, 24, 8) };
        var close = new Button { Content = "Закрыть", Padding = new Thickness(24, 8, 24, 8), Margin = new Thickness(8, 0, 0, 0) };
        Content = new StackPanel { Margin = new Thickness(16), Children = { title, new StackPanel { Orientation = Orientation.Horizontal, Children = { apply, close } } } };

        // Binding waits for activation because ViewModel is set after construction; if it is still
        // null then, the title stays empty and the buttons get no command.
        this.WhenActivated(_ =>
        {
            title.Text = ViewModel?.UrlPathSegment;
            apply.Command = ViewModel?.ApplyCommand;
            close.Command = ViewModel?.CloseCommand;
        });
    }

    public TViewModel ViewModel { get; set; }

    object IViewFor.ViewModel
    {
        get => ViewModel;
        // The non-generic setter casts, so a view model of another type raises
        // InvalidCastException.
        set => ViewModel = (TViewModel)value;
    }
}

public class ModifyChangeView : PlainView<ModifyChangeViewModel> { }
public class PromocodeEditView : PlainView<PromocodeEditViewModel> { }
public class TagsEditView : PlainView<TagsEditViewModel> { }
public class ActionChoiceView : PlainView<ActionChoiceViewModel> { }
public class GuestCheckinView : PlainView<GuestCheckinViewModel> { }
public class SecondaryUserEditorView : PlainView<SecondaryUserEditorViewModel> { }
public class SailPlayConfiguratorView : PlainView<SailPlayConfiguratorViewModel> { }
public class PrimaryUserEditorView : PlainView<PrimaryUserEditorViewModel> { }
/// <summary>
/// One view per screen; LoyaltyView, for example, shows the title "LoyaltyViewModel".
/// </summary>
public class LoyaltyView : PlainView<LoyaltyViewModel> { }
public class AnonymousPromocodeView : PlainView<AnonymousPromocodeViewModel> { }
public class PointsHistoryView : PlainView<PointsHistoryViewModel> { }
public class OrdersHistoryView : PlainView<OrdersHistoryViewModel> { }
public class UserPrivilegeView : PlainView<UserPrivilegeViewModel> { }
public class OffersView : PlainView<OffersViewModel> { }
