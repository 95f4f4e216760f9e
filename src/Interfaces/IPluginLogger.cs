using System;

namespace Get.Plugin.AutoAddingPackaging.Interfaces
{
	/// <summary>
	/// Логгер плагина
	/// </summary>
	public interface IPluginLogger
	{
		/// <summary>
		/// Записывает информационное сообщение
		/// </summary>
		/// <param name="message">Сообщение</param>
		void Info(string message);

		/// <summary>
		/// Записывает предупреждение
		/// </summary>
		/// <param name="message">Сообщение</param>
		void Warn(string message);

		/// <summary>
		/// Записывает ошибку
		/// </summary>
		/// <param name="message">Сообщение</param>
		void Error(string message);

		/// <summary>
		/// Записывает ошибку с исключением
		/// </summary>
		/// <param name="message">Сообщение</param>
		/// <param name="exception">Исключение</param>
		void Error(string message, Exception exception);
	}
}
