namespace Plugin.App.Models;

/// <summary>How products are named in SailPlay: by id under the brand, or by their code.</summary>
public class ProductSendSettings
{
    /// <summary>
    /// True: the SKU is the product id and the name carries the brand. False: both use the
    /// product's code.
    /// </summary>
    public bool SendingById { get; set; }
    public string Brand { get; set; }
}
