using System.Reactive.Disposables;
using Get.Plugin.AutoAddingPackaging.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;

namespace Get.Plugin.AutoAddingPackaging.Services
{
	///<summary>
	/// Обработчик кнопок и уведомлений от кнопок для отладки
	///</summary>
	public class DebugButtonHandler: IButtonsHandler
	{
		private readonly IPluginLogger _logger;
		
		private readonly ICredentials _credentials;
		private readonly CompositeDisposable _subscriptions;

		public DebugButtonHandler(IPluginLogger logger)
		{
			_logger = logger;

			_credentials = PluginContext.Operations.GetDefaultCredentials();

			_subscriptions = new CompositeDisposable
			{
				PluginContext.Operations.AddButtonToOrderEditScreen("Add Origin name", AddOriginName)
			};
		}

		private void AddOriginName((IOrder, IOperationService, IViewManager) tuple)
		{
			// The keyboard opens with "Get Kiosk" already filled in. Whatever text the user
			// confirms becomes the order's origin name; a cancelled keyboard changes nothing.
			var originName = tuple.Item3.ShowKeyboard("Input Origin name", "Get Kiosk");
			if (originName == null) return;
			// The change uses the default credentials fetched in the constructor, not the current
			// user's.
			tuple.Item2.ChangeOrderOriginName(originName, tuple.Item1, _credentials);
		}

		public void Dispose()
		{
			_subscriptions?.Dispose();
		}
	}
}
