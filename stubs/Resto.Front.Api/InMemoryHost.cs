// Stand-in for the point-of-sale host itself: an in-memory host that holds products, scales, removal
// types, orders, custom data, messages and log lines, edits its orders as the plug-in asks, raises
// the notifications and presses buttons by caption. Creating one makes it the PluginContext.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
	public sealed class InMemoryHost : IOperationService, INotificationService, ILog, IViewManager, IReceiptPrinter,
		IRestaurant, ITerminalsGroup, ICredentials, IUser
	{
		private readonly List<string> _log = new List<string>();
		private readonly List<(string Kind, string Text)> _messages = new List<(string, string)>();
		private readonly Dictionary<string, string> _customData = new Dictionary<string, string>();
		private readonly Dictionary<string, Action<(IViewManager, IReceiptPrinter)>> _pluginsMenu = new Dictionary<string, Action<(IViewManager, IReceiptPrinter)>>();
		private readonly Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>> _orderEditScreen = new Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>>();
		private readonly Subject<(IOrder, IUser, IOperationService, IViewManager)> _beforeOrderBill = new Subject<(IOrder, IUser, IOperationService, IViewManager)>();
		private readonly Subject<(IReceiptPrinter, IViewManager)> _cafeSessionClosing = new Subject<(IReceiptPrinter, IViewManager)>();

		public InMemoryHost(Guid departmentId)
		{
			DepartmentId = departmentId;
			PluginContext.Host = this;
		}

		public Guid DepartmentId { get; }
		public Guid Id { get; } = Guid.NewGuid();
		public List<Product> Products { get; } = new List<Product>();
		public List<ProductScale> Scales { get; } = new List<ProductScale>();
		public List<RemovalType> RemovalTypes { get; } = new List<RemovalType>();
		public List<Order> Orders { get; } = new List<Order>();
		/// <summary>What the keyboard answers when the plug-in opens it.</summary>
		public string KeyboardAnswer { get; set; }
		public (string Title, string InitialText) KeyboardShown { get; private set; }
		public bool ShutdownRequested { get; private set; }

		public IReadOnlyList<string> LogLines { get { lock (_log) return _log.ToArray(); } }
		public IReadOnlyList<(string Kind, string Text)> Messages { get { lock (_messages) return _messages.ToArray(); } }
		public IReadOnlyCollection<string> OrderEditScreenButtons => _orderEditScreen.Keys;

		public void PrintBill(Order order) => _beforeOrderBill.OnNext((order, this, this, this));
		public void CloseCafeSession() => _cafeSessionClosing.OnNext((this, this));
		public void PressPluginsMenuButton(string caption) => _pluginsMenu[caption]((this, this));
		public void PressOrderEditScreenButton(string caption, Order order) => _orderEditScreen[caption]((order, this, this));

		internal void Shutdown(string reason)
		{
			Write("SHUTDOWN", reason);
			ShutdownRequested = true;
		}

		private void Write(string level, string message)
		{
			var line = $"{level} {message}";
			Console.WriteLine(line);
			lock (_log) _log.Add(line);
		}

		private void AddMessage(string kind, string message)
		{
			Write(kind, message);
			lock (_messages) _messages.Add((kind, message));
		}

		private Order Find(IOrder order) => Orders.First(o => o.Id == order.Id);

		private OrderProductItem Find(IOrder order, IOrderRootItem item) => Find(order).Items.First(i => i.Id == item.Id);

		public void Info(string message) => Write("INFO", message);
		public void Warn(string message) => Write("WARN", message);
		public void Error(string message) => Write("ERROR", message);
		public void Error(string message, Exception exception) => Write("ERROR", $"{message}: {exception}");

		public IObservable<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill => _beforeOrderBill;
		public IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing => _cafeSessionClosing;

		public string ShowKeyboard(string title, string initialText)
		{
			KeyboardShown = (title, initialText);
			return KeyboardAnswer;
		}

		public IRestaurant GetHostRestaurant() => this;
		public ITerminalsGroup GetHostTerminalsGroup() => this;
		public ICredentials GetDefaultCredentials() => this;
		public IReadOnlyList<IProduct> GetActiveProducts() => Products.Where(p => p.Active).ToList();
		public IProduct TryGetProductById(Guid productId) => Products.FirstOrDefault(p => p.Id == productId);
		public IReadOnlyList<IProductScale> GetProductScales() => Scales;
		public IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale) => Scales.First(s => s.Id == scale.Id).Sizes;
		public IReadOnlyList<IRemovalType> GetActiveRemovalTypes() => RemovalTypes;
		public IReadOnlyList<IOrder> GetOrders() => Orders;
		public IOrder GetOrderById(Guid orderId) => Orders.First(o => o.Id == orderId);

		public string TryGetCustomData(string key) => _customData.TryGetValue(key, out var value) ? value : null;
		public void AddOrUpdateCustomData(string key, string value) => _customData[key] = value;

		public void AddNotificationMessage(string message, string source) => AddMessage("NOTIFICATION", message);
		public void AddWarningMessage(string message, string source) => AddMessage("WARNING", message);
		public void AddErrorMessage(string message, string source) => AddMessage("ERROR", message);

		public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
		{
			_pluginsMenu.Add(caption, callback);
			return Disposable.Create(() => _pluginsMenu.Remove(caption));
		}

		public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback)
		{
			_orderEditScreen.Add(caption, callback);
			return Disposable.Create(() => _orderEditScreen.Remove(caption));
		}

		public IEditSession CreateEditSession() => new EditSession();

		/// <summary>Applies the session's additions to the orders, as one change.</summary>
		public IEditSessionResult SubmitChanges(IEditSession editSession, ICredentials credentials)
		{
			var session = (EditSession)editSession;
			foreach (var added in session.Added)
			{
				Find(added.Order).Items.Add(added.Item);
			}
			return session;
		}

		public void DeleteOrderItem(IOrder order, IOrderRootItem item, ICredentials credentials)
		{
			var held = Find(order, item);
			if (held.PrintTime != null)
				throw new InvalidOperationException($"Item {item.Id} is printed and can only be deleted with a removal type.");
			Find(order).Items.Remove(held);
		}

		public void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderRootItem> items, ICredentials credentials)
		{
			foreach (var item in items)
			{
				var held = Find(order, item);
				held.Deleted = true;
				held.RemovalType = writeoffOptions.RemovalType;
			}
		}

		public void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItem item, IOrder order, ICredentials credentials) =>
			Find(order, item).Amount = amount;

		public void ChangeOrderOriginName(string originName, IOrder order, ICredentials credentials) =>
			Find(order).OriginName = originName;

		private sealed class EditSession : IEditSession, IEditSessionResult
		{
			internal readonly List<NewItemStub> Added = new List<NewItemStub>();

			/// <summary>
			/// This stub drops the guest and course arguments, so added items belong to no guest or
			/// course. The host's API takes them so the new item is placed at that guest and
			/// course.
			/// </summary>
			public INewOrderItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuest guest, IProductSize size, int course)
			{
				var stub = new NewItemStub { Order = order, Item = new OrderProductItem { Product = product, Size = size, Amount = amount } };
				Added.Add(stub);
				return stub;
			}

			public IOrderProductItem Get(INewOrderItemStub stub) => ((NewItemStub)stub).Item;
		}

		private sealed class NewItemStub : INewOrderItemStub
		{
			internal IOrder Order;
			internal OrderProductItem Item;
		}
	}

	public sealed class Product : IProduct
	{
		public Guid Id { get; } = Guid.NewGuid();
		public string Name { get; set; }
		public IProductScale Scale { get; set; }
		public IProductTemplate Template { get; set; }
		public bool UseBalanceForSell { get; set; }
		/// <summary>Inactive products are held but not among the active ones.</summary>
		public bool Active { get; set; } = true;
	}

	public sealed class ProductTemplate : IProductTemplate { }

	public sealed class ProductScale : IProductScale
	{
		public Guid Id { get; } = Guid.NewGuid();
		public List<IProductSize> Sizes { get; } = new List<IProductSize>();
	}

	public sealed class ProductSize : IProductSize
	{
		public Guid Id { get; } = Guid.NewGuid();
	}

	public sealed class RemovalType : IRemovalType
	{
		public WriteoffType WriteoffType { get; set; }
	}

	public sealed class OrderType : IOrderType
	{
		public string Name { get; set; }
		public OrderServiceTypes OrderServiceType { get; set; }
	}

	public sealed class Order : IOrder
	{
		public Guid Id { get; } = Guid.NewGuid();
		public int Number { get; set; }
		public OrderStatus Status { get; set; }
		public IOrderType OrderType { get; set; }
		public string OriginName { get; set; }
		public List<OrderProductItem> Items { get; } = new List<OrderProductItem>();
		IReadOnlyList<IOrderRootItem> IOrder.Items => Items;
		public IReadOnlyList<IOrderGuest> Guests { get; } = new IOrderGuest[] { new Guest() };

		private sealed class Guest : IOrderGuest { }
	}

	public sealed class OrderProductItem : IOrderProductItem
	{
		public Guid Id { get; } = Guid.NewGuid();
		public bool Deleted { get; set; }
		public DateTime? PrintTime { get; set; }
		public IProduct Product { get; set; }
		public IProductSize Size { get; set; }
		public decimal Amount { get; set; }
		/// <summary>The removal type a printed item was deleted with.</summary>
		public IRemovalType RemovalType { get; set; }
	}
}
