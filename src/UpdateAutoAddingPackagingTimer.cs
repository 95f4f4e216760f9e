/*
 * Periodically reloads the auto-adding dish list from the server into the plugin's shared
 * AutoAddingDishes. Start creates a threading timer that fires at once and then every
 * AutoUpdateSettingsTimeout minutes, and each tick runs DoWorkAsync. DoWorkAsync maps failures to
 * cashier messages, rethrows some of them, and shuts the plugin down on format errors and
 * unexpected errors. Dispose stops the timer.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Get.Plugin.AutoAddingPackaging.Interfaces;
using Get.Plugin.AutoAddingPackaging.Properties;
using Resto.Front.Api;

namespace Get.Plugin.AutoAddingPackaging
{
	/// <summary>
	/// Таймер обновления автодобавляемых блюд
	/// </summary>
	public class UpdateAutoAddingPackagingTimer : Interfaces.IUpdateAutoAddingPackagingTimer
	{
		#region Private fields

		private readonly IPluginLogger _logger;
		private readonly IApiClient _apiClient;
		private Timer _timer;

		#endregion

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="logger">Логгер</param>
		/// <param name="apiClient">Клиент для обращения к API</param>
		public UpdateAutoAddingPackagingTimer(
			IPluginLogger logger,
			IApiClient apiClient)
		{
			_logger = logger;
			_apiClient = apiClient;
		}

		/// <summary>
		/// Запускает таймер обновления автодобавляемых блюд
		/// </summary>
		public void Start()
		{
			_logger.Info($"Starting timer for auto update auto adding dishes, with timeout: {Settings.Default.AutoUpdateSettingsTimeout} minutes");
			// A zero due time starts the first load on a pool thread right away; the setting is in
			// minutes, so a value of 15 gives a 15-minute period.
			_timer = new Timer(TimerCallback, null, TimeSpan.Zero, TimeSpan.FromMinutes(Settings.Default.AutoUpdateSettingsTimeout));

			// This check does not wait for the first load, so it sees the list as it stood when
			// Start was called, or whatever the first tick has already stored.
			if (AutoAddingPackagingPlugin.AutoAddingDishes != null && !AutoAddingPackagingPlugin.AutoAddingDishes.Any())
			{
				_logger.Warn("No auto adding dishes found in plugin storage!");
				PluginContext.Operations.AddWarningMessage("Автодобавляемые блюда не найдены", "AutoAddingPackagingPlugin");
			}
		}

		/// <summary>
		/// The callback is async void, so this catch keeps exceptions rethrown by DoWorkAsync off
		/// the timer thread; they are logged a second time here.
		/// </summary>
		private async void TimerCallback(object state)
		{
			try
			{
				await DoWorkAsync();
			}
			catch (Exception exception)
			{
				_logger.Error("Got error while trying to update auto adding dishes by timer", exception);
			}
		}

		/// <summary>
		/// Выполняет работу - загрузка автодобавляемых блюд с сервера
		/// </summary>
		/// <returns>Возвращает задание</returns>
		public async Task DoWorkAsync()
		{
			try
			{
				_logger.Info("Trying to update auto adding dishes..");
				AutoAddingPackagingPlugin.AutoAddingDishes = await _apiClient.LoadAutoAddingPackagingSettingsAsync();
				
				_logger.Info("Auto adding dishes successfully updated!");
			}
			catch (UriFormatException exception)
			{
				_logger.Error("Invalid URI address.", exception);
				PluginContext.Operations.AddErrorMessage("Недопустимый URI-адрес.", "AutoAddingPackagingPlugin");
				throw;
			}
			catch (HttpRequestException httpRequestEx) when (httpRequestEx.InnerException is WebException)
			{
				// Only a WebException inside the HttpRequestException counts as lost connectivity.
				// That case is not rethrown, and the next tick tries again; other
				// HttpRequestExceptions, such as a non-success status, fall to the general
				// handler.
				_logger.Error("No connection to the server.", httpRequestEx);
				PluginContext.Operations.AddErrorMessage("Отсутствует связь с сервером.", "AutoAddingPackagingPlugin");
			}
			catch (FormatException exception)
			{
				_logger.Error("Invalid request format", exception);
				PluginContext.Operations.AddErrorMessage("Неверный формат запроса. Работа плагина будет завершена", "AutoAddingPackagingPlugin");
				// Shutdown is requested before the rethrow, so the caller's catch runs after
				// shutdown has been requested.
				PluginContext.Shutdown();
				throw;
			}
			catch (Exception exception)
			{
				_logger.Error("Got error while trying to update auto adding dishes by timer", exception);
				PluginContext.Operations.AddErrorMessage("Ошибка при обновлении автодобавляемых блюд, подробности в лог файле плагина. Работа плагина будет завершена", "AutoAddingPackagingPlugin");
				PluginContext.Shutdown();
				throw;
			}
		}
		
		/// <summary>
		/// Высвобождает ресурсы
		/// </summary>
		public void Dispose()
		{
			// Null-conditional because Dispose may run before Start has created the timer.
			_timer?.Dispose();
		}
	}
}
