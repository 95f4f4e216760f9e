using System;
using Get.Plugin.AutoAddingPackaging.Interfaces;
using Resto.Front.Api;

namespace Get.Plugin.AutoAddingPackaging
{
	/// <summary>
	/// Передаёт записи плагина в лог фронта
	/// </summary>
	public class LogWrapper : IPluginLogger
	{
		private readonly ILog _log;

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="log">Лог фронта</param>
		public LogWrapper(ILog log)
		{
			_log = log;
		}

		/// <inheritdoc />
		public void Info(string message) => _log.Info(message);

		/// <inheritdoc />
		public void Warn(string message) => _log.Warn(message);

		/// <inheritdoc />
		public void Error(string message) => _log.Error(message);

		/// <inheritdoc />
		public void Error(string message, Exception exception) => _log.Error(message, exception);
	}
}
