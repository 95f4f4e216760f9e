using System.Collections.Specialized;
using Get.Plugin.AutoAddingPackaging.Dtos;
using Get.Plugin.AutoAddingPackaging.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Get.Plugin.AutoAddingPackaging.Tests
{
	public class SessionAndButtonTests : PluginTest
	{
		private readonly Product _bag = new Product { Name = "bag" };

		public SessionAndButtonTests()
		{
			Host.Products.Add(_bag);
			WriteRules(new AutoAddingDish { Id = 1, AddingDishId = _bag.Id, Amount = 1, Type = AutoAddingDishType.ForOrder, Inside = true });
		}

		[Fact]
		public void CafeSessionClosing_KeepsOnlyOpenOrdersAsHandled()
		{
			StartPlugin();
			var open = NewOrder(null);
			var closed = NewOrder(null);
			var deleted = NewOrder(null);
			foreach (var order in new[] { open, closed, deleted })
				Host.PrintBill(order);
			closed.Status = OrderStatus.Closed;
			deleted.Status = OrderStatus.Deleted;

			Host.CloseCafeSession();

			Assert.Equal($"[\"{open.Id}\"]", Host.TryGetCustomData("HandledOrders"));
			Host.PrintBill(open);
			Assert.Single(open.Items);
			Assert.True(HasMessage("WARNING", "Заказ номер 1 не будет обработан, так как ранее уже было произведено добавление автодобавляемых блюд!"));
		}

		[Fact]
		public void AddOriginNameButton_SetsOrderOriginNameFromKeyboard()
		{
			Settings.Default["IncludedOrderOriginNames"] = new StringCollection { "web" };
			StartPlugin();
			var order = NewOrder(null);
#if DEBUG
			Host.KeyboardAnswer = "GetKiosk";

			Host.PressOrderEditScreenButton("Add Origin name", order);

			Assert.Equal(("Input Origin name", "Get Kiosk"), Host.KeyboardShown);
			Assert.Equal("GetKiosk", order.OriginName);
			Host.PrintBill(order);
			Assert.Single(order.Items);
#else
			Assert.Empty(Host.OrderEditScreenButtons);
#endif
		}
	}
}
