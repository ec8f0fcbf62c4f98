using System.Collections.Generic;
using System.Linq;
using Plugin.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization.Sections;

namespace Plugin.App.Extensions.SailPlay;

/// <summary>
/// Набор расширений для работы с товарами и группами товаров в контексте отправки данных в SailPlay.
/// </summary>
public static class ProductSendingExtensions
{
    /// <summary>
    /// Формирует имя товара для отправки в SailPlay, учитывая настройки отправки.
    /// Если товары отправляются по коду, имя будет представлено как кода и имя.
    /// Иначе отправляется бренд с именем товара.
    /// </summary>
    /// <param name="product">Товар, для которого требуется получить имя для отправки.</param>
    /// <param name="sendSettings">Настройки отправки, которые могут содержать информацию о бренде и способе отправки.</param>
    /// <returns>Имя товара в формате, необходимом для SailPlay.</returns>
    public static string GetSailPlayProductName(this IProduct product, ProductSendSettings sendSettings)
    {
        // With brand "Cafe", Latte becomes "[Cafe] Latte". By code, number "0042" gives "[0042]
        // Latte". A null brand leaves "[] Latte".
        return sendSettings.SendingById
            ? $"[{sendSettings.Brand}] {product.Name}"
            : $"[{product.Number}] {product.Name}";
    }

    /// <summary>
    /// Получает SKU товара, который будет отправлен в сторону SailPlay.
    /// </summary>
    /// <param name="product">Товар, для которого требуется получить SKU.</param>
    /// <param name="sendingById">Определяет, отправляется ли товар по ID (true) или по коду (false).</param>
    /// <returns>SKU товарного предложения, отправляемое в SailPlay.</returns>
    public static string GetSailPlayProductSku(this IProduct product, bool sendingById)
    {
        // Pass the same SendingById as for the name, so that the SKU and the name follow one
        // scheme. By id the SKU is the Guid text, for example "3f2a…-…"; by code it is the product
        // number as is.
        return sendingById
            ? product.Id.ToString()
            : product.Number;
    }

    /// <summary>
    /// Формирует имя товарной группы для отправки в SailPlay, учитывая настройки отправки.
    /// Если товары и группы отправляются по коду, имя будет представлено как код и имя.
    /// Иначе отправляется бренд с именем группы.
    /// </summary>
    /// <param name="productGroup">Товарная группа, для которой требуется получить имя для отправки.</param>
    /// <param name="sendSettings">Настройки отправки, которые могут содержать информацию о бренде и способе отправки.</param>
    /// <returns>Имя товарной группы в формате, необходимом для SailPlay.</returns>
    public static string GetSailPlayProductGroupName(this IProductGroup productGroup, ProductSendSettings sendSettings)
    {
        // The same scheme as the product name, so groups and products look alike in SailPlay.
        return sendSettings.SendingById
            ? $"[{sendSettings.Brand}] {productGroup.Name}"
            : $"[{productGroup.Number}] {productGroup.Name}";
    }

    /// <summary>
    /// Получает SKU товарной группы, который будет отправлен в сторону SailPlay.
    /// </summary>
    /// <param name="productGroup">Товар, для которого требуется получить SKU.</param>
    /// <param name="sendingById">Определяет, отправляется ли товарная группа по ID (true) или по коду (false).</param>
    /// <returns>SKU тованой группы, отправляемое в SailPlay.</returns>
    public static string GetSailPlayProductGroupSku(this IProductGroup productGroup, bool sendingById)
    {
        // Must match the SendingById used for the group name.
        return sendingById
            ? productGroup.Id.ToString()
            : productGroup.Number;
    }

