namespace Plugin.App.Wpf.Models
{
    /// <summary>Options of a loyalty window.</summary>
    public class WindowOptions
    {
    }

    /// <summary>A product being added to the order, whose modifiers are chosen.</summary>
    public class AddProductItem
    {
    }
}

namespace Plugin.App.Models.SailPlay
{
    /// <summary>A SailPlay promo code chosen in the dialog.</summary>
    public class PromocodeModel
    {
    }

    /// <summary>A SailPlay tag chosen in the dialog.</summary>
    public class TagModel
    {
    }
}
