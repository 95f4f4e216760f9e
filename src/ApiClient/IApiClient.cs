/*
 * Contract for reading JSON from HTTP endpoints and for loading the list of auto-adding dishes.
 */
using Get.Plugin.AutoAddingPackaging.Dtos;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Get.Plugin.AutoAddingPackaging.ApiClient
{
    public interface IApiClient
    {
        Task<TResponse> GetAsync<TResponse>(string url);
        Task<List<AutoAddingDish>> LoadAutoAddingPackagingSettingsAsync();
    }
}
