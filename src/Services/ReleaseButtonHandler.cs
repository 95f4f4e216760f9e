/*
 * Release counterpart of the debug button handler. It keeps a logger, default credentials and an
 * empty subscription set, registers no buttons, and its Dispose only releases that empty set.
 */
using System.Reactive.Disposables;
using Get.Plugin.AutoAddingPackaging.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Security;

namespace Get.Plugin.AutoAddingPackaging.Services
{
	public class ReleaseButtonHandler: IButtonsHandler
	{
		private readonly IPluginLogger _logger;
		
		private readonly ICredentials _credentials;
		private readonly CompositeDisposable _subscriptions;

		public ReleaseButtonHandler(IPluginLogger logger)
		{
			_logger = logger;
			
			_credentials = PluginContext.Operations.GetDefaultCredentials();
			_subscriptions = new CompositeDisposable();
		}

		public void Dispose()
		{
			_subscriptions?.Dispose();
		}
	}
}
