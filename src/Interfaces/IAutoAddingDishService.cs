using System;
using System.Collections.Generic;
using Get.Plugin.AutoAddingPackaging.Dtos;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;

namespace Get.Plugin.AutoAddingPackaging.Interfaces
{
	/// <summary>
	/// Сервис определения необходимости автодобавления блюд и их добавления
	/// </summary>
	public interface IAutoAddingDishService
	{
		/// <summary>
		/// Добавляет автодобавляемые блюда на основании настроек
		/// </summary>
		/// <param name="items">Список добавляеммых блюд</param>
		/// <param name="orderId">Идентификатор заказа</param>
		/// <param name="operationService">Операционный сервис</param>
		void HandleAutomaticDishes(List<IOrderProductItem> items, Guid orderId, IOperationService operationService);

		/// <summary>
		/// Добавляет автодобавляемое блюдо в заказ
		/// </summary>
		/// <param name="operationService">Операционный сервис</param>
		/// <param name="orderId">Идентификатор заказа, в который будет добавлено блюдо</param>
		/// <param name="product">Добавляемое блюдо</param>
		/// <param name="sizeId">Идентификатор размера добавляемого блюда</param>
		/// <param name="amount">Колличество добавляемого блюда</param>
		/// <param name="autoAddingDishType">Тип добавления блюда по настройкам</param>
		Guid AddAutoAddingDish(IOperationService operationService, Guid orderId, IProduct product, Guid? sizeId, decimal amount, AutoAddingDishType autoAddingDishType);
	}
}
