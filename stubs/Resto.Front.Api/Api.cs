// Stand-in for the point-of-sale host's plug-in API (Resto.Front.Api), which cannot be had here.
// It declares only what the plug-in calls (see ../shared/host-api.md); InMemoryHost.cs implements it.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
	public interface IFrontPlugin : IDisposable { }

	public interface ILog
	{
		void Info(string message);
		void Warn(string message);
		void Error(string message);
		void Error(string message, Exception exception);
	}

	/// <summary>What the host hands to its plug-ins; set by the host that runs them.</summary>
	public static class PluginContext
	{
		internal static InMemoryHost Host;
		public static IOperationService Operations => Host;
		public static INotificationService Notifications => Host;
		public static ILog Log => Host;
		public static void Shutdown() => Host.Shutdown(null);
		public static void Shutdown(string reason) => Host.Shutdown(reason);
	}

	public interface INotificationService
	{
		IObservable<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill { get; }
		IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing { get; }
	}

	public interface IOperationService
	{
		IRestaurant GetHostRestaurant();
		ITerminalsGroup GetHostTerminalsGroup();
		ICredentials GetDefaultCredentials();
		IReadOnlyList<IProduct> GetActiveProducts();
		IProduct TryGetProductById(Guid productId);
		IReadOnlyList<IProductScale> GetProductScales();
		IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale);
		IReadOnlyList<IRemovalType> GetActiveRemovalTypes();
		IReadOnlyList<IOrder> GetOrders();
		IOrder GetOrderById(Guid orderId);
		string TryGetCustomData(string key);
		void AddOrUpdateCustomData(string key, string value);
		void AddNotificationMessage(string message, string source);
		void AddWarningMessage(string message, string source);
		void AddErrorMessage(string message, string source);
		IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
		IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);
		IEditSession CreateEditSession();
		IEditSessionResult SubmitChanges(IEditSession editSession, ICredentials credentials);
		void DeleteOrderItem(IOrder order, IOrderRootItem item, ICredentials credentials);
		void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderRootItem> items, ICredentials credentials);
		void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItem item, IOrder order, ICredentials credentials);
		void ChangeOrderOriginName(string originName, IOrder order, ICredentials credentials);
	}

	public interface INewOrderItemStub { }

	public interface IEditSession
	{
		INewOrderItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuest guest, IProductSize size, int course);
	}

	public interface IEditSessionResult
	{
		IOrderProductItem Get(INewOrderItemStub stub);
	}
}

namespace Resto.Front.Api.Attributes
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class PluginLicenseModuleIdAttribute : Attribute
	{
		public PluginLicenseModuleIdAttribute(int moduleId) { ModuleId = moduleId; }
		public int ModuleId { get; }
	}
}

// The plug-in's files import these two namespaces but call nothing in them.
namespace Resto.Front.Api.Attributes.JetBrains { static class NamespaceMarker { } }
namespace Resto.Front.Api.Extensions { static class NamespaceMarker { } }

namespace Resto.Front.Api.Exceptions
{
	public class EntityAlreadyInUseException : Exception
	{
		public EntityAlreadyInUseException(string message) : base(message) { }
	}
}

namespace Resto.Front.Api.UI
{
	public interface IViewManager
	{
		string ShowKeyboard(string title, string initialText);
	}

	public interface IReceiptPrinter { }
}

namespace Resto.Front.Api.Data.Security
{
	public interface ICredentials { }
	public interface IUser { }
}

namespace Resto.Front.Api.Data.Organization
{
	public enum OrderServiceTypes { DineIn, Takeaway }
	public interface IRestaurant { Guid DepartmentId { get; } }
	public interface ITerminalsGroup { Guid Id { get; } }
}

namespace Resto.Front.Api.Data.Assortment
{
	public interface IProductScale { Guid Id { get; } }
	public interface IProductSize { Guid Id { get; } }
	public interface IProductTemplate { }

	public interface IProduct
	{
		Guid Id { get; }
		string Name { get; }
		IProductScale Scale { get; }
		IProductTemplate Template { get; }
		bool UseBalanceForSell { get; }
	}
}

namespace Resto.Front.Api.Data.Orders
{
	public enum OrderStatus { New, Closed, Deleted }
	public enum WriteoffType { None, Writeoff }

	public static class OrderItemCourse
	{
		public const int NoCourse = 0;
	}

	public interface IRemovalType { WriteoffType WriteoffType { get; } }

	public sealed class WriteoffOptions
	{
		private WriteoffOptions(IRemovalType removalType) { RemovalType = removalType; }
		public IRemovalType RemovalType { get; }
		public static WriteoffOptions WithoutWriteoff(IRemovalType removalType) => new WriteoffOptions(removalType);
	}

	public interface IOrderType
	{
		string Name { get; }
		OrderServiceTypes OrderServiceType { get; }
	}

	public interface IOrderGuest { }

	public interface IOrderRootItem
	{
		Guid Id { get; }
		bool Deleted { get; }
		DateTime? PrintTime { get; }
	}

	public interface IOrderCookingItem : IOrderRootItem { }

	public interface IOrderProductItem : IOrderCookingItem
	{
		IProduct Product { get; }
		IProductSize Size { get; }
		decimal Amount { get; }
	}

	public interface IOrder
	{
		Guid Id { get; }
		int Number { get; }
		OrderStatus Status { get; }
		IOrderType OrderType { get; }
		string OriginName { get; }
		IReadOnlyList<IOrderRootItem> Items { get; }
		IReadOnlyList<IOrderGuest> Guests { get; }
	}
}
