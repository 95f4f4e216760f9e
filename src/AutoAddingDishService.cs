/*
 * Keeps automatically added packaging items in an order in line with the rules in
 * AutoAddingPackagingPlugin.AutoAddingDishes. HandleAutomaticDishes loads the order and a
 * per-order JSON map from rule Id to the Id of the order item that rule added. For each rule that
 * matches the order's service type, it adds, re-amounts or deletes one order item, then writes the
 * map back. AddAutoAddingDish creates an item through an edit session and returns its Id, or
 * Guid.Empty when it cannot. Calls share state only through this map, so a later call updates or
 * removes items instead of adding duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Get.Plugin.AutoAddingPackaging.Dtos;
using Get.Plugin.AutoAddingPackaging.Interfaces;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;

namespace Get.Plugin.AutoAddingPackaging
{
    /// <summary>
    /// Each call works on one order, found by orderId, through the static PluginContext.Operations
    /// and the IOperationService passed in.
    /// </summary>
    public class AutoAddingDishService : Interfaces.IAutoAddingDishService
    {
        /// <summary>
        /// Takes info, warning and error lines for adds, deletions and failures.
        /// </summary>
        private readonly IPluginLogger _logger;
        /// <summary>
        /// Passed to every SubmitChanges, delete and amount change this instance makes.
        /// </summary>
        private readonly Resto.Front.Api.Data.Security.ICredentials _credentials;

        public AutoAddingDishService(IPluginLogger logger)
        {
            _logger = logger;
            // Credentials are read once at construction, so all later edits by this instance use
            // the same ones.
            _credentials = PluginContext.Operations.GetDefaultCredentials();
        }

        /// <summary>
        /// The items argument is the pool that ForScale and ForDish rules match against, by size or
        /// by product Id. The order itself is re-read from orderId whenever the current state is
        /// needed.
        /// </summary>
        public void HandleAutomaticDishes(List<IOrderProductItem> items, Guid orderId, IOperationService operationService)
        {
            var products = PluginContext.Operations.GetActiveProducts();
            var order = PluginContext.Operations.GetOrderById(orderId);
            // The key is the fixed prefix followed by the order Id, so each order keeps its own
            // map. A null or empty value starts with an empty map.
            var json = PluginContext.Operations.TryGetCustomData($"AutoAddingPackagingPlugin{order.Id}");
            // Keys are rule Ids and values are the order item Ids those rules added. A Guid.Empty
            // value makes the rule be skipped in the branches below.
            var addedDishIds = !string.IsNullOrEmpty(json)
                ? JsonConvert.DeserializeObject<Dictionary<int, Guid>>(json)
                : new Dictionary<int, Guid>();

            // With no rules configured the loop is skipped, but the map is still saved at the end.
            if (AutoAddingPackagingPlugin.AutoAddingDishes != null)
            {
                foreach (var autoAddingDish in AutoAddingPackagingPlugin.AutoAddingDishes)
                {
                    // An order with no order type counts as dine-in. The rule runs only when its
                    // Inside flag equals this value.
                    var isInside = order.OrderType == null ||
                                   order.OrderType.OrderServiceType.Equals(Resto.Front.Api.Data.Organization.OrderServiceTypes.DineIn);

                    if (!autoAddingDish.Inside.Equals(isInside)) continue;

                    // The product is looked up among active products only. When it is not found,
                    // the else branch below reports it instead.
                    var product = products.FirstOrDefault(x => x.Id == autoAddingDish.AddingDishId);
                        
                    try
                    {
                        if (product != null)
                        {
                            // A ForScale or ForDish item deleted from the order by hand is
                            // forgotten, so it is added again or there is nothing left to remove.
                            if (autoAddingDish.Type != AutoAddingDishType.ForOrder &&
                                addedDishIds.TryGetValue(autoAddingDish.Id, out var addedItemId) && addedItemId != Guid.Empty &&
                                !PluginContext.Operations.GetOrderById(orderId).Items.Any(x => x.Id == addedItemId && !x.Deleted))
                                addedDishIds.Remove(autoAddingDish.Id);

                            // A continue inside this switch moves on to the next rule in the
                            // foreach, not just out of the switch.
                            switch (autoAddingDish.Type)
                            {
                                case AutoAddingDishType.ForOrder:
                                    // The pruning above skips ForOrder rules, so once such a rule
                                    // is recorded it is never added again or re-amounted, even if
                                    // its item was deleted by hand.
                                    if (addedDishIds.ContainsKey(autoAddingDish.Id)) continue;
                                    var autoAddingForOrderItemId = AddAutoAddingDish(operationService, orderId, product, autoAddingDish.AddingDishSizeId, autoAddingDish.Amount, autoAddingDish.Type);
                                    // A Guid.Empty result leaves the map unchanged, so the next
                                    // call tries the add again and reports again if it still
                                    // fails.
                                    if (autoAddingForOrderItemId != Guid.Empty)
                                    {
                                        addedDishIds.Add(autoAddingDish.Id, autoAddingForOrderItemId);
                                    }
                                    else
                                    {
                                        PluginContext.Operations.AddErrorMessage(
                                        $"Невозможно добавить блюдо \"{product.Name}\" ({product.Id}): блюдо имеет неверный размер.",
                                        "AutoAddingPackagingPlugin");
                                        _logger.Warn(
                                            $"Unable to add dish \"{product.Name}\" ({product.Id}): dish is not a valid size.");
                                    }
                                    break;
                                case AutoAddingDishType.ForScale:
                                    List<IOrderProductItem> itemsByScale;
                                    // With no DishSizeId, any item whose size belongs to the
                                    // rule's scale matches. Otherwise only items of exactly that
                                    // size match. An unknown ScaleId makes First throw, and the
                                    // general catch below logs it for this rule.
                                    if (autoAddingDish.DishSizeId == null)
                                    {
                                       var scale = PluginContext.Operations.GetProductScales().First(s => s.Id == autoAddingDish.ScaleId);
                                       var scaleSizes = PluginContext.Operations.GetProductScaleSizes(scale);
                                       itemsByScale = items.Where(i => scaleSizes.Any(s => i.Size != null && i.Size.Id == s.Id)).ToList();
                                    }
                                    else
                                    {
                                        itemsByScale = items.Where(x => x.Size != null).Where(i => autoAddingDish.DishSizeId.HasValue && i.Size.Id.Equals(autoAddingDish.DishSizeId)).ToList();
                                    }

                                    // Each matching dish's amount is rounded up before
                                    // summing. For example, amounts 0.5 and 1.2 with rule
                                    // Amount 1 give 1 + 2 = 3 items.
                                    var cookingAmount = itemsByScale.Sum(x => Math.Ceiling(x.Amount));

                                    // Nothing in the pool matches, so a previously added item for
                                    // this rule is deleted if one is recorded.
                                    if (!itemsByScale.Any())
                                    {
                                        if (addedDishIds.ContainsKey(autoAddingDish.Id))
                                        {
                                            var itemToDeleteId = addedDishIds[autoAddingDish.Id];
                                            // A recorded Guid.Empty leaves the entry in place and
                                            // moves on to the next rule.
                                            if (itemToDeleteId == Guid.Empty) continue;
                                            // The order is re-read so the deletion works on its
                                            // current state after earlier edits in this call.
                                            order = PluginContext.Operations.GetOrderById(orderId);
                                            var itemToDelete = order.Items.FirstOrDefault(x => x.Id == itemToDeleteId);
                                            _logger.Info($"Delete AutoAddingDish: {(itemToDelete as IOrderProductItem).Product.Name} ({itemToDelete.Id})");

                                            // A printed item (PrintTime set) has to go through
                                            // DeletePrintedOrderItems with a removal type that has
                                            // no write-off. An unprinted one is deleted directly.
                                            // First throws when no such removal type is active.
                                            if (itemToDelete.PrintTime != null)
                                            {
                                                var removalType = PluginContext.Operations.GetActiveRemovalTypes().First(x =>
                                                    x.WriteoffType == WriteoffType.None);

                                                operationService.DeletePrintedOrderItems("Order changed from kiosk",
                                                    WriteoffOptions.WithoutWriteoff(removalType), order,
                                                    new List<IOrderRootItem> { itemToDelete }, _credentials);
                                            }
                                            else
                                            {
                                                operationService.DeleteOrderItem(order, itemToDelete, _credentials);
                                            }

                                            // Dropping the entry lets a later match add a new item
                                            // for this rule.
                                            addedDishIds.Remove(autoAddingDish.Id);
                                        }
                                    }
                                    else
                                    {
                                        // An item already recorded for this rule is brought to the
                                        // target amount instead of adding another one.
                                        if (addedDishIds.TryGetValue(autoAddingDish.Id, out var itemToCheckId))
                                        {
                                            if (itemToCheckId == Guid.Empty)
                                                continue;
                                            order = PluginContext.Operations.GetOrderById(orderId);
                                            var itemToCheck =
                                                order.Items.FirstOrDefault(x => x.Id == itemToCheckId);
                                            // When the item already exists, its amount is changed
                                            // only when it differs from the target.
                                            var count = autoAddingDish.ForEveryDish.Value
                                                ? autoAddingDish.Amount * cookingAmount
                                                : autoAddingDish.Amount;
                                            // Target example: with ForEveryDish set, Amount 2 and
                                            // a rounded matched total of 3 give 6. Without
                                            // ForEveryDish the target stays 2, however many dishes
                                            // match.
                                            order = PluginContext.Operations.GetOrderById(orderId);
                                            if ((itemToCheck as IOrderProductItem).Amount != count)
                                            {
                                                operationService.ChangeOrderCookingItemAmount(count,
                                                    itemToCheck as IOrderCookingItem,
                                                    order, _credentials);
                                            }
                                        }
                                        else
                                        {
                                            // No item recorded yet, so one is added with the same
                                            // target amount used above.
                                            var amount = autoAddingDish.ForEveryDish.Value
                                                ? autoAddingDish.Amount * cookingAmount
                                                : autoAddingDish.Amount;
                                            var autoAddingForScaleItemId = AddAutoAddingDish(operationService, orderId, product, autoAddingDish.AddingDishSizeId, amount, autoAddingDish.Type);
                                            if (autoAddingForScaleItemId != Guid.Empty)
                                            {
                                                addedDishIds.Add(autoAddingDish.Id, autoAddingForScaleItemId);
                                            }
                                            else
                                            {
                                                PluginContext.Operations.AddErrorMessage(
                                                $"Невозможно добавить блюдо \"{product.Name}\" ({product.Id}): блюдо имеет неверный размер.",
                                                "AutoAddingPackagingPlugin");
                                                _logger.Warn(
                                                    $"Unable to add dish \"{product.Name}\" ({product.Id}): dish is not a valid size.");
                                            }
                                        }
                                    }

                                    break;
                                // ForDish rules match pool items by product Id, and additionally
                                // by size when DishSizeId is set.
                                case AutoAddingDishType.ForDish:
                                    List<IOrderProductItem> itemsByDish;
                                    if (autoAddingDish.DishSizeId == null)
                                    {
                                        itemsByDish = items.Where(x => x.Product.Id == autoAddingDish.DishId).ToList();
                                    }
                                    else
                                    {
                                        itemsByDish = items.Where(x => x.Product.Id == autoAddingDish.DishId && x.Size != null && x.Size.Id.Equals(autoAddingDish.DishSizeId)).ToList();
                                    }
                                    
                                    // Items of products that do not use balance for sell add their
                                    // amount rounded up. Items of products that do use it count 1
                                    // each. For example, amounts 1.5 and 2 plus one balance item
                                    // of 0.3 give 2 + 2 + 1 = 5.
                                    var dishCount = itemsByDish.Where(c => !c.Product.UseBalanceForSell).Sum(i => Math.Ceiling(i.Amount)) + itemsByDish.Count(i => i.Product.UseBalanceForSell);

                                    // Deletion happens only when nothing matches and the rule has
                                    // a recorded item.
                                    if (!itemsByDish.Any() && addedDishIds.ContainsKey(autoAddingDish.Id))
                                    {
                                        var itemToDeleteId = addedDishIds[autoAddingDish.Id];

                                        if (itemToDeleteId == Guid.Empty) continue;
                                        // Every item with the recorded Id is collected from the
                                        // order object as last read in this call.
                                        var itemsToDelete = order.Items.Where(x => x.Id == itemToDeleteId).ToList();
                                        foreach (var itemToDelete in itemsToDelete)
                                        {
                                            // The order is re-read before each deletion, so each
                                            // delete call gets the latest order state.
                                            order = PluginContext.Operations.GetOrderById(orderId);

                                            _logger.Info($"Removing AutoAddingDish: {(itemToDelete as IOrderProductItem).Product.Name} ({itemToDelete.Id})");

                                            if (itemToDelete.PrintTime != null)
                                            {
                                                var removalType = PluginContext.Operations.GetActiveRemovalTypes().First(x =>
                                                    x.WriteoffType == WriteoffType.None);
                                                operationService.DeletePrintedOrderItems("Auto adding dishes changed",
                                                    WriteoffOptions.WithoutWriteoff(removalType), order,
                                                    new List<IOrderRootItem> { itemToDelete }, _credentials);
                                            }
                                            else
                                            {
                                                operationService.DeleteOrderItem(order, itemToDelete, _credentials);
                                            }
                                        }

                                        // Dropping the entry lets the dish be added again when a
                                        // matching item returns.
                                        addedDishIds.Remove(autoAddingDish.Id);
                                    }
                                    else if (itemsByDish.Count == 0)
                                    {
                                        // With no matching dishes and nothing to remove, the rule
                                        // is skipped.
                                        continue;
                                    }
                                    else if (addedDishIds.TryGetValue(autoAddingDish.Id, out var itemToCheckId))
                                    {
                                        // A recorded Guid.Empty skips this rule without changing
                                        // the map.
                                        if (itemToCheckId == Guid.Empty)
                                            continue;
                                        order = PluginContext.Operations.GetOrderById(orderId);
                                        var itemToCheck =
                                            order.Items.FirstOrDefault(x => x.Id == itemToCheckId);
                                        // Same target rule as for scales, but using dishCount. For
                                        // example, Amount 1 with ForEveryDish and dishCount 5
                                        // gives 5.
                                        var count = autoAddingDish.ForEveryDish.Value
                                            ? autoAddingDish.Amount * dishCount
                                            : autoAddingDish.Amount;
                                        order = PluginContext.Operations.GetOrderById(orderId);
                                        // An equal amount needs no edit, so the rule ends here.
                                        if ((itemToCheck as IOrderProductItem).Amount == count)
                                            continue;
                                        operationService.ChangeOrderCookingItemAmount(count,
                                            itemToCheck as IOrderCookingItem,
                                            order, _credentials);
                                    }
                                    else
                                    {
                                        // First match for this rule: the item is added with the
                                        // computed amount and its Id is recorded on success.
                                        var count = autoAddingDish.ForEveryDish.Value
                                            ? autoAddingDish.Amount * dishCount
                                            : autoAddingDish.Amount;
                                        var autoAddingForDishItemId = AddAutoAddingDish(operationService, orderId, product, autoAddingDish.AddingDishSizeId, count, autoAddingDish.Type);
                                        if (autoAddingForDishItemId != Guid.Empty)
                                        {
                                            addedDishIds.Add(autoAddingDish.Id, autoAddingForDishItemId);
                                        }
                                        else
                                        {
                                            PluginContext.Operations.AddErrorMessage(
                                            $"Невозможно добавить блюдо \"{product.Name}\" ({product.Id}): блюдо имеет неверный размер.",
                                            "AutoAddingPackagingPlugin");
                                            _logger.Warn(
                                                $"Unable to add dish \"{product.Name}\" ({product.Id}): dish is not a valid size.");
                                        }
                                    }

                                    break;
                                // Unknown rule types are logged and skipped without touching the
                                // map.
                                default:
                                    _logger.Warn(
                                        $"Cannot add autoAddingDish, type \"{autoAddingDish.Type}\" is not supported.");
                                    break;
                            }
                        }
                        else
                        {
                            // The product is missing from the active list. Its name is fetched
                            // separately for the message and may come out null.
                            var productName = PluginContext.Operations.TryGetProductById(autoAddingDish.AddingDishId)?.Name;

                            PluginContext.Operations.AddErrorMessage(
                             $"Невозможно добавить блюдо \"{productName}\" ({autoAddingDish.AddingDishId}): блюдо неактивно.",
                             "AutoAddingPackagingPlugin");

                            _logger.Warn($"Cannot added dish \"{productName}\" ({autoAddingDish.AddingDishId}): dish is not active or invisible.");
                        }
                    }
                    catch (Resto.Front.Api.Exceptions.EntityAlreadyInUseException)
                    {
                        // This exception is passed on to the caller. It leaves the method before
                        // the map is saved, so any edits made earlier in this call are not
                        // recorded.
                        throw;
                    }
                    catch (Exception e)
                    {
                        // Any other failure is logged and shown to the user, then the loop moves
                        // on to the next rule. Map changes made before the failure are kept.
                        _logger.Error( $"Got error while trying to add dish \"{product?.Name}\" ({autoAddingDish.Id})", e);
                        PluginContext.Operations.AddErrorMessage(
                            $"Произошла ошибка при попытке добавить блюдо \"{product.Name}\" ({product.Id})",
                            "AutoAddingPackagingPlugin");
                    }
                }
            }

            // The possibly changed map is written back under the same per-order key, replacing the
            // earlier value.
            PluginContext.Operations.AddOrUpdateCustomData($"AutoAddingPackagingPlugin{order.Id}",
                JsonConvert.SerializeObject(addedDishIds));
        }

        /// <summary>
        /// Adds one product item to the order's first guest and returns the new item's Id. It
        /// returns Guid.Empty when the size cannot be resolved or the product is a template.
        /// </summary>
        public Guid AddAutoAddingDish(IOperationService operationService, Guid orderId, Resto.Front.Api.Data.Assortment.IProduct product,
            Guid? sizeId, decimal amount, AutoAddingDishType autoAddingDishType)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            // The edit session collects the change, and nothing reaches the order until
            // SubmitChanges below.
            var editSession = operationService.CreateEditSession();
            var addedItemId = Guid.Empty;
            Resto.Front.Api.Data.Assortment.IProductSize size = null;
            // A size is chosen only when the product's scale has more than one size. With zero or
            // one size, size stays null and the item is added without one.
            if (product.Scale != null)
            {
                var sizes = PluginContext.Operations.GetProductScaleSizes(product.Scale);
                if (sizes.Count > 1)
                {
                    try
                    {
                        // First throws when no size has sizeId, including when sizeId is null, and
                        // the catch turns that into Guid.Empty.
                        size = sizes.First(x => x.Id == sizeId);                        
                    }
                    catch (Exception)
                    {
                        return Guid.Empty;
                    }
                }
            }
            // Template products are not added. The method reports them and returns Guid.Empty.
            if (product.Template == null)
            {
                order = PluginContext.Operations.GetOrderById(orderId);
                // The order is re-read so the stub is built against its current state. The item
                // goes to the first guest with no course, and First throws if the order has no
                // guests.
                var orderProductItemStub = editSession.AddOrderProductItem(amount, product, order,
                    order.Guests.First(), size, OrderItemCourse.NoCourse);

                // Get resolves the stub against the submitted result to read the real Id of the
                // created item.
                addedItemId = operationService.SubmitChanges(editSession, _credentials).Get(orderProductItemStub).Id;
                _logger.Info(
                    $"Added auto adding dish [{autoAddingDishType}]: {product.Name}('{product.Id}') of count {amount} to order number: {order.Number} id: {order.Id}");
            }
            else 
            {
                PluginContext.Operations.AddErrorMessage(
                         $"Неподдерживаемый тип блюда для автодобавления [{autoAddingDishType}]: {product.Name}('{product.Id}') в количестве {amount} - шаблон не поддерживается!",
                         "AutoAddingPackagingPlugin");
                _logger.Warn(
                    $"Unsupported AddingDishType of auto adding dish [{autoAddingDishType}]: {product.Name}('{product.Id}') of count {amount} - template is not supported!");
            }

            // Still Guid.Empty unless the non-template branch submitted an item.
            return addedItemId;
        }
    }
}
