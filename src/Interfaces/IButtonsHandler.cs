using System;

namespace Get.Plugin.AutoAddingPackaging.Interfaces
{
	/// <summary>
	/// Обработчик кнопок плагина
	/// </summary>
	public interface IButtonsHandler : IDisposable
	{
	}
}
