using System;
using Newtonsoft.Json;

namespace Get.Plugin.AutoAddingPackaging.Dtos
{
	/// <summary>
	/// Данные о автодобавляемом блюде
	/// </summary>
	public class AutoAddingDish
	{
		/// <summary>
		/// Идентификатор конфигурационной записи
		/// </summary>
		[JsonProperty("id")]
		public int Id { get; set; }

		/// <summary>
		/// Идентификатор добавляемого блюда
		/// </summary>
		[JsonProperty("addingDishId")]
		public Guid AddingDishId { get; set; }

		/// <summary>
		/// Идентификатор добавляемого варианта блюда
		/// </summary>
		[JsonProperty("addingDishSizeId")]
		public Guid? AddingDishSizeId { get; set; }

		/// <summary>
		/// Количество добавляемого блюда
		/// </summary>
		[JsonProperty("amount")]
		public decimal Amount { get; set; }

		/// <summary>
		/// Способ определения необходимости добавления блюда
		/// </summary>
		[JsonProperty("type")]
		public AutoAddingDishType Type { get; set; }

		/// <summary>
		/// Контекст заказа, для которого производится автодобавление
		/// </summary>
		[JsonProperty("orderType")]
		public ForOrderType OrderType { get; set; }

		/// <summary>
		/// Идентификатор точки приготовления
		/// </summary>
		[JsonProperty("scaleId")]
		public Guid? ScaleId { get; set; }

		/// <summary>
		/// Идентификатор блюда, при добавлении которого необходимо добавить определенное блюдо
		/// </summary>
		[JsonProperty("dishId")]
		public Guid? DishId { get; set; }

		/// <summary>
		/// Флаг, на блюдо или на заказ будет добавлено автодобавляемое блюдо
		/// </summary>
		[JsonProperty("forEveryDish")]
		public bool? ForEveryDish { get; set; }

		/// <summary>
		/// Bound to the "inside" JSON field.
		/// </summary>
		[JsonProperty("inside")]
		public bool Inside { get; set; }

		/// <summary>
		/// Идентификатор блюда, при добавлении которого необходимо добавить определенное блюдо
		/// </summary>
		[JsonProperty("dishSizeId")]
		public Guid? DishSizeId { get; set; }
	}
}
