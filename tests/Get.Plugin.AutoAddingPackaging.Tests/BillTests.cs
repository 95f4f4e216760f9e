/*
 * Tests of the plug-in's bill handling, run against the in-memory host. Each test writes a rule
 * list built with Rule and calls StartPlugin. It then builds an order and either prints its bill,
 * which makes the host raise BeforeOrderBill, or calls the container's IAutoAddingDishService
 * again through HandleAgain. Outcomes are read from three places: the order's live packaging items
 * via Packaging, the host's custom data, and the host's messages. The custom data holds the
 * HandledOrders entry and, for each order, a JSON map from rule id to the id of the item that rule
 * added.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Get.Plugin.AutoAddingPackaging.Dtos;
using Get.Plugin.AutoAddingPackaging.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Xunit;

namespace Get.Plugin.AutoAddingPackaging.Tests
{
	public class BillTests : PluginTest
	{
		private readonly Product _burger = new Product { Name = "burger" };
		private readonly Product _drink = new Product { Name = "drink" };
		/// <summary>
		/// UseBalanceForSell marks the salad as sold by weight. The ForDish test expects each
		/// weighed item to count as one dish, whatever its amount.
		/// </summary>
		private readonly Product _salad = new Product { Name = "salad", UseBalanceForSell = true };
		/// <summary>
		/// The cup scale has exactly two sizes, read back as Small and Large. A ProductSize made
		/// elsewhere belongs to no scale, which is how the wrong-size case is built.
		/// </summary>
		private readonly ProductScale _cups = new ProductScale { Sizes = { new ProductSize(), new ProductSize() } };
		private readonly Product _bag = new Product { Name = "bag" };
		private readonly Product _box = new Product { Name = "box" };
		private readonly Product _lid = new Product { Name = "lid" };
		private readonly Product _napkin = new Product { Name = "napkin" };
		/// <summary>
		/// A field initializer cannot read another instance field, so the cup, which needs _cups,
		/// is created in the constructor instead.
		/// </summary>
		private readonly Product _cup;
		/// <summary>
		/// This field is kept so the printed-item test can check by identity which removal type was
		/// used.
		/// </summary>
		private readonly RemovalType _noWriteoff = new RemovalType { WriteoffType = WriteoffType.None };

		public BillTests()
		{
			_cup = new Product { Name = "cup", Scale = _cups };
			Host.Products.AddRange(new[] { _burger, _drink, _salad, _bag, _box, _lid, _napkin, _cup });
			Host.Scales.Add(_cups);
			// The write-off type comes first in the list. A lookup that simply took the first
			// entry would therefore fail the printed-item test, which expects the type without
			// write-off.
			Host.RemovalTypes.AddRange(new[] { new RemovalType { WriteoffType = WriteoffType.Writeoff }, _noWriteoff });
		}

		private IProductSize Small => _cups.Sizes[0];
		private IProductSize Large => _cups.Sizes[1];

		/// <summary>
		/// Packaging, dish, scale and size arguments are turned into ids. A dish, scale or size
		/// that is left out becomes a null id.
		/// </summary>
		private static AutoAddingDish Rule(int id, AutoAddingDishType type, Product adding, decimal amount, bool forEveryDish = false,
			bool inside = false, Product dish = null, IProductScale scale = null, IProductSize dishSize = null, IProductSize addingSize = null) =>
			new AutoAddingDish
			{
				Id = id, Type = type, AddingDishId = adding.Id, Amount = amount, ForEveryDish = forEveryDish, Inside = inside,
				DishId = dish?.Id, ScaleId = scale?.Id, DishSizeId = dishSize?.Id, AddingDishSizeId = addingSize?.Id
			};

		/// <summary>The order's live packaging items, as "name amount" sorted by name.</summary>
		private string Packaging(Order order) => string.Join(", ", order.Items
			.Where(i => !i.Deleted && new[] { _bag, _box, _lid, _napkin, _cup }.Contains(i.Product))
			.Select(i => $"{i.Product.Name} {i.Amount.ToString("0.##", CultureInfo.InvariantCulture)}")
			.OrderBy(s => s));

		/// <summary>
		/// The test treats an order as handled when the HandledOrders custom data contains the
		/// order id's text. If that entry is missing, the null-conditional makes the result false.
		/// </summary>
		private bool Handled(Order order) => Host.TryGetCustomData("HandledOrders")?.Contains(order.Id.ToString()) == true;

		/// <summary>Calls the container's service for the order again, with its live product items.</summary>
		private void HandleAgain(Order order) =>
			DependencyInjectionContainer.ResolveService<Interfaces.IAutoAddingDishService>()
				.HandleAutomaticDishes(order.Items.Where(i => !i.Deleted).Cast<IOrderProductItem>().ToList(), order.Id, Host);

		[Fact]
		public void Bill_AddsPackagingPerRuleAndKeepsItInCustomData()
		{
			WriteRules(
				Rule(1, AutoAddingDishType.ForOrder, _bag, 1),
				Rule(2, AutoAddingDishType.ForDish, _box, 1, forEveryDish: true, dish: _burger),
				Rule(3, AutoAddingDishType.ForScale, _lid, 1, forEveryDish: true, scale: _cups),
				Rule(4, AutoAddingDishType.ForOrder, _napkin, 1, inside: true));
			StartPlugin();
			// Each tuple is a product, an amount and a size, with null meaning no size.
			var order = NewOrder(OrderServiceTypes.Takeaway, (_burger, 2, null), (_burger, 0.5m, null), (_drink, 1, Small), (_drink, 1.5m, Large));

			Host.PrintBill(order);

			// Each item's amount is rounded up before summing. Burgers of 2 and 0.5 give box 2 + 1
			// = 3, and cups of 1 and 1.5 give lid 1 + 2 = 3. Rule 4 is inside-only, so this
			// takeaway order gets no napkin.
			Assert.Equal("bag 1, box 3, lid 3", Packaging(order));
			Assert.True(Handled(order));
			// Rule 4 added nothing, so only rules 1 to 3 appear in the map. Every recorded item id
			// must still be in the order.
			var added = JsonConvert.DeserializeObject<Dictionary<int, Guid>>(Host.TryGetCustomData($"AutoAddingPackagingPlugin{order.Id}"));
			Assert.Equal(new[] { 1, 2, 3 }, added.Keys.OrderBy(k => k));
			Assert.All(added, a => Assert.Contains(order.Items, i => i.Id == a.Value));
		}

		[Fact]
		public void Bill_InsideRulesOnlyForDineInAndOrdersWithNoType()
		{
			WriteRules(Rule(1, AutoAddingDishType.ForOrder, _bag, 1), Rule(2, AutoAddingDishType.ForOrder, _napkin, 2, inside: true));
			StartPlugin();
			var dineIn = NewOrder(OrderServiceTypes.DineIn);
			var noType = NewOrder(null);
			var takeaway = NewOrder(OrderServiceTypes.Takeaway);

			foreach (var order in new[] { dineIn, noType, takeaway })
				Host.PrintBill(order);

			// Dine-in and no-type orders get only inside rules, and a takeaway order gets only the
			// others.
			Assert.Equal("napkin 2", Packaging(dineIn));
			Assert.Equal("napkin 2", Packaging(noType));
			Assert.Equal("bag 1", Packaging(takeaway));
		}

		[Theory]
		[InlineData("delivery", "*", null, "Delivery", null, true)]
		[InlineData("delivery", "*", null, "Hall", null, false)]
		[InlineData("delivery", "*", null, null, null, false)]
		[InlineData("delivery,", "*", null, null, null, true)]
		[InlineData("*", "web", null, "Hall", "GetKiosk", true)]
		[InlineData("*", "web", null, "Hall", null, false)]
		[InlineData("*", "web,", null, "Hall", null, true)]
		[InlineData("*", "web", null, "Hall", "Other", false)]
		[InlineData("*", "*", "bot", "Hall", "Bot", false)]
		public void Bill_OrderFiltersFromSettings(string types, string origins, string excluded, string orderType, string origin, bool handled)
		{
			// Null gives an empty list. A trailing comma makes Split add an empty entry, and the
			// rows expect that entry to let an order with no type or no origin pass.
			StringCollection List(string values) { var list = new StringCollection(); if (values != null) list.AddRange(values.Split(',')); return list; }
			// The three settings decide which orders are handled. Judging by the rows, "*" passes
			// any value and matching ignores letter case, so "delivery" takes "Delivery" and "bot"
			// excludes "Bot". Under "web" the origin "GetKiosk" passes, while "Other" or no origin
			// do not.
			Settings.Default["IncludedOrderTypes"] = List(types);
			Settings.Default["IncludedOrderOriginNames"] = List(origins);
			Settings.Default["ExcludedOrderOriginNames"] = List(excluded);
			WriteRules(Rule(1, AutoAddingDishType.ForOrder, _bag, 1));
			StartPlugin();
			var order = NewOrder(null);
			order.OriginName = origin;
			if (orderType != null)
				order.OrderType = new OrderType { Name = orderType, OrderServiceType = OrderServiceTypes.Takeaway };

			Host.PrintBill(order);

			Assert.Equal(handled, Handled(order));
			// A handled order with no type still gets no bag, because it counts as an inside order
			// and the only rule is not inside.
			Assert.Equal(handled && orderType != null ? "bag 1" : "", Packaging(order));
		}

		[Fact]
		public void Bill_SecondBillOfSameOrder_AddsNothingAndWarns()
		{
			WriteRules(Rule(1, AutoAddingDishType.ForDish, _box, 1, forEveryDish: true, dish: _burger));
			StartPlugin();
			var order = NewOrder(OrderServiceTypes.Takeaway, (_burger, 1, null));
			Host.PrintBill(order);
			// This burger is added after the first bill. The second bill must ignore it, leave box
			// at 1 and warn that order number 1 was already handled.
			order.Items.Add(new OrderProductItem { Product = _burger, Amount = 1 });

			Host.PrintBill(order);

			Assert.Equal("box 1", Packaging(order));
			Assert.True(HasMessage("WARNING", "Заказ номер 1 не будет обработан, так как ранее уже было произведено добавление автодобавляемых блюд!"));
		}

		[Fact]
		public void Bill_InactiveTemplateOrWrongSizePackaging_AddsNothingWithMessages()
		{
			// There are four failure paths: an inactive product, a product with a template, and a
			// cup size outside the cup scale. The fourth rule, a cup in Large, is the only valid
			// one.
			_napkin.Active = false;
			_bag.Template = new ProductTemplate();
			WriteRules(
				Rule(1, AutoAddingDishType.ForOrder, _napkin, 1),
				Rule(2, AutoAddingDishType.ForOrder, _bag, 1),
				Rule(3, AutoAddingDishType.ForOrder, _cup, 1, addingSize: new ProductSize()),
				Rule(4, AutoAddingDishType.ForOrder, _cup, 2, addingSize: Large));
			StartPlugin();
			var order = NewOrder(OrderServiceTypes.Takeaway);

			Host.PrintBill(order);

			Assert.Equal("cup 2", Packaging(order));
			// The order started empty, so Single also proves that the three failing rules added
			// nothing.
			Assert.Same(Large, order.Items.Single().Size);
			Assert.True(HasMessage("ERROR", $"Невозможно добавить блюдо \"napkin\" ({_napkin.Id}): блюдо неактивно."));
			Assert.Contains(Host.Messages, m => m.Text.StartsWith($"Неподдерживаемый тип блюда для автодобавления [ForOrder]: bag('{_bag.Id}')"));
			Assert.True(HasMessage("ERROR", $"Невозможно добавить блюдо \"cup\" ({_cup.Id}): блюдо имеет неверный размер."));
		}

		[Fact]
		public void Bill_ForDishCountsMatchingSizeAndWeighedDishesAndSkipsDeletedItems()
		{
			WriteRules(
				Rule(1, AutoAddingDishType.ForDish, _box, 1, forEveryDish: true, dish: _drink, dishSize: Large),
				Rule(2, AutoAddingDishType.ForDish, _bag, 2, forEveryDish: true, dish: _salad),
				Rule(3, AutoAddingDishType.ForDish, _napkin, 1, dish: _drink),
				Rule(4, AutoAddingDishType.ForScale, _lid, 1, dishSize: Small));
			StartPlugin();
			var order = NewOrder(OrderServiceTypes.Takeaway, (_drink, 2.3m, Large), (_drink, 1, Small), (_drink, 5, Large), (_salad, 0.45m, null), (_salad, 0.3m, null));
			// The deleted 5-unit Large drink must not be counted.
			order.Items[2].Deleted = true;

			Host.PrintBill(order);

			// Box: only the 2.3 Large drink counts, and it rounds up to 3. Bag: two weighed salads
			// give 2 × 2 = 4. Napkin: rule 3 lacks forEveryDish, so it adds its amount once,
			// giving 1. Lid: the Small cup gives 1.
			Assert.Equal("bag 4, box 3, lid 1, napkin 1", Packaging(order));
		}

		[Fact]
		public void CalledAgain_ResizesPackagingAndDeletesItWhenNoDishIsLeft()
		{
			WriteRules(
				Rule(1, AutoAddingDishType.ForScale, _lid, 1, forEveryDish: true, scale: _cups),
				Rule(2, AutoAddingDishType.ForDish, _box, 1, forEveryDish: true, dish: _burger));
			StartPlugin();
			var order = NewOrder(OrderServiceTypes.Takeaway, (_drink, 1, Small), (_burger, 1, null));
			Host.PrintBill(order);
			// After the edits, the cups are 0.5 and 1.2. Rounded up one by one they give lid 1 + 2
			// = 3, whereas rounding the 1.7 total would give 2. The 1.5 burger gives box 2.
			order.Items[0].Amount = 0.5m;
			order.Items[1].Amount = 1.5m;
			order.Items.Add(new OrderProductItem { Product = _drink, Amount = 1.2m, Size = Large });

			HandleAgain(order);

			Assert.Equal("box 2, lid 3", Packaging(order));

			// With the packaging removed by hand, the next call is expected to add the same
			// amounts again.
			order.Items.RemoveAll(i => i.Product == _lid || i.Product == _box);
			HandleAgain(order);

			Assert.Equal("box 2, lid 3", Packaging(order));

			// Once no dish is left, every packaging item must go and the per-order map must be
			// empty.
			order.Items.RemoveAll(i => i.Product == _drink || i.Product == _burger);
			HandleAgain(order);

			Assert.Empty(order.Items);
			Assert.Equal("{}", Host.TryGetCustomData($"AutoAddingPackagingPlugin{order.Id}"));
		}

		[Fact]
		public void CalledAgain_ScalePackagingDeletedByHandWithItsDishes_IsForgotten()
		{
			WriteRules(Rule(1, AutoAddingDishType.ForScale, _lid, 1, scale: _cups));
			StartPlugin();
			var order = NewOrder(OrderServiceTypes.Takeaway, (_drink, 1, Small));
			Host.PrintBill(order);
			// Clearing the order removes the lid along with its dish. The stale record must then
			// be dropped without any error message.
			order.Items.Clear();

			HandleAgain(order);

			Assert.Equal("{}", Host.TryGetCustomData($"AutoAddingPackagingPlugin{order.Id}"));
			Assert.DoesNotContain(Host.Messages, m => m.Kind == "ERROR");
		}

		[Fact]
		public void CalledAgain_PrintedPackagingIsDeletedWithRemovalTypeWithoutWriteoff()
		{
			WriteRules(Rule(1, AutoAddingDishType.ForScale, _lid, 1, scale: _cups));
			StartPlugin();
			var order = NewOrder(OrderServiceTypes.Takeaway, (_drink, 1, Small));
			Host.PrintBill(order);
			var lid = order.Items.Single(i => i.Product == _lid);
			// The lid is marked printed and its only dish deleted. The next call must therefore
			// remove the printed lid with a removal type, and the expected type is the one without
			// write-off.
			lid.PrintTime = DateTime.Now;
			order.Items[0].Deleted = true;

			HandleAgain(order);

			Assert.True(lid.Deleted);
			Assert.Same(_noWriteoff, lid.RemovalType);
		}
	}
}
