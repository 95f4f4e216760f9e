/*
 * Loads the auto-adding dish configuration over HTTP. LoadAutoAddingPackagingSettingsAsync builds
 * a URL from the configured endpoint format and the plugin's organization id and passes it to the
 * generic GetAsync. It then deserializes the envelope's RawData string a second time as the dish
 * list. GetAsync logs the request, status code and body, and throws on failure so that each caller
 * decides how to react.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Get.Plugin.AutoAddingPackaging.Dtos;
using Get.Plugin.AutoAddingPackaging.Interfaces;
using Get.Plugin.AutoAddingPackaging.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace Get.Plugin.AutoAddingPackaging.ApiClients
{
	/// <inheritdoc />
	public class ApiClient : IApiClient
	{
		private readonly HttpClient _httpClient;
		private readonly IPluginLogger _logger;

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="httpClient">Http клиент</param>
		/// <param name="logger">Логгер</param>
		public ApiClient(
			HttpClient httpClient,
			IPluginLogger logger)
		{
			_httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
			_logger = logger;
		}

		/// <inheritdoc />
		public async Task<TResponse> GetAsync<TResponse>(string url)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(url))
				{
					throw new ArgumentNullException(nameof(url));
				}

				// The logged URL joins BaseAddress and url only for the log; HttpClient itself
				// resolves a relative url against BaseAddress.
				_logger.Info($"GET Request to URL: {_httpClient.BaseAddress}{url}");

				var response = await _httpClient.GetAsync(url);
				_logger.Info($"Received response with status code: {response.StatusCode}");

				// The body is read before the status check so that error responses are logged as
				// well.
				var responseContent = await response.Content.ReadAsStringAsync();
				if (!string.IsNullOrWhiteSpace(responseContent))
				{
					_logger.Info($"Response Body: {responseContent}");
				}

				if (!response.IsSuccessStatusCode)
				{
					_logger.Error($"Request failed. Status Code: {response.StatusCode}, Reason: {response.ReasonPhrase}");
					throw new HttpRequestException($"Error while executing request: {response.StatusCode}, reason: {response.ReasonPhrase}");
				}

				return JsonConvert.DeserializeObject<TResponse>(responseContent);
			}
			catch (Exception exception)
			{
				// Every exception, including the ArgumentNullException for a blank url and the
				// HttpRequestException for a non-success status, is logged here and rethrown with
				// its original stack.
				_logger.Error($"Got unexpected error in {nameof(GetAsync)}", exception);
				throw;
			}
		}

		/// <inheritdoc />
		public async Task<List<AutoAddingDish>> LoadAutoAddingPackagingSettingsAsync()
		{
			// Endpoint is a format string; string.Format is given one argument, so its only usable
			// placeholder is {0}, which receives the organization id.
			var url = string.Format(Settings.Default.Endpoint, AutoAddingPackagingPlugin.OrganizationId);
			var result = await GetAsync<SettingsResponse>(url);
			
			// The dish list arrives as JSON text inside raw_data, so it is parsed a second time
			// here.
			return JsonConvert.DeserializeObject<List<AutoAddingDish>>(result.RawData);
		}
	}
}
