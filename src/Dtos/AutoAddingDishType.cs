namespace Get.Plugin.AutoAddingPackaging.Dtos
{
	/// <summary>
	/// Способ определения необходимости добавления автодобавляемого блюда
	/// </summary>
	public enum AutoAddingDishType
	{
		/// <summary>
		/// Определяется по контексту заказа
		/// </summary>
		ForOrder = 1,

		/// <summary>
		/// Определяется по идентификатору блюда
		/// </summary>
		ForDish = 2,

		/// <summary>
		/// Определяется по идентификатору точки приготовления
		/// </summary>
		ForScale = 3
	}
}
