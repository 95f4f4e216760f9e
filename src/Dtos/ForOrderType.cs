namespace Get.Plugin.AutoAddingPackaging.Dtos
{
	/// <summary>
	/// Контекст в котором добавляется автоматическое блюдо - для всех контекстов, только для блюд самообслуживания, только если заказ не самообслуживания
	/// </summary>
	public enum ForOrderType
	{
		/// <summary>
		/// Для всех контекстов
		/// </summary>
		ForAll = 1,

		/// <summary>
		/// Только для блюд самообслуживания
		/// </summary>
		ForSelfService = 2,

		/// <summary>
		/// Только если заказ не самообслуживания
		/// </summary>
		ForCommon = 3
	}
}
