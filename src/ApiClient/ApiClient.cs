/*
 * Loads the auto-adding packaging settings for the host restaurant and terminal group over HTTP.
 * LoadAutoAddingPackagingSettingsAsync builds the endpoint from a format setting, calls GetAsync,
 * then parses the settings list out of the response. GetAsync logs the request, the status and the
 * body, throws on a non-success status, and otherwise deserializes the body with Json.NET.
 */
using Get.Plugin.AutoAddingPackaging.Dtos;
using Get.Plugin.AutoAddingPackaging.Interfaces;
using Get.Plugin.AutoAddingPackaging.Properties;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Get.Plugin.AutoAddingPackaging.ApiClient
{
    public class ApiClient : IApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly IPluginLogger _logger;
        public ApiClient(HttpClient httpClient, IPluginLogger logger)
        {
            // A missing HttpClient fails here at construction rather than on the first request.
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _logger = logger;
        }

        public async Task<TResponse> GetAsync<TResponse>(string url)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                    throw new ArgumentNullException(nameof(url));

                // The url is used as relative to BaseAddress, so the log joins the two to show the
                // full address.
                _logger.Info($"GET Request to URL: {_httpClient.BaseAddress}{url}");

                var response = await _httpClient.GetAsync(url);

                _logger.Info($"Received response with status code: {response.StatusCode}");

                // The body is read before the status check so that error responses are logged with
                // their body as well.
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
            catch (Exception ex)
            {
                // Every failure, including the argument check and the status check above, is
                // logged and rethrown with its original stack trace.
                _logger.Error("Got unexpected error in GetAsync", ex);
                throw;
            }
        }

        public async Task<List<AutoAddingDish>> LoadAutoAddingPackagingSettingsAsync()
        {
            var restaurantId = PluginContext.Operations.GetHostRestaurant().DepartmentId;
            var tgId = PluginContext.Operations.GetHostTerminalsGroup().Id;
            // In the format string, {0} takes the department id and {1} takes the terminal group
            // id.
            var endpoint = string.Format(Settings.Default.Endpoint, restaurantId, tgId);

            var response = await GetAsync<SettingsResponse>(endpoint);

            // The settings arrive as JSON text inside the RawData field, so that text is parsed a
            // second time into the list of dishes.
            return JsonConvert.DeserializeObject<List<AutoAddingDish>>(response.RawData);
        }
    }
}