    /// <summary>
    /// Возвращает список товаров, у которых, по крайней мере, одна из входящих в них секций пересекается с секциями,
    /// указанными в терминальной группе.
    /// </summary>
    /// <param name="operationService">Сервис операций, предоставляющий доступ к данным о терминальных группах, секциях и товарах.</param>
    /// <returns>Список товаров, у которых секция пересекается с секциями терминальной группы.</returns>
    public static IReadOnlyList<IProduct> GetProductsByHostRestaurant(this IOperationService operationService)
    {
        var hostTerminalGroup = operationService.GetHostTerminalsGroup();
        // A hash set, so each product's check costs only its own section count. It uses the
        // default equality of IRestaurantSection.
        var terminalsGroupSections =
            new HashSet<IRestaurantSection>(operationService.GetTerminalsGroupRestaurantSections(hostTerminalGroup));

        var allProducts = operationService.GetAllProducts();

        var filteredProducts = new List<IProduct>();

        foreach (var productItem in allProducts)
        {
            var includedInMenuSectionsByProduct =
                operationService.GetIncludedInMenuSectionsByProduct(productItem);

            // A product with no section list is left out; it is not treated as sold everywhere.
            if (includedInMenuSectionsByProduct is null)
            {
                continue;
            }

            if (includedInMenuSectionsByProduct.ContainsAny(terminalsGroupSections))
            {
                filteredProducts.Add(productItem);
            }
        }

        // This is never null. The list is empty when the host group has no sections or no product
        // shares one.
        return filteredProducts;
    }
    
    /// <summary>
    /// Stops at the first shared section.
    /// </summary>
    private static bool ContainsAny(this IEnumerable<IRestaurantSection> source, HashSet<IRestaurantSection> set)
    {
        foreach (var element in source)
        {
            if (set.Contains(element))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Возвращает список товарных групп, у которых включены секции пересекаются с секциями,
    /// указанными в терминальной группе.
    /// </summary>
    /// <param name="operationService">Сервис операций, предоставляющий доступ к данным о терминальных группах, секциях и товарах.</param>
    /// <returns>Список товарных групп, у которых секция пересекается с секциями терминальной группы.</returns>
    public static IReadOnlyList<IProductGroup>? GetProductGroupsByHostRestaurant(this IOperationService operationService)
    {
        var hostTerminalGroup = operationService.GetHostTerminalsGroup();
        // Unlike the product filter, the sections stay a list, and each product intersects against
        // it anew.
        var sections = operationService.GetTerminalsGroupRestaurantSections(hostTerminalGroup);
        var allProductGroups = operationService.GetProductGroups();

        var filteredProductGroups = allProductGroups
            .Where(x => FilterProductGroupsBySections(x, sections, operationService))
            .ToList();

        // This is never null despite the nullable return type. The list is empty when nothing
        // matches.
        return filteredProductGroups;
    }

    /// <summary>
    /// Фильтрует товарную группу на основе секций ресторана
    /// </summary>
    /// <param name="productGroup">Фильтруемая товарная группа</param>
    /// <param name="sections">Секции ресторана</param>
    /// <param name="operationService">Сервис операций</param>
    /// <returns>Входит товарная группа в секции или нет</returns>
    private static bool FilterProductGroupsBySections(IProductGroup productGroup,
        IReadOnlyList<IRestaurantSection> sections, IOperationService operationService)
    {
        // Re-reads the group by id to reach its child products. With no child products the result
        // is null, which counts as no match, and so does a product with no section list.
        var containsAnyChild =
            operationService.GetProductGroupById(productGroup.Id)
                .TryGetChildProducts()
                ?.Any(p => operationService.GetIncludedInMenuSectionsByProduct(p)
                    ?.Intersect(sections)
                    .Any() ?? false);

        // Recurses into every child group even when a direct product already matched, so the whole
        // subtree is walked. The walk ends at groups with no children.
        var filteredGroupedChilds = productGroup.GetChildGroups()
            .Where(x => FilterProductGroupsBySections(x, sections, operationService)).ToList();

        // A group is kept when any product directly in it, or any group anywhere below it, is in
        // the host's sections.
        return containsAnyChild == true || filteredGroupedChilds.Any();
    }
}
