/*
 * Contract for adding automatic dishes to an order. One method processes the order's product
 * items. The other adds a product with an optional size, an amount and a type, and returns a Guid.
 */
using Get.Plugin.AutoAddingPackaging.Dtos;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Get.Plugin.AutoAddingPackaging
{
    public interface IAutoAddingDishService
    {
        void HandleAutomaticDishes(List<Resto.Front.Api.Data.Orders.IOrderProductItem> items, Guid orderId, IOperationService operationService);
        Guid AddAutoAddingDish(IOperationService operationService, Guid orderId, IProduct product, Guid? sizeId, decimal amount, AutoAddingDishType autoAddingDishType);
    }
}
