/*
 * Adds auto-adding dishes to an order when it is billed, at most once per order. The constructor
 * reads the order-type and origin-name filters from settings and lowercases them. It subscribes to
 * before-bill and cafe-session-closing notifications and adds a plugins-menu button, and Dispose
 * releases all three. HandleBeforeOrderBill filters the order and checks a set of already handled
 * order ids kept as JSON in plugin custom data. It then passes the live product items to the
 * auto-adding dish service and records the id. Session closing prunes that set, and the button
 * reloads the shared AutoAddingDishes list from the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using Get.Plugin.AutoAddingPackaging.Dtos;
using Get.Plugin.AutoAddingPackaging.Interfaces;
using Get.Plugin.AutoAddingPackaging.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Get.Plugin.AutoAddingPackaging
{
    /// <summary>
    /// Содержит логику обработки заказов
    /// </summary>
    public class OrdersHandler : IDisposable
    {
        #region Constants

        /// <summary>
        /// Custom-data key for the JSON set of handled order ids, read and written by both the bill
        /// handler and the session-closing cleanup.
        /// </summary>
        private const string HandledOrdersCacheKey = "HandledOrders";
        /// <summary>
        /// Always appended to the included origins, so kiosk orders pass the inclusion filter even
        /// when settings omit it; the exclusion check still applies to them.
        /// </summary>
        private const string GetKioskDefaultOrderOriginName = "GetKiosk";

        #endregion

        #region Private fields

        private readonly CompositeDisposable _subscriptions;
        private readonly IPluginLogger _logger = DependencyInjectionContainer.ResolveService<IPluginLogger>();
        private readonly Interfaces.IAutoAddingDishService _autoAddingDishService = DependencyInjectionContainer.ResolveService<Interfaces.IAutoAddingDishService>();
        private readonly IApiClient _apiClient = DependencyInjectionContainer.ResolveService<IApiClient>();

        /// <summary>
        /// In an included list, "*" turns that filter off, and an empty entry admits orders with no
        /// type or origin. These are lazy LINQ sequences, so each Contains re-enumerates the
        /// settings collection and lowercases it again.
        /// </summary>
        private readonly IEnumerable<string> _includedOrderTypes;
        private readonly IEnumerable<string> _includedOrderOriginNames;
        private readonly IEnumerable<string> _excludedOrderOriginNames;

        #endregion

        /// <summary>
        /// Констукртор
        /// </summary>
        public OrdersHandler()
        {
            _excludedOrderOriginNames = Settings.Default.ExcludedOrderOriginNames.Cast<string>().Select(o => o.ToLower());
            _includedOrderTypes = Settings.Default.IncludedOrderTypes.Cast<string>().Select(o => o.ToLower());
            _includedOrderOriginNames = Settings.Default.IncludedOrderOriginNames.Cast<string>().Select(o => o.ToLower());
            // Append returns a new sequence, so the result must be reassigned to take effect.
            _includedOrderOriginNames = _includedOrderOriginNames.Append(GetKioskDefaultOrderOriginName.ToLower());
            
            _subscriptions = new CompositeDisposable();
            
            _subscriptions.Add(PluginContext.Notifications.BeforeOrderBill.Subscribe(HandleBeforeOrderBill));
            _subscriptions.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe(HandleCafeSessionClosing));
            // The returned disposable is kept so that Dispose also removes the menu button.
            _subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("AutoAddingPackagingPlugin Обновить список автодобавляемых блюд", OnUpdateAutoAddingDishButtonPressed));
        }

        /// <summary>
        /// Обрабатывает нажатие на кнопку обновить список автодобавляемых блюд
        /// </summary>
        private async void OnUpdateAutoAddingDishButtonPressed(
            (IViewManager, IReceiptPrinter) context)
        {
            try
            {
                // Replaces the shared list used by every later bill; if loading throws, the
                // previous list stays in place.
                AutoAddingPackagingPlugin.AutoAddingDishes = await _apiClient.LoadAutoAddingPackagingSettingsAsync();
                PluginContext.Operations.AddNotificationMessage("Список автодобавляемых блюд успешно обновлен", "AutoAddingPackagingPlugin");

                // Only a loaded but empty list triggers the warning; a null result does not.
                if (AutoAddingPackagingPlugin.AutoAddingDishes != null && !AutoAddingPackagingPlugin.AutoAddingDishes.Any())
                {
                    _logger.Warn("No auto adding dishes found in plugin storage!");
                    PluginContext.Operations.AddWarningMessage("Автодобавляемые блюда не найдены", "AutoAddingPackagingPlugin");
                }
            }
            catch (System.Net.Http.HttpRequestException httpRequestEx) when (httpRequestEx.InnerException is System.Net.WebException || httpRequestEx.InnerException is System.Net.Sockets.SocketException)
            {
                // Connectivity failures, seen as a WebException or SocketException inside
                // HttpRequestException, are reported and the plugin keeps running.
                PluginContext.Operations.AddErrorMessage("Отсутствует связь с сервером.", "AutoAddingPackagingPlugin");
                _logger.Error("No connection to the server.", httpRequestEx);
            }
            catch (Exception e)
            {
                // Any other failure, including a non-success HTTP status, notifies the cashier and
                // shuts the plugin down.
                PluginContext.Operations.AddErrorMessage("Ошибка при обновлении автодобавляемых блюд, подробности в лог файле плагина. Работа плагина будет завершена", "AutoAddingPackagingPlugin");
                _logger.Error($"Got error in {nameof(OnUpdateAutoAddingDishButtonPressed)}", e);
                PluginContext.Shutdown();
            }
        }

        /// <summary>
        /// Keeps only the ids of orders that are neither closed nor deleted, so the handled set
        /// does not grow across sessions while open orders stay protected from a second run.
        /// Example: with stored {A, B}, A closed and B open, the saved set becomes {B}.
        /// </summary>
        private void HandleCafeSessionClosing((IReceiptPrinter, IViewManager) obj)
        {
            try
            {
                _logger.Info("Cafe session closing, trying to remove all custom data...");
                
                var serializedData = PluginContext.Operations.TryGetCustomData(HandledOrdersCacheKey);

                var handledOrderIds = !string.IsNullOrEmpty(serializedData) 
                    ? JsonConvert.DeserializeObject<HashSet<Guid>>(serializedData) 
                    : new HashSet<Guid>();

                var orderIds = PluginContext.Operations.GetOrders().Where(c => c.Status != OrderStatus.Closed && c.Status != OrderStatus.Deleted).Select(i => i.Id).ToList();
                handledOrderIds.RemoveWhere(id => !orderIds.Contains(id));
                
                PluginContext.Operations.AddOrUpdateCustomData(HandledOrdersCacheKey, JsonConvert.SerializeObject(handledOrderIds));
                
                _logger.Info("Custom data successfully removed!");
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so a failed cleanup leaves the stored set
                // unchanged.
                PluginContext.Log.Error($"Got error in {nameof(HandleCafeSessionClosing)}", e);
            }
        }

        /// <summary>
        /// Обработка пречека заказа, добавление автодобавляемых блюд
        /// </summary>
        /// <param name="obj">Параметры с информацией о заказе</param>
        private void HandleBeforeOrderBill((IOrder, Resto.Front.Api.Data.Security.IUser, IOperationService, IViewManager) obj)
        {
            try
            {
                var order = obj.Item1;

                var serializedData = PluginContext.Operations.TryGetCustomData(HandledOrdersCacheKey);

                var handledOrderIds = !string.IsNullOrEmpty(serializedData) 
                    ? JsonConvert.DeserializeObject<HashSet<Guid>>(serializedData) 
                    : new HashSet<Guid>();

                // Type filter: with included types {"delivery"}, an order of type "Delivery"
                // passes after lowercasing, while an order with no type passes only if an empty
                // entry is configured.
                if (!_includedOrderTypes.Contains("*"))
                {
                    if (order.OrderType == null && !_includedOrderTypes.Contains(string.Empty))
                    {
                        _logger.Warn($"Order id: {order.Id} number: {order.Number}, can't be handled, because empty order type not contains in included order types in config");
                        return;
                    }

                    if (order.OrderType != null && !_includedOrderTypes.Contains(order.OrderType.Name.ToLower()))
                    {
                        _logger.Warn($"Order id: {order.Id} number: {order.Number}, can't be handled, because order type: '{order.OrderType.Name}' not contains in included order types in config");
                        return;
                    }
                }

                // Origin filter: an order with a null origin passes only if an empty entry is
                // configured, and any other origin is compared in lowercase against the list.
                if (!_includedOrderOriginNames.Contains("*"))
                {
                    if (string.IsNullOrWhiteSpace(order.OriginName) && !_includedOrderOriginNames.Contains(string.Empty))
                    {
                        _logger.Warn($"Order id: {order.Id} number: {order.Number}, can't be handled, because empty origin name not contains in included origins names in config");
                        return;
                    }

                    if (order.OriginName != null && !_includedOrderOriginNames.Contains(order.OriginName.ToLower()))
                    {
                        _logger.Warn($"Order id: {order.Id} number: {order.Number}, can't be handled, because origin name: '{order.OriginName}' not contains in included origins names in config");
                        return;
                    }
                }

                // Exclusion is checked after inclusion and applies even when "*" is included, so
                // an excluded origin name always wins.
                if (order.OriginName != null && _excludedOrderOriginNames.Contains(order.OriginName.ToLower()))
                {
                    _logger.Warn($"Order id: {order.Id} number: {order.Number}, can't be handled, because origin name: '{order.OriginName}' contains in excluded origins names in config");
                    return;
                }

                // Stops a repeated bill of the same order from adding the dishes again; the
                // cashier gets a warning instead.
                if (handledOrderIds.Contains(order.Id))
                {
                    _logger.Warn($"Order id: {order.Id} number: {order.Number}, can't be handled, because he will be handled erly");
                    PluginContext.Operations.AddWarningMessage($"Заказ номер {order.Number} не будет обработан, так как ранее уже было произведено добавление автодобавляемых блюд!", "AutoAddingPackagingPlugin");
                    return;
                }

                // Only non-deleted product items are passed, together with the operation service
                // supplied by the notification, which the service uses to edit the order.
                _autoAddingDishService.HandleAutomaticDishes(order.Items.Where(i => !i.Deleted).OfType<IOrderProductItem>().ToList(), order.Id, obj.Item3);
                // The id is recorded only after the service returns; if the service throws, the
                // catch skips saving and the next bill tries again.
                handledOrderIds.Add(order.Id);
                
                PluginContext.Operations.AddOrUpdateCustomData(HandledOrdersCacheKey, JsonConvert.SerializeObject(handledOrderIds));
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown from the notification handler.
                _logger.Error($"Got error in {nameof(HandleBeforeOrderBill)}", e);
            }
        }

        /// <summary>
        /// Высвобождает ресурсы
        /// </summary>
        public void Dispose()
        {
            _subscriptions?.Dispose();
        }
    }
}
