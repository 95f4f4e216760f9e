using System.Collections.Generic;
using System.Threading.Tasks;
using Get.Plugin.AutoAddingPackaging.Dtos;

namespace Get.Plugin.AutoAddingPackaging.Interfaces
{
    /// <summary>
    /// Loads the auto-adding packaging rules from the server.
    /// </summary>
    public interface IApiClient
    {
	    /// <summary>
	    /// Загружает настройки автодобавляемых блюд с сервера
	    /// </summary>
	    /// <returns>Возвращает задание</returns>
	    Task<List<AutoAddingDish>> LoadAutoAddingPackagingSettingsAsync();
	    
	    /// <summary>
	    /// Выполняет GET запрос по HTTP протоколу и возвращает десериализованный ответ
	    /// </summary>
	    /// <typeparam name="TResponse">Тип ответа сервера</typeparam>
	    /// <param name="url">Конечная точка(url) GET запроса</param>
	    Task<TResponse> GetAsync<TResponse>(string url);
    }
}
