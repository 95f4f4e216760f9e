using System;
using System.Threading.Tasks;

namespace Get.Plugin.AutoAddingPackaging.Interfaces
{
	/// <summary>
	/// Таймер обновления автодобавляемых блюд
	/// </summary>
	public interface IUpdateAutoAddingPackagingTimer : IDisposable
	{
		/// <summary>
		/// Запускает таймер обновления автодобавляемых блюд
		/// </summary>
		void Start();

		/// <summary>
		/// Выполняет работу - загрузка автодобавляемых блюд с сервера
		/// </summary>
		/// <returns>Возвращает задание</returns>
		Task DoWorkAsync();
	}
}
